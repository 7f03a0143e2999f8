using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BigGustave;
using Xunit;

namespace DordeTec.Tests
{
    // Revit loads the add-in once a run, and Bridge is static: one OnStartup serves every test.
    public class RevitSession
    {
        public readonly UIControlledApplication Ui = new UIControlledApplication();
        /// <summary>
        /// Per-process path where the fake xdg-open writes the URL it is given; the process id
        /// keeps concurrent test runs from sharing the file.
        /// </summary>
        public readonly string Opened = Path.Combine(Path.GetTempPath(), "dordetec_opened_" + Environment.ProcessId);

        [UnsupportedOSPlatform("windows")]
        public RevitSession()
        {
            // A script named xdg-open, first on PATH, records the URL that the command opens.
            var bin = Directory.CreateDirectory(Opened + "_bin").FullName;
            var script = Path.Combine(bin, "xdg-open");
            // The script writes a .tmp file and then renames it, so Press, which polls only for
            // the file's existence, never reads a half-written URL.
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > '" + Opened + ".tmp' && mv '" + Opened + ".tmp' '" + Opened + "'\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Prepending puts this directory ahead of any real xdg-open, so a PATH lookup by that
            // name finds the script.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Runs once per fixture, so every test shares the panel, the button and the bridge
            // that this startup sets up.
            new DordeTecApp().OnStartup(Ui);
        }
    }

    public class DordeTecTests : IClassFixture<RevitSession>
    {
        static readonly HttpClient Http = new HttpClient();
        const string DefaultOrigin = "https://studio.example";
        readonly RevitSession _revit;

        public DordeTecTests(RevitSession revit) { _revit = revit; }

        [Fact]
        public void Loading_StartsTheBridgeAndAddsTheButtonWithItsIcons()
        {
            Assert.InRange(Bridge.Port, 17433, 17438);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "/status").StatusCode);
            var panel = Assert.Single(_revit.Ui.Panels);
            Assert.Equal("Ixvefen", panel.Name);
            var button = Assert.Single(panel.Items);
            Assert.Equal("DordeTecBtn", button.Name);
            Assert.IsType<DordeTecCommand>(Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName));
            Assert.NotNull(button.LargeImage);
            Assert.NotNull(button.Image);
        }

        [Fact]
        public void Button_StoresAShadedExportLeavesTheViewWireframeAndOpensTheRenderUrl()
        {
            var app = Open(DisplayStyle.Wireframe);
            var before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var url = Press(app);

            Assert.Equal(128, Centre(Bridge.PngBytes).R);
            Assert.Equal(DisplayStyle.Wireframe, app.ActiveUIDocument.Document.ActiveView.DisplayStyle);
            // The URL must be the default page with _revit=1, the bridge's port and a Unix-seconds
            // timestamp that falls between before and the end of the press.
            var match = Regex.Match(url, @"^https://studio\.example/render\?_revit=1&_port=(\d+)&_=(\d+)$");
            Assert.True(match.Success, url);
            Assert.Equal(Bridge.Port, int.Parse(match.Groups[1].Value));
            Assert.InRange(long.Parse(match.Groups[2].Value), before, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        [Fact]
        public void Export_KeepsAnAlreadyShadedViewAsItIs()
        {
            var app = Open(DisplayStyle.Realistic);
            DordeTecApp.Handler.DoExport(app);
            Assert.Equal(128, Centre(Bridge.PngBytes).R);
            Assert.Equal(DisplayStyle.Realistic, app.ActiveUIDocument.Document.ActiveView.DisplayStyle);
        }

        [Fact]
        public async Task CaptureAndStatus_ServeTheLatestExport()
        {
            // As after startup: no capture yet.
            Bridge.PngBytes = Array.Empty<byte>();
            Bridge.CaptureTs = 0;
            // With empty PngBytes, /capture answers 204 No Content and /status reports ready false
            // with ts 0.
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Get, "/capture").StatusCode);
            Assert.Equal("{\"ready\":false,\"ts\":0}", Body(Send(HttpMethod.Get, "/status")));

            // Exporting from a Wireframe document fills PngBytes and sets CaptureTs, which
            // /capture and /status then serve.
            DordeTecApp.Handler.DoExport(Open(DisplayStyle.Wireframe));
            var capture = Send(HttpMethod.Get, "/capture");
            Assert.Equal(HttpStatusCode.OK, capture.StatusCode);
            Assert.Equal("image/png", capture.Content.Headers.ContentType.MediaType);
            Assert.Equal(Bridge.PngBytes, await capture.Content.ReadAsByteArrayAsync());
            Assert.True(Bridge.CaptureTs > 0);
            Assert.Equal("{\"ready\":true,\"ts\":" + Bridge.CaptureTs + "}", Body(Send(HttpMethod.Get, "/status")));
        }

        [Fact]
        public async Task Recapture_AnswersOkOnceTheMainThreadHasExported()
        {
            Bridge.PngBytes = Array.Empty<byte>();
            // The POST is started but not awaited, so the bridge can raise its handler;
            // RunMainThread waits up to 10 s for that handler and executes it here, after which
            // the reply completes.
            var post = Http.PostAsync(Url("/recapture"), null);
            RunMainThread(Open(DisplayStyle.Wireframe));
            Assert.Equal("{\"ok\":true}", Body(await post));
            Assert.Equal(128, Centre(Bridge.PngBytes).R);
        }

        [Fact]
        public async Task Recapture_ReportsNoDocumentNoHandlerAndTimeout()
        {
            var post = Http.PostAsync(Url("/recapture"), null);
            // A UIApplication with no ActiveUIDocument makes the raised handler answer
            // no_document.
            RunMainThread(new UIApplication(null));
            Assert.Equal("{\"ok\":false,\"err\":\"no_document\"}", Body(await post));

            var requestCapture = Bridge.RequestCapture;
            // With RequestCapture null the bridge answers no_handler; the finally restores the
            // delegate for later tests.
            Bridge.RequestCapture = null;
            try
            {
                Assert.Equal("{\"ok\":false,\"err\":\"no_handler\"}", Body(Send(HttpMethod.Post, "/recapture")));
                // An export's exception message may span lines.
                Bridge.RequestCapture = () => "Export failed:\r\n\t\"C:\\cap\"";
                // Parsing the reply as JSON checks that quotes, backslashes and line breaks in the
                // error survive escaping.
                var reply = JsonDocument.Parse(Body(Send(HttpMethod.Post, "/recapture"))).RootElement;
                Assert.Equal("Export failed:\r\n\t\"C:\\cap\"", reply.GetProperty("err").GetString());
            }
            finally { Bridge.RequestCapture = requestCapture; }

            // Nothing runs the main thread here.
            Assert.Equal("timeout", DordeTecApp.Handler.CaptureBlocking(200));
            // CaptureBlocking(200) raised a handler that nothing took; since the queue is static,
            // taking it here keeps a later RunMainThread from running it.
            object raised;
            Assert.True(ExternalEvent.MainThread.TryTake(out raised));
        }

        [Fact]
        public void Origins_OnlyTheRenderPageIsServed()
        {
            var allowed = Send(HttpMethod.Get, "/status", DefaultOrigin);
            // An allowed Origin is echoed back in Access-Control-Allow-Origin, and the OPTIONS
            // preflight to /capture succeeds.
            Assert.Equal(DefaultOrigin, allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Options, "/capture", DefaultOrigin).StatusCode);
            // Any other origin gets 403; an unknown path gets 404 even with no Origin header.
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Get, "/status", "https://other.example").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "/unknown").StatusCode);
        }

        [Fact]
        public void RenderUrlFile_SetsTheOriginAndTheButtonsUrl()
        {
            // render_url.txt sits beside the add-in's assembly; the finally deletes it so later
            // tests see the default page again.
            var config = Path.Combine(Path.GetDirectoryName(typeof(DordeTecApp).Assembly.Location), "render_url.txt");
            try
            {
                File.WriteAllText(config, " http://127.0.0.1:3090/render?dev=1\n");
                Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "/status", "http://127.0.0.1:3090").StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Get, "/status", DefaultOrigin).StatusCode);
                Assert.StartsWith("http://127.0.0.1:3090/render?dev=1&_revit=1&_port=", Press(Open(DisplayStyle.Shading)));

                // An empty file falls back to DefaultRenderUrl.
                File.WriteAllText(config, "");
                Assert.Equal(DordeTecApp.DefaultRenderUrl, DordeTecApp.RenderUrl());
            }
            finally { File.Delete(config); }
        }

        /// <summary>
        /// Each call builds a new document whose single view starts in the given style.
        /// </summary>
        static UIApplication Open(DisplayStyle style) { return new UIApplication(new UIDocument(new Document(style))); }

        // Presses the button as Revit does, and returns the URL handed to xdg-open.
        string Press(UIApplication app)
        {
            // Deleting the file first keeps a URL from an earlier press from being read as this
            // one's.
            File.Delete(_revit.Opened);
            var button = _revit.Ui.Panels.Single().Items.Single();
            var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
            string message = "";
            Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData(app), ref message, new ElementSet()));
            // Polls up to 100 times at 100 ms, 10 s in all; if the file never appears, ReadAllText
            // throws and the test fails.
            for (int i = 0; i < 100 && !File.Exists(_revit.Opened); i++) Thread.Sleep(100);
            return File.ReadAllText(_revit.Opened).Trim();
        }

        // Runs the next raised external event where Revit would: on its main thread, here the test's.
        static void RunMainThread(UIApplication app)
        {
            object raised;
            // Waits up to 10000 ms for a queued item; the cast below assumes it is a handler, not
            // a pressed button's name.
            Assert.True(ExternalEvent.MainThread.TryTake(out raised, 10000));
            ((IExternalEventHandler)raised).Execute(app);
        }

        static Pixel Centre(byte[] png)
        {
            var image = Png.Open(png);
            // A 1920-pixel-wide export at 16:9 gives 1920 * 9 / 16 = 1080 rows, so (960, 540) is
            // the centre.
            Assert.Equal(1920, image.Width);
            Assert.Equal(1080, image.Height);
            return image.GetPixel(960, 540);
        }

        static string Url(string path) { return "http://127.0.0.1:" + Bridge.Port + path; }

        static HttpResponseMessage Send(HttpMethod method, string path, string origin = null)
        {
            var request = new HttpRequestMessage(method, Url(path));
            if (origin != null) request.Headers.Add("Origin", origin);
            // Synchronous Send, so each call has the full response before the test goes on.
            return Http.Send(request);
        }

        /// <summary>
        /// Blocks on Result to read the whole body as a string.
        /// </summary>
        static string Body(HttpResponseMessage response) { return response.Content.ReadAsStringAsync().Result; }
    }
}
