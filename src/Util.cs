/*
 * Shared helpers: the install folder, a JSON serializer, tolerant dictionary lookups for parsed
 * JSON, a log appender, MD5 hashing, and formatting for sizes and URL paths. GameDir is a mutable
 * static, so setting it changes where Log writes.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BrilaVel {
    internal static class Util {
        // pasta de instalacao: a pasta do exe
        public static string GameDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static readonly object logLock = new object();

        /// <summary>
        /// Null dictionary, missing key or null value all return def; InvariantCulture keeps a
        /// parsed number such as 1.5 from being formatted with a local decimal comma.
        /// </summary>
        public static string Str(IDictionary d, string key, string def) {
            if (d == null || !d.Contains(key) || d[key] == null) return def;
            return Convert.ToString(d[key], System.Globalization.CultureInfo.InvariantCulture);
        }

        public static long Long(IDictionary d, string key) {
            // Missing or null values read as 0, so a size of 0 and an absent size look the same.
            if (d == null || !d.Contains(key) || d[key] == null) return 0;
            return Convert.ToInt64(d[key], System.Globalization.CultureInfo.InvariantCulture);
        }

        public static void Log(string text) {
            // The lock serializes appends from worker threads, and the empty catch keeps a failing
            // log write from breaking the caller.
            lock (logLock) {
                try {
                    File.AppendAllText(Path.Combine(GameDir, "launcher.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine, Encoding.UTF8);
                } catch { }
            }
        }

        public static string Md5File(string path) {
            using (var md5 = MD5.Create())
            using (var fs = File.OpenRead(path)) {
                // Lowercase hex without dashes is 32 characters, the same form TestSite.Md5
                // produces for manifests.
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        // recebe long (tamanho) ou double (velocidade)
        public static string FormatBytes(double bytes) {
            // For example, 1536 gives "1.5 KB" and 26214400 gives "25.0 MB".
            if (bytes < 1024) return bytes.ToString("0") + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024).ToString("0.0") + " KB";
            if (bytes < 1024.0 * 1024 * 1024) return (bytes / (1024 * 1024)).ToString("0.0") + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
        }

        // escapa cada parte do caminho relativo e mantem as barras
        public static string EscapePath(string rel) {
            // For example, "data/pasta 0/arq.bin" becomes "data/pasta%200/arq.bin", because only
            // the segments are escaped and the slashes are kept.
            string[] parts = rel.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return String.Join("/", parts);
        }
    }
}
