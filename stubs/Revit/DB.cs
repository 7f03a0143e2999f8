// Stand-in of Revit's API, Autodesk.Revit.DB: only the members that DordeTec calls, over a plain
// document with one view. ExportImage stands in for Revit's renderer.
using System;
using System.IO;
using BigGustave;

namespace Autodesk.Revit.DB
{
    public enum DisplayStyle { Wireframe, HLR, Shading, ShadingWithEdges, Realistic, RealisticWithEdges, Rendering, FlatColors }
    public enum ExportRange { VisibleRegionOfCurrentView }
    public enum ImageFileType { PNG }
    public enum ImageResolution { DPI_150 }
    public enum ZoomFitType { FitToPage }
    public enum FitDirectionType { Horizontal }

    public class ElementSet { }

    public class ImageExportOptions
    {
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
        public FitDirectionType FitDirection { get; set; }
    }

    public class Document
    {
        internal bool InTransaction;

        public Document(DisplayStyle style) { ActiveView = new View(this, style); }

        public View ActiveView { get; private set; }

        // One PNG of the active view at FilePath + ".png", PixelSize wide and 16:9: grey when the
        // view is shaded at this moment, white for Wireframe and HLR.
        public void ExportImage(ImageExportOptions options)
        {
            int width = options.PixelSize, height = width * 9 / 16;
            var style = ActiveView.DisplayStyle;
            byte shade = style == DisplayStyle.Wireframe || style == DisplayStyle.HLR ? (byte)255 : (byte)128;
            var png = PngBuilder.Create(width, height, false);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    png.SetPixel(shade, shade, shade, x, y);
            using (var file = File.Create(options.FilePath + ".png")) png.Save(file);
        }
    }

    public class View
    {
        readonly Document _document;
        internal DisplayStyle Style;

        internal View(Document document, DisplayStyle style) { _document = document; Style = style; }

        public DisplayStyle DisplayStyle
        {
            get { return Style; }
            set
            {
                // Revit refuses model changes outside a transaction.
                if (!_document.InTransaction) throw new InvalidOperationException("Modification of the document is forbidden outside a transaction.");
                Style = value;
            }
        }
    }

    public class Transaction : IDisposable
    {
        readonly Document _document;

        public Transaction(Document document, string name) { _document = document; }

        public void Start() { _document.InTransaction = true; }
        public void Commit() { _document.InTransaction = false; }
        public void Dispose() { _document.InTransaction = false; }
    }

    // Undoes on RollBack what its transactions committed since Start: here, the view's style.
    public class TransactionGroup : IDisposable
    {
        readonly Document _document;
        DisplayStyle _before;

        public TransactionGroup(Document document, string name) { _document = document; }

        public void Start() { _before = _document.ActiveView.Style; }
        public void RollBack() { _document.ActiveView.Style = _before; }
        public void Dispose() { }
    }
}
