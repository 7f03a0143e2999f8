using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DordeTec
{
    // Localhost-only HTTP server living INSIDE Revit's plugin DLL. The active
    // view can only be captured from the Revit process, so the web app asks
    // this server for the latest PNG or for a fresh capture.
    // Binds 127.0.0.1 only and tries a few ports.
    internal static class Bridge
    {
        /// <summary>
        /// Assigned once by Start and never cleared, so Loop runs until the listener stops
        /// listening or GetContext throws.
        /// </summary>
        static HttpListener _listener;
        /// <summary>
        /// Replaced as a whole array, never written in place, so a reader that copies the reference
        /// first sees one complete capture. Empty means no capture has succeeded yet.
        /// </summary>
        public static volatile byte[] PngBytes = Array.Empty<byte>();
        public static long CaptureTs = 0;
        public static int Port = 0;
        /// <summary>
        /// Called on the listener thread; it must block until the main thread finishes and return
        /// null on success or an error code string.
        /// </summary>
        public static Func<string> RequestCapture; // main-thread export, returns null on success

        public static int Start()
        {
            // Tries ports 17433 through 17438; the first one that binds wins and its number goes
            // into the browser URL.
            for (int port = 17433; port < 17439; port++)
            {
                try
                {
                    var l = new HttpListener();
                    l.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    l.Start();
                    _listener = l;
                    Port = port;
                    new Thread(Loop) { IsBackground = true, Name = "IxvefenBridge" }.Start();
                    return port;
                }
                catch { continue; }
            }
            // Zero means no port could be bound; the command still opens the page, passing
            // _port=0.
            return 0;
        }

        static void Loop()
        {
            while (_listener != null && _listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once the listener is stopped or closed, which ends the loop.
                try { ctx = _listener.GetContext(); }
                catch { break; }
                // A failing request must not kill the single serving thread, so each one is
                // isolated.
                try { Handle(ctx); } catch { }
            }
        }

        // Only the render page (see DordeTecApp.RenderUrl) may read responses cross-origin.
        static bool IsAllowedOrigin(string origin)
        {
            if (string.IsNullOrEmpty(origin)) return false;
            Uri u;
            if (!Uri.TryCreate(DordeTecApp.RenderUrl(), UriKind.Absolute, out u)) return false;
            // The render URL is read from disk on every call, so editing render_url.txt changes
            // the allowed origin without a restart.
            return string.Equals(origin.TrimEnd('/'), u.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
        }

        static void Cors(HttpListenerRequest q, HttpListenerResponse r)
        {
            var origin = q.Headers["Origin"];
            if (IsAllowedOrigin(origin))
            {
                r.AddHeader("Access-Control-Allow-Origin", origin);
                r.AddHeader("Access-Control-Allow-Methods", "GET,POST,OPTIONS");
                r.AddHeader("Access-Control-Allow-Headers", "*");
                r.AddHeader("Access-Control-Allow-Private-Network", "true");
            }
            r.AddHeader("Vary", "Origin");
            r.AddHeader("Cache-Control", "no-cache");
        }

        static void Write(HttpListenerResponse res, byte[] body)
        {
            if (body != null && body.Length > 0)
            {
                res.ContentLength64 = body.Length;
                res.OutputStream.Write(body, 0, body.Length);
            }
            res.OutputStream.Close();
        }

        static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request; var res = ctx.Response;
            var path = req.Url.AbsolutePath ?? "";
            var origin = req.Headers["Origin"];
            // Requests with no Origin header, such as direct tools, pass; any other origin is
            // refused before routing.
            if (!string.IsNullOrEmpty(origin) && !IsAllowedOrigin(origin))
            {
                res.StatusCode = 403; res.OutputStream.Close(); return;
            }
            if (req.HttpMethod == "OPTIONS")
            {
                res.StatusCode = 200; Cors(req, res); res.OutputStream.Close(); return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("/capture"))
            {
                // Return whatever the last export produced (most recent capture).
                var data = PngBytes;
                res.StatusCode = data.Length > 0 ? 200 : 204;
                res.ContentType = "image/png";
                Cors(req, res);
                Write(res, data);
                return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("/status"))
            {
                var json = "{\"ready\":" + (PngBytes.Length > 0 ? "true" : "false") + ",\"ts\":" + CaptureTs + "}";
                var body = Encoding.UTF8.GetBytes(json);
                res.StatusCode = 200; res.ContentType = "application/json";
                Cors(req, res); Write(res, body);
                return;
            }
            if (req.HttpMethod == "POST" && path.StartsWith("/recapture"))
            {
                // Browser asks Revit to re-shade + re-export the view now.
                string err = RequestCapture != null ? RequestCapture() : "no_handler";
                byte[] body = Encoding.UTF8.GetBytes(err == null ? "{\"ok\":true}" : "{\"ok\":false,\"err\":\"" + Escape(err) + "\"}");
                res.StatusCode = 200; res.ContentType = "application/json";
                Cors(req, res); Write(res, body);
                return;
            }
            res.StatusCode = 404; res.OutputStream.Close();
        }

        /// <summary>
        /// Escapes backslash, quote and control characters such as the line breaks of an exception
        /// message, so any error string stays a valid JSON string.
        /// </summary>
        static string Escape(string s) { return Regex.Replace((s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""), @"[\u0000-\u001f]", m => "\\u" + ((int)m.Value[0]).ToString("x4")); }
    }
}
