/*
 * HTTP helpers for the launcher: a string fetch with a timeout, a single-connection download to a
 * file, and a segmented download that splits one file into byte ranges fetched by parallel
 * threads. Init must run before any download so the connection limit allows that parallelism. Both
 * downloads funnel bytes through Copy, which reads 64 KB chunks, polls the cancel callback on each
 * chunk and reports progress through a callback. DownloadSegmented probes Range support with its
 * first part and throws RangeUnsupportedException before touching the disk, which lets a caller
 * fall back to Download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace BrilaVel {
    internal static class Net {

        public static void Init() {
            // Workers arquivos em paralelo, cada arquivo grande em Workers partes
            ServicePointManager.DefaultConnectionLimit = MainForm.Workers * MainForm.Workers;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public static string GetString(string url, int timeoutMs) {
            // Timeout bounds getting the response and ReadWriteTimeout bounds each read, so a
            // stalled stream fails instead of hanging.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (WebResponse resp = req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                return r.ReadToEnd();
            }
        }

        // progress recebe o total ja gravado
        public static void Download(string url, string path, long size, Action<long> progress, Func<bool> cancelled) {
            // The progress callback gets a running total, while DownloadSegmented's add gets
            // per-chunk deltas.
            using (WebResponse resp = WebRequest.Create(url).GetResponse()) {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                long total = 0;
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write)) {
                    Copy(resp.GetResponseStream(), fs, delegate (long n) { total += n; progress(total); }, cancelled);
                }
            }
        }

        // add recebe os bytes de cada pedaco novo
        public static void DownloadSegmented(string url, string path, long size, int parts, Action<long> add, Func<bool> cancelled) {
            // Rounding up keeps the part count at or below parts; e.g. size 10, parts 3 gives part
            // 4 and ranges 0-3, 4-7, 8-9.
            long part = (size + parts - 1) / parts;
            // a primeira parte diz se o servidor aceita Range, antes de contar qualquer byte
            WebResponse first = RangeResponse(url, 0, Math.Min(part, size) - 1);
            // A plain 200 here means the server ignored Range, so nothing has been reported
            // through add yet.
            if (((HttpWebResponse)first).StatusCode != HttpStatusCode.PartialContent) {
                first.Close();
                throw new RangeUnsupportedException("servidor sem Range: " + url);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Pre-sizing lets each thread seek to its own offset; FileShare.ReadWrite lets all
            // threads hold the file open together.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) fs.SetLength(size);

            // The first error wins under the lock, and every other thread's cancel check sees it
            // and stops early.
            Exception failure = null;
            List<Thread> threads = new List<Thread>();
            for (int i = 0; i * part < size; i++) {
                long from = i * part, to = Math.Min(size, from + part) - 1;
                // Part 0 reuses the probe response, so its bytes are requested only once.
                WebResponse resp = (i == 0) ? first : null;
                Thread t = new Thread(delegate () {
                    try {
                        if (resp == null) resp = RangeResponse(url, from, to);
                        using (resp) {
                            if (((HttpWebResponse)resp).StatusCode != HttpStatusCode.PartialContent)
                                throw new IOException("parte sem Range: " + url);
                            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) {
                                fs.Position = from;
                                // add is called from several threads at once, so the caller must
                                // handle that concurrently.
                                Copy(resp.GetResponseStream(), fs, add, delegate { return failure != null || cancelled(); });
                            }
                        }
                    } catch (Exception ex) {
                        lock (threads) { if (failure == null) failure = ex; }
                    }
                });
                t.IsBackground = true;
                threads.Add(t);
                t.Start();
            }
            // Cancellation is checked first because a cancelled Copy also lands in failure, and it
            // should surface as OperationCanceledException rather than IOException.
            foreach (Thread t in threads) t.Join();
            if (cancelled()) throw new OperationCanceledException();
            if (failure != null) throw new IOException(failure.Message, failure);
        }

        static WebResponse RangeResponse(string url, long from, long to) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // AddRange bounds are inclusive, matching the to = end - 1 computed above.
            req.AddRange(from, to);
            return req.GetResponse();
        }

        static void Copy(Stream from, Stream to, Action<long> add, Func<bool> cancelled) {
            byte[] buf = new byte[64 * 1024];
            int n;
            while ((n = from.Read(buf, 0, buf.Length)) > 0) {
                // The check sits after the read and before the write, so a chunk read after
                // cancelling is never written.
                if (cancelled()) throw new OperationCanceledException();
                to.Write(buf, 0, n);
                add(n);
            }
        }
    }

    internal class RangeUnsupportedException : Exception {
        public RangeUnsupportedException(string message) : base(message) { }
    }
}
