using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace DordeTec
{
    // Entry point loaded by Revit via the .addin manifest. Creates a
    // "Ixvefen" ribbon panel with one button:
    // export the active view and open Ixvefen Studio+ with it attached.
    public class DordeTecApp : IExternalApplication
    {
        internal static CaptureHandler Handler;
        internal static ExternalEvent CaptureEvent;

        public Result OnStartup(UIControlledApplication app)
        {
            // Local bridge that serves captures to the web app.
            try
            {
                Handler = new CaptureHandler();
                CaptureEvent = ExternalEvent.Create(Handler);
                Handler.Event = CaptureEvent;
                // The lambda reads Handler when it runs, not when it is created.
                Bridge.RequestCapture = () => Handler.CaptureBlocking();
                // If no port binds, Start returns 0 and startup still goes on to build the ribbon.
                Bridge.Start();
            }
            catch { }

            // A ribbon failure is swallowed so Revit still loads the add-in, with the bridge
            // running but no button.
            try
            {
                var panel = app.CreateRibbonPanel("Ixvefen");
                var asm = typeof(DordeTecApp).Assembly.Location;
                // The class name string must match DordeTecCommand's full name, or Revit cannot
                // find the command when the button is clicked.
                var btn = new PushButtonData(
                    "DordeTecBtn",
                    "Render\nwith Ixvefen",
                    asm,
                    "DordeTec.DordeTecCommand"
                );
                btn.ToolTip = "Send the current 3D view to Ixvefen Studio+ for a photoreal AI render.";
                btn.LongDescription = "Exports the active view (model only, no ViewCube/toolbars) and opens Ixvefen Studio+ in your browser, ready to render. Use 'Re-capture current view' in the web app after you reframe.";
                // 64px for the large icon, 32px for the small one.
                ImageSource large = LoadPng("DordeTec.Resources.ixvefen_64.png");
                ImageSource small = LoadPng("DordeTec.Resources.ixvefen_32.png");
                if (large != null) btn.LargeImage = large;
                if (small != null) btn.Image = small;
                panel.AddItem(btn);
            }
            catch { }
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            return Result.Succeeded;
        }

        internal const string DefaultRenderUrl = "https://studio.example/render";

        // Optional override: a `render_url.txt` next to this DLL, containing the
        // app URL (e.g. for a local dev copy like http://127.0.0.1:3090/render).
        // Without it the button opens the hosted page.
        internal static string RenderUrl()
        {
            try
            {
                var dir = Path.GetDirectoryName(typeof(DordeTecApp).Assembly.Location);
                var cfg = Path.Combine(dir, "render_url.txt");
                // Only a non-empty trimmed file counts; an empty or unreadable file falls back to
                // the default URL.
                if (File.Exists(cfg))
                {
                    var s = File.ReadAllText(cfg).Trim();
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch { }
            return DefaultRenderUrl;
        }

        private static ImageSource LoadPng(string resourceName)
        {
            try
            {
                using (var s = typeof(DordeTecApp).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (s == null) return null;
                    // OnLoad decodes the whole image before the stream is disposed at the end of
                    // the using block.
                    return System.Windows.Media.Imaging.BitmapFrame.Create(
                        s,
                        System.Windows.Media.Imaging.BitmapCreateOptions.None,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                }
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Manual mode lets DoExport open its own transaction group and transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DordeTecCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Export directly on click, so the capture never depends on another
            // command having run.
            try { DordeTecApp.Handler?.DoExport(data.Application); } catch { }
            var port = Bridge.Port;
            var url = DordeTecApp.RenderUrl();
            // Appends with & when the configured URL already has a query string.
            var join = url.Contains("?") ? "&" : "?";
            var navUrl = url + join
                       + "_revit=1"
                       + "&_port=" + port.ToString()
                       + "&_=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = navUrl,
                    UseShellExecute = true
                });
            }
            catch { }
            return Result.Succeeded;
        }
    }
}
