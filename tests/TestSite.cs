/*
 * A local HTTP update server for the tests. It picks a free loopback port, serves a manifest built
 * from Files on each request along with the file bytes under files/, and logs every request so
 * tests can count them by prefix. Range is honoured only while Range is true, and Corrupt damages
 * one file's bytes as they are served. Requests are answered on the thread pool, so Files and
 * Requests are accessed under locks.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BrilaVel {
    // Servidor de atualizacao dos testes: HttpListener em 127.0.0.1 que serve manifest.json
    // e files/, com ou sem Range, e anota cada pedido ("caminho Range").
    class TestSite : IDisposable {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;
        public string Version = "1.0";
        public bool Range = true;
        public string Corrupt;   // este arquivo sai com o primeiro byte trocado
        public byte[] Launcher;  // entrada "launcher" do manifesto
        readonly HttpListener http = new HttpListener();

        public TestSite() {
            // Port 0 makes the OS pick a free port, which is released just before HttpListener
            // binds to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            http.Prefixes.Add(Url);
            http.Start();
            new Thread(delegate () {
                for (;;) {
                    HttpListenerContext c;
                    // GetContext throws once the listener is closed, which ends this loop.
                    try { c = http.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Answer(c); });
                }
            }) { IsBackground = true }.Start();
        }

        public static string Md5(byte[] data) {
            using (MD5 md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The manifest is rebuilt on every request, so changes to Files, Version or Launcher
        /// between opens take effect.
        /// </summary>
        string Manifest() {
            List<object> files = new List<object>();
            lock (Files) {
                foreach (KeyValuePair<string, byte[]> kv in Files)
                    files.Add(new Dictionary<string, object> { { "path", kv.Key }, { "size", kv.Value.Length }, { "md5", Md5(kv.Value) } });
            }
            Dictionary<string, object> d = new Dictionary<string, object> {
                { "version", Version }, { "released", "2026-12-01" }, { "files", files },
                { "news", new object[] { new Dictionary<string, object> { { "title", "Evento de natal" }, { "date", "2026-12-01" }, { "text", "Drop em dobro." } } } }
            };
            // The launcher entry is present only when Launcher is set, so other tests never
            // trigger a self-update.
            if (Launcher != null)
                d["launcher"] = new Dictionary<string, object> { { "file", "BrilaVel.exe" }, { "md5", Md5(Launcher) }, { "size", Launcher.Length } };
            return new JavaScriptSerializer().Serialize(d);
        }

        void Answer(HttpListenerContext c) {
            try {
                // Unescaping maps "pasta%200" back to the dictionary keys that contain spaces.
                string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/'));
                string range = c.Request.Headers["Range"];
                // Requests are logged before the lookup, so 404s are counted too, and a request
                // without Range is logged as "path " with a trailing space.
                lock (Requests) Requests.Add(path + " " + range);
                byte[] body = null;
                if (path == "manifest.json") body = Encoding.UTF8.GetBytes(Manifest());
                else if (path == "files/BrilaVel.exe") body = Launcher;
                else if (path.StartsWith("files/")) lock (Files) Files.TryGetValue(path.Substring(6), out body);
                if (body == null) { c.Response.StatusCode = 404; c.Response.Close(); return; }
                // The clone keeps the stored bytes intact; only the low bit of the first byte is
                // flipped.
                if (path == "files/" + Corrupt) { body = (byte[])body.Clone(); body[0] ^= 1; }
                long from = 0, to = body.Length - 1;
                // For example, "bytes=0-99" on a 1000-byte body gives 206 and "bytes 0-99/1000";
                // when Range is false, the header is ignored and the full body goes out as 200.
                if (Range && range != null) {
                    string[] r = range.Substring("bytes=".Length).Split('-');
                    from = Int64.Parse(r[0]);
                    to = Math.Min(to, Int64.Parse(r[1]));
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + body.Length);
                }
                c.Response.ContentLength64 = to - from + 1;
                c.Response.OutputStream.Write(body, (int)from, (int)(to - from + 1));
                c.Response.Close();
            } catch { }
        }

        public int Count(string prefix) {
            int n = 0;
            lock (Requests) foreach (string r in Requests) if (r.StartsWith(prefix)) n++;
            return n;
        }

        /// <summary>
        /// The check lets Dispose run twice, as when a test closes the site early and the test's
        /// Dispose runs later.
        /// </summary>
        public void Dispose() { if (http.IsListening) http.Close(); }
    }
}
