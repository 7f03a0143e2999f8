using System;
using System.IO;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DordeTec
{
    // Runs on Revit's MAIN thread (raised via ExternalEvent or called from the
    // command). Switches the active view to a shaded style if needed, exports
    // a PNG, then stores the bytes for Bridge to serve.
    internal class CaptureHandler : IExternalEventHandler
    {
        const DisplayStyle ExportStyle = DisplayStyle.ShadingWithEdges;
        /// <summary>
        /// Signalled in DoExport's finally block, so every export, even a failed one, releases a
        /// waiting CaptureBlocking.
        /// </summary>
        readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
        volatile string _error;
        public ExternalEvent Event { get; set; }

        public string GetName() { return "IxvefenCapture"; }

        // Bridge's main-thread request: raise the ExternalEvent and block (on the server
        // thread, never the UI thread) until the main thread has exported. Returns null on success.
        public string CaptureBlocking(int timeoutMs = 20000)
        {
            if (Event == null) return "no_event";
            // The error is cleared and the event reset before Raise, so a stale result from an
            // earlier run cannot be returned.
            _error = null;
            _done.Reset();
            Event.Raise();
            // On timeout the export may still run later; its result then lands in Bridge without
            // anyone waiting for it.
            if (!_done.Wait(timeoutMs)) return "timeout";
            return _error;
        }

        public void Execute(UIApplication app) { DoExport(app); }

        /// <summary>
        /// Also called directly from the ribbon command on the main thread, so it must not wait on
        /// _done itself.
        /// </summary>
        public void DoExport(UIApplication app)
        {
            _error = null;
            TransactionGroup tg = null;
            try
            {
                var uidoc = app != null ? app.ActiveUIDocument : null;
                if (uidoc == null) { _error = "no_document"; return; }
                var doc = uidoc.Document;
                var view = doc.ActiveView;
                if (view == null) { _error = "no_view"; return; }

                // Switch the ACTIVE VIEW to a shaded style inside a transaction group
                // (rolled back after export); the user's view is never permanently changed.
                try
                {
                    // An already shaded style is left alone and no transaction group is opened, so
                    // tg stays null and nothing is rolled back.
                    if (!IsShaded(view.DisplayStyle))
                    {
                        tg = new TransactionGroup(doc, "Ixvefen: shaded for export");
                        tg.Start();
                        using (var t = new Transaction(doc, "Ixvefen shade"))
                        {
                            t.Start();
                            // Changing the style needs an open transaction; the group around it is
                            // what gets rolled back later.
                            view.DisplayStyle = ExportStyle;
                            t.Commit();
                        }
                    }
                }
                catch { /* keep exporting in the current style if the switch is blocked */ }

                var dir = Path.Combine(Path.GetTempPath(), "ixvefen_revit_cap");
                Directory.CreateDirectory(dir);
                // Old PNGs are removed first because the file is found below by searching the
                // folder; any stale file left behind could be served instead.
                foreach (var f in Directory.GetFiles(dir, "*.png"))
                {
                    try { File.Delete(f); } catch { }
                }
                var basePath = Path.Combine(dir, "cap");
                var opts = new ImageExportOptions
                {
                    ExportRange = ExportRange.VisibleRegionOfCurrentView,
                    FilePath = basePath,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = 1920,
                    FitDirection = FitDirectionType.Horizontal,
                };
                // Revit chooses the final file name from basePath, which is why the folder is
                // searched rather than opening a known path.
                doc.ExportImage(opts);

                // Put the active view back before storing the capture, so pressing
                // Render doesn't flip the Revit model to shaded behind the user.
                if (tg != null) { try { tg.RollBack(); } catch { } tg.Dispose(); tg = null; }

                string found = null;
                foreach (var f in Directory.GetFiles(dir, "*.png"))
                {
                    found = f;
                    break;
                }
                if (found == null) { _error = "export_no_file"; return; }
                Bridge.PngBytes = File.ReadAllBytes(found);
                // Unix seconds, so two captures within one second report the same ts on /status.
                Bridge.CaptureTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                _error = null;
            }
            catch (Exception ex)
            {
                _error = ex.Message;
            }
            finally
            {
                if (tg != null) { try { tg.RollBack(); } catch { } try { tg.Dispose(); } catch { } }
                _done.Set();
            }
        }

        static bool IsShaded(DisplayStyle s)
        {
            // Styles not listed here, such as wireframe or hidden line, trigger the temporary
            // switch to ShadingWithEdges.
            return s == DisplayStyle.Shading || s == DisplayStyle.ShadingWithEdges
                || s == DisplayStyle.Realistic
                || s == DisplayStyle.RealisticWithEdges
                || s == DisplayStyle.Rendering
                || s == DisplayStyle.FlatColors;
        }
    }
}
