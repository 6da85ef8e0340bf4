/*
 * Game launcher window: once shown, a background thread fetches a remote manifest, may replace the
 * launcher's own executable, and checks every listed file against the local copy by size and MD5.
 * It then downloads the missing or mismatched files in parallel and records the installed version.
 * Settings come from launcher.json in the game directory, and a persisted MD5 cache keyed by path,
 * size and write time avoids rehashing unchanged files. Worker threads never touch controls
 * directly; they go through Ui. The busy flag keeps checks from overlapping, and the cancel flag,
 * set on closing, is polled by every thread and transfer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BrilaVel {
    internal class MainForm : Form {

        /// <summary>
        /// Files of at least 24 MiB (25,165,824 bytes) try a segmented download first; smaller
        /// files always use a single connection.
        /// </summary>
        const long BigFile = 24L * 1024 * 1024;
        /// <summary>
        /// Caps the number of download threads in DownloadAll, and is also passed as an argument to
        /// Net.DownloadSegmented.
        /// </summary>
        internal const int Workers = 6;

        static readonly Color ClrBg = Color.FromArgb(14, 17, 27);
        static readonly Color ClrPanel = Color.FromArgb(24, 29, 44);
        static readonly Color ClrAccent = Color.FromArgb(255, 200, 61);
        static readonly Color ClrAccentDark = Color.FromArgb(214, 160, 20);
        static readonly Color ClrText = Color.FromArgb(235, 238, 245);
        static readonly Color ClrMuted = Color.FromArgb(150, 158, 178);
        static readonly Color ClrGood = Color.FromArgb(90, 214, 130);
        static readonly Color ClrBad = Color.FromArgb(255, 107, 107);

        readonly string dir;
        Config cfg;
        Manifest manifest;
        Image background;
        Thread worker;
        /// <summary>
        /// Volatile because it is written on the UI thread by FormClosing and StartCheck, and
        /// polled by the check thread, the download threads and the transfer callbacks.
        /// </summary>
        volatile bool cancel;
        /// <summary>
        /// Set by SetBusy; StartCheck and the check button read it so that only one check runs at a
        /// time.
        /// </summary>
        bool busy;
        bool clientReady;
        bool clientPresent;
        /// <summary>
        /// Maps "relativePath|length|lastWriteTicks" to an MD5 hex string; see CachedMd5.
        /// </summary>
        Dictionary<string, string> md5Cache;

        Label lblTitle, lblStatus, lblDetail, lblLocal, lblRemote, lblPercent;
        ProgressBar barFile, barTotal;
        Button btnPlay, btnCheck, btnSite, btnDiscord;
        ComboBox cmbRenderer;
        RichTextBox news;
        Panel newsPanel;

        /// <summary>
        /// Config and cache are loaded before the window is built because the title, renderer
        /// choice and link buttons all read cfg.
        /// </summary>
        public MainForm() {
            dir = Util.GameDir;
            cfg = new Config();
            md5Cache = new Dictionary<string, string>();
            LoadConfig();
            LoadCache();

            Text = cfg.Title + " - Launcher";
            ClientSize = new Size(820, 480);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = ClrBg;
            ForeColor = ClrText;
            Font = new Font("Segoe UI", 9f);
            DoubleBuffered = true;

            // Both image loads swallow any exception, so missing or broken artwork only leaves the
            // default icon or a plain background.
            try {
                string iconPath = Path.Combine(dir, "data", "images", "clienticon.png");
                if (File.Exists(iconPath)) {
                    using (var bmp = new Bitmap(iconPath)) Icon = Icon.FromHandle(bmp.GetHicon());
                }
            } catch { }
            try {
                string bg = Path.Combine(dir, "data", "images", "background.png");
                if (File.Exists(bg)) background = Image.FromFile(bg);
            } catch { }

            BuildUi();
            // The first check starts on Shown, so the status labels it updates already exist and
            // are visible.
            Shown += delegate { StartCheck(); };
            // Closing only raises the flag; the threads are background threads, so they don't keep
            // the process alive while they wind down.
            FormClosing += delegate { cancel = true; };
        }

        // ------------------------------------------------------------ config
        void LoadConfig() {
            // Each key present in launcher.json replaces the value in Config, with the current
            // value passed as the fallback; a parse failure is only logged and the built-in
            // defaults stay.
            string p = Path.Combine(dir, "launcher.json");
            try {
                if (File.Exists(p)) {
                    var d = Util.Json.DeserializeObject(File.ReadAllText(p, Encoding.UTF8)) as IDictionary;
                    cfg.ManifestUrl = Util.Str(d, "manifestUrl", cfg.ManifestUrl);
                    cfg.SiteUrl = Util.Str(d, "siteUrl", cfg.SiteUrl);
                    cfg.DiscordUrl = Util.Str(d, "discordUrl", cfg.DiscordUrl);
                    cfg.ClientExeDx = Util.Str(d, "clientExeDx", cfg.ClientExeDx);
                    cfg.ClientExeGl = Util.Str(d, "clientExeGl", cfg.ClientExeGl);
                    cfg.Renderer = Util.Str(d, "renderer", cfg.Renderer);
                    cfg.Title = Util.Str(d, "title", cfg.Title);
                }
            } catch (Exception ex) { Util.Log("launcher.json invalido: " + ex.Message); }
        }

        /// <summary>
        /// Writes all seven settings back as one object. It is called when the renderer changes,
        /// and a failure is only logged.
        /// </summary>
        void SaveConfig() {
            try {
                var d = new Dictionary<string, object>();
                d["title"] = cfg.Title;
                d["manifestUrl"] = cfg.ManifestUrl;
                d["siteUrl"] = cfg.SiteUrl;
                d["discordUrl"] = cfg.DiscordUrl;
                d["clientExeDx"] = cfg.ClientExeDx;
                d["clientExeGl"] = cfg.ClientExeGl;
                d["renderer"] = cfg.Renderer;
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(Path.Combine(dir, "launcher.json"), PrettyJson(Util.Json.Serialize(d)), new UTF8Encoding(false));
            } catch (Exception ex) { Util.Log("nao salvou launcher.json: " + ex.Message); }
        }

        /// <summary>
        /// Reindents compact JSON character by character, adding two spaces per nesting level. For
        /// example, {"a":1,"b":[2]} becomes {, then "a": 1, then "b": [, then 2 indented four
        /// spaces, then ], then }, each on its own line.
        /// </summary>
        static string PrettyJson(string s) {
            // formatador minimalista so pra deixar o launcher.json legivel
            StringBuilder sb = new StringBuilder();
            int indent = 0; bool inStr = false;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                // A quote flips the in-string state unless a backslash comes before it, so braces,
                // commas and colons inside values are copied unchanged.
                if (c == '"' && (i == 0 || s[i - 1] != '\\')) inStr = !inStr;
                if (inStr) { sb.Append(c); continue; }
                if (c == '{' || c == '[') { sb.Append(c).Append('\n').Append(' ', ++indent * 2); }
                else if (c == '}' || c == ']') { sb.Append('\n').Append(' ', --indent * 2).Append(c); }
                else if (c == ',') sb.Append(c).Append('\n').Append(' ', indent * 2);
                else if (c == ':') sb.Append(": ");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // --------------------------------------------- cache md5 (nao re-hash)
        // Pra nao refazer o hash a cada abertura, guardamos path+tamanho+mtime -> md5.

        string CachePath { get { return Path.Combine(dir, "launcher_cache.json"); } }

        /// <summary>
        /// Any read or parse error empties the cache, which only means every file gets hashed again
        /// on this run.
        /// </summary>
        void LoadCache() {
            try {
                if (!File.Exists(CachePath)) return;
                var d = Util.Json.DeserializeObject(File.ReadAllText(CachePath, Encoding.UTF8)) as IDictionary;
                if (d == null) return;
                foreach (DictionaryEntry kv in d) md5Cache[Convert.ToString(kv.Key)] = Convert.ToString(kv.Value);
            } catch { md5Cache.Clear(); }
        }

        /// <summary>
        /// Failure is ignored; the next run simply rehashes.
        /// </summary>
        void SaveCache() {
            try { File.WriteAllText(CachePath, Util.Json.Serialize(md5Cache), new UTF8Encoding(false)); }
            catch { }
        }

        /// <summary>
        /// The key ties a hash to one exact size and write time, so an edited file misses the
        /// cache. Example: "maps/a.map|2048|123" hits only while the file is still 2048 bytes and
        /// keeps the same timestamp.
        /// </summary>
        string CachedMd5(string rel, string full) {
            var fi = new FileInfo(full);
            string key = rel + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            string got;
            if (md5Cache.TryGetValue(key, out got)) return got;
            got = Util.Md5File(full);
            // apaga hashes antigos do mesmo arquivo (versao nova) pra cache nao crescer
            List<string> stale = new List<string>();
            // Matching on rel + "|" drops older entries for this exact path but not for
            // "maps/a.map2". Keys are collected first because removing while enumerating Keys
            // would throw.
            foreach (string k in md5Cache.Keys) if (k.StartsWith(rel + "|")) stale.Add(k);
            foreach (string k in stale) md5Cache.Remove(k);
            md5Cache[key] = got;
            return got;
        }

        // ------------------------------------------------------------- UI

        void BuildUi() {
            // All positions are fixed pixels for the non-resizable 820x480 client area.
            lblTitle = MakeLabel(cfg.Title, 28, 22, 520, 36, new Font("Segoe UI Semibold", 20f), ClrAccent);
            lblStatus = MakeLabel("Iniciando...", 28, 62, 520, 22, new Font("Segoe UI Semibold", 11f), ClrText);
            lblLocal = MakeLabel("", 28, 90, 380, 18, Font, ClrMuted);
            lblRemote = MakeLabel("", 28, 108, 380, 18, Font, ClrMuted);

            newsPanel = new Panel { Left = 28, Top = 140, Width = 764, Height = 205,
                BackColor = Color.FromArgb(200, ClrPanel.R, ClrPanel.G, ClrPanel.B) };
            Controls.Add(newsPanel);
            news = new RichTextBox { Dock = DockStyle.Fill, BackColor = ClrPanel, ForeColor = ClrText,
                BorderStyle = BorderStyle.None, ReadOnly = true, DetectUrls = true,
                Font = new Font("Segoe UI", 9.5f) };
            // Clicked links go through OpenUrl, which ignores anything that isn't http or https.
            news.LinkClicked += delegate (object s, LinkClickedEventArgs e) { OpenUrl(e.LinkText); };
            newsPanel.Padding = new Padding(12);
            newsPanel.Controls.Add(news);
            // This placeholder stays when the manifest has no news, because ShowNews returns early
            // in that case.
            news.Text = "Noticias do servidor aparecerao aqui.";

            lblDetail = MakeLabel("", 28, 356, 764, 18, Font, ClrMuted);

            // Both bars keep the default 0-100 range, and every value assigned to them is a
            // percentage clamped to at most 100.
            barFile = new ProgressBar { Left = 28, Top = 378, Width = 764, Height = 10, Style = ProgressBarStyle.Continuous };
            barTotal = new ProgressBar { Left = 28, Top = 394, Width = 764, Height = 10, Style = ProgressBarStyle.Continuous };
            lblPercent = MakeLabel("", 28, 408, 764, 18, Font, ClrMuted);
            Controls.Add(barFile);
            Controls.Add(barTotal);

            btnPlay = new Button { Text = "JOGAR", Left = 592, Top = 428, Width = 200, Height = 40,
                FlatStyle = FlatStyle.Flat, BackColor = ClrAccent, ForeColor = Color.FromArgb(30, 24, 0),
                Font = new Font("Segoe UI Semibold", 13f), Enabled = false, Cursor = Cursors.Hand };
            btnPlay.FlatAppearance.BorderSize = 0;
            btnPlay.FlatAppearance.MouseOverBackColor = ClrAccentDark;
            btnPlay.Click += delegate { Play(); };
            Controls.Add(btnPlay);

            btnCheck = SmallButton("Verificar arquivos", 28, 434, 140);
            // Ignored while a check runs; StartCheck also refuses when busy.
            btnCheck.Click += delegate { if (!busy) StartCheck(); };

            cmbRenderer = new ComboBox { Left = 176, Top = 436, Width = 120, DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat, BackColor = ClrPanel, ForeColor = ClrText };
            cmbRenderer.Items.Add("DirectX");
            cmbRenderer.Items.Add("OpenGL");
            // Any stored renderer other than "gl" shows DirectX.
            cmbRenderer.SelectedIndex = (cfg.Renderer == "gl") ? 1 : 0;
            // The choice is saved at once. SetBusy disables the combo during a check, so
            // ClientExePath can't change mid-check.
            cmbRenderer.SelectedIndexChanged += delegate {
                cfg.Renderer = (cmbRenderer.SelectedIndex == 1) ? "gl" : "dx";
                SaveConfig();
            };
            Controls.Add(cmbRenderer);

            btnSite = SmallButton("Site", 304, 434, 70);
            btnSite.Click += delegate { OpenUrl(cfg.SiteUrl); };
            // The link buttons are hidden when their URL is empty.
            btnSite.Visible = !String.IsNullOrEmpty(cfg.SiteUrl);

            btnDiscord = SmallButton("Discord", 380, 434, 80);
            btnDiscord.Click += delegate { OpenUrl(cfg.DiscordUrl); };
            btnDiscord.Visible = !String.IsNullOrEmpty(cfg.DiscordUrl);
        }

        Label MakeLabel(string text, int x, int y, int w, int h, Font f, Color c) {
            Label l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h,
                Font = f, ForeColor = c, BackColor = Color.Transparent, AutoSize = false };
            Controls.Add(l);
            return l;
        }

        Button SmallButton(string text, int x, int y, int w) {
            Button b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 28,
                FlatStyle = FlatStyle.Flat, BackColor = ClrPanel, ForeColor = ClrText, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Color.FromArgb(60, 68, 92);
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Paints the background image scaled to cover the window, then a dark vertical gradient
        /// over it to keep the text readable.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(ClrBg);
            if (background != null) {
                // cover: preenche a janela mantendo proporcao, cortando o excesso
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The larger of the two ratios fills both dimensions. A 1000x500 image gives
                // max(0.82, 0.96) = 0.96, so it is drawn at 960x480 from x = -70, cropping 70 px
                // on each side.
                float scale = Math.Max((float)ClientSize.Width / background.Width, (float)ClientSize.Height / background.Height);
                int w = (int)(background.Width * scale), h = (int)(background.Height * scale);
                g.DrawImage(background, (ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
            }
            // At a 90-degree angle the shade runs from alpha 235 at the top to 150 at the bottom.
            using (var shade = new LinearGradientBrush(ClientRectangle,
                    Color.FromArgb(235, ClrBg), Color.FromArgb(150, ClrBg), 90f)) {
                g.FillRectangle(shade, ClientRectangle);
            }
        }

        // ------------------------------------------------------- helpers UI

        void Ui(Action a) {
            // Runs the action directly on the UI thread. From any other thread it is queued with
            // BeginInvoke without waiting, so later writes from the caller can run before it.
            // InvalidOperationException, raised for example when the handle is gone during close,
            // is swallowed.
            if (IsDisposed) return;
            try { if (InvokeRequired) BeginInvoke(a); else a(); } catch (InvalidOperationException) { }
        }

        void SetStatus(string text, Color color) { Ui(delegate { lblStatus.Text = text; lblStatus.ForeColor = color; }); }
        void SetDetail(string text) { Ui(delegate { lblDetail.Text = text; }); }

        /// <summary>
        /// busy is set right away on the calling thread, while the controls change later via Ui.
        /// Play becomes enabled only when idle, the client exe was last seen present, and
        /// client_version.json holds a version.
        /// </summary>
        void SetBusy(bool b) {
            busy = b;
            Ui(delegate {
                btnCheck.Enabled = !b;
                cmbRenderer.Enabled = !b;
                btnPlay.Enabled = !b && clientPresent && LocalVersion() != null;
                btnPlay.Text = b ? "ATUALIZANDO..." : "JOGAR";
            });
        }

        static void OpenUrl(string url) {
            if (String.IsNullOrEmpty(url)) return;
            if (!url.StartsWith("http://") && !url.StartsWith("https://")) return;
            // Starting a bare URL relies on the shell; if that throws, xdg-open is tried instead,
            // and a second failure is ignored.
            try { Process.Start(url); }
            catch {
                // no Mono (Linux) o shell nao abre URL: passa para o xdg-open
                try { Process.Start("xdg-open", url); } catch { }
            }
        }

        string ClientExePath {
            // "gl" picks the OpenGL client exe; any other value picks the DirectX one.
            get { return Path.Combine(dir, cfg.Renderer == "gl" ? cfg.ClientExeGl : cfg.ClientExeDx); }
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or has no version, and callers treat
        /// null as "not installed".
        /// </summary>
        string LocalVersion() {
            try {
                string p = Path.Combine(dir, "client_version.json");
                if (!File.Exists(p)) return null;
                var d = Util.Json.DeserializeObject(File.ReadAllText(p, Encoding.UTF8)) as IDictionary;
                return Util.Str(d, "version", null);
            } catch { return null; }
        }

        // --------------------------------------------------- atualizacao

        void StartCheck() {
            // cancel is reset here so that the new check thread starts un-cancelled.
            if (busy) return;
            cancel = false;
            SetBusy(true);
            worker = new Thread(CheckAndUpdate);
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Runs on the check thread in this order: show the local version, fetch the manifest,
        /// self-update, scan files, download if needed, write the version. Each path that ends
        /// normally calls SetBusy(false).
        /// </summary>
        void CheckAndUpdate() {
            try {
                // Measured on this thread; SetBusy later reads it to decide whether Play is
                // enabled.
                clientPresent = File.Exists(ClientExePath);
                string localVer = LocalVersion();
                Ui(delegate { lblLocal.Text = "Versao instalada: " + (localVer ?? "nenhuma"); lblRemote.Text = ""; barFile.Value = 0; barTotal.Value = 0; lblPercent.Text = ""; });

                SetStatus("Verificando atualizacoes...", ClrText);
                SetDetail(cfg.ManifestUrl);

                Manifest m;
                try { m = FetchManifest(); }
                catch (Exception ex) {
                    Util.Log("manifesto: " + ex);
                    clientReady = false;
                    // When the manifest can't be fetched, playing is still offered if both the exe
                    // and a local version exist; the message and colour follow that same test.
                    bool play = clientPresent && localVer != null;
                    SetStatus(play ? "Sem conexao com o servidor de atualizacao" : "Nao foi possivel baixar o client", play ? ClrMuted : ClrBad);
                    SetDetail((play ? "Voce pode jogar com a versao instalada. " : "A instalacao ainda nao foi concluida. ") + "Detalhe: " + ex.Message);
                    SetBusy(false);
                    return;
                }
                manifest = m;
                Ui(delegate {
                    lblRemote.Text = "Versao no site: " + m.Version + (String.IsNullOrEmpty(m.Released) ? "" : "  (" + m.Released + ")");
                    ShowNews(m);
                });

                // launcher antes do client
                if (SelfUpdateIfNeeded(m)) return; // processo reiniciado pelo launcher novo

                // quais arquivos faltam / nao batem
                List<FileEntry> todo = new List<FileEntry>();
                long totalBytes = 0;
                int idx = 0;
                // A file counts as good only if it exists, has exactly the manifest size, and its
                // (cached) MD5 matches ignoring case. Everything else is queued, and its manifest
                // size is added to totalBytes.
                foreach (FileEntry f in m.Files) {
                    // Returns without SetBusy(false) because cancel means the form is closing.
                    if (cancel) return;
                    idx++;
                    // Manifest paths use '/' and are converted to the platform separator under the
                    // game directory.
                    string local = Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                    bool good = false;
                    if (File.Exists(local)) {
                        var fi = new FileInfo(local);
                        if (fi.Length == f.Size) {
                            // idx is copied because the queued UI delegate may run after the loop
                            // has moved on.
                            int cur = idx;
                            // Example: the 3rd of 12 files gives 25%. Only files whose size
                            // matches update the progress, since those are the ones that get
                            // hashed.
                            int pct = (int)(100.0 * cur / m.Files.Count);
                            SetStatus("Conferindo arquivos...", ClrText);
                            SetDetail(f.Path);
                            Ui(delegate { barTotal.Value = Math.Min(100, pct); lblPercent.Text = cur + " / " + m.Files.Count + " arquivos conferidos"; });
                            good = String.Equals(CachedMd5(f.Path, local), f.Md5, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    if (!good) { todo.Add(f); totalBytes += f.Size; }
                }
                // The scan's hashes are persisted even when nothing needs downloading.
                SaveCache();

                // Nothing is missing, so the manifest version is recorded without any download.
                if (todo.Count == 0) {
                    // tudo ok: marca versao local
                    WriteLocalVersion(m);
                    clientReady = true;
                    clientPresent = File.Exists(ClientExePath);
                    Ui(delegate { barTotal.Value = 100; barFile.Value = 100; lblLocal.Text = "Versao instalada: " + m.Version; lblPercent.Text = ""; });
                    SetStatus("Client atualizado", ClrGood);
                    SetDetail(clientPresent ? "Tudo certo. Clique em JOGAR." : "Executavel do client nao encontrado: " + Path.GetFileName(ClientExePath));
                    SetBusy(false);
                    return;
                }

                SetStatus("Atualizando o client (" + todo.Count + " arquivo(s), " + Util.FormatBytes(totalBytes) + ")", ClrAccent);
                DownloadAll(m, todo, totalBytes);
                // A cancelled download returns before the version is written, so an interrupted
                // install is never marked as current.
                if (cancel) return;
                SaveCache();

                // The version is written only after every queued file has downloaded and passed
                // its MD5 check.
                WriteLocalVersion(m);
                clientReady = true;
                clientPresent = File.Exists(ClientExePath);
                Ui(delegate { barFile.Value = 100; barTotal.Value = 100; lblLocal.Text = "Versao instalada: " + m.Version; lblPercent.Text = ""; });

                SetStatus("Client atualizado", ClrGood);
                SetDetail("Atualizacao concluida. Clique em JOGAR.");
                SetBusy(false);
            } catch (OperationCanceledException) {
                // launcher fechado no meio — nada a fazer
            } catch (Exception ex) {
                // Any failure deletes client_version.json, so LocalVersion returns null and Play
                // stays disabled until a later check succeeds.
                Util.Log("atualizacao: " + ex);
                try { File.Delete(Path.Combine(dir, "client_version.json")); } catch { }
                Ui(delegate { lblLocal.Text = "Versao instalada: nenhuma (instalacao incompleta)"; });
                SetStatus("Erro na atualizacao", ClrBad);
                SetDetail(ex.Message + "  (clique em \"Verificar arquivos\" para tentar de novo)");
                SetBusy(false);
            }
        }

        // Baixa os maiores primeiro, com varias conexoes em paralelo.
        void DownloadAll(Manifest m, List<FileEntry> todo, long totalBytes) {
            // Sorted by size, largest first, so the longest transfers start earliest.
            todo.Sort(delegate (FileEntry a, FileEntry b) { return b.Size.CompareTo(a.Size); });
            // The queue also serves as the lock for failure, lastUi and lastName.
            Queue<FileEntry> queue = new Queue<FileEntry>(todo);
            long doneBytes = 0;
            int doneFiles = 0;
            Exception failure = null;
            Stopwatch sw = Stopwatch.StartNew();
            // Starting at -1000 lets the first unforced refresh pass the 200 ms throttle.
            long lastUi = -1000;
            string lastName = "";

            // Updates the UI at most every 200 ms unless forced. The total bar shows bytes, and
            // barFile here shows the share of files finished. Speed divides by at least 0.5 s, so
            // 30 MB after 0.2 s reads 60 MB/s rather than 150.
            Action<bool> refresh = delegate (bool force) {
                long now = sw.ElapsedMilliseconds;
                lock (queue) {
                    if (!force && now - lastUi < 200) return;
                    lastUi = now;
                }
                long done = Interlocked.Read(ref doneBytes);
                int files = Thread.VolatileRead(ref doneFiles);
                double secs = Math.Max(0.5, sw.Elapsed.TotalSeconds);
                int pt = totalBytes > 0 ? (int)Math.Min(100.0, 100.0 * done / totalBytes) : 0;
                int pf = todo.Count > 0 ? (int)Math.Min(100.0, 100.0 * files / todo.Count) : 100;
                string name = lastName;
                Ui(delegate {
                    barTotal.Value = pt;
                    barFile.Value = pf;
                    lblDetail.Text = (name.Length > 0 ? name + "  -  " : "")
                        + Util.FormatBytes(done) + " / " + Util.FormatBytes(totalBytes)
                        + "  -  " + Util.FormatBytes(done / secs) + "/s";
                    // The "Arquivo n de m" counter shows the next file's number, capped at the
                    // file count.
                    lblPercent.Text = "Arquivo " + Math.Min(files + 1, todo.Count) + " de " + todo.Count + "   |   Total " + pt + "%";
                });
            };

            // Each worker takes the next entry under the lock and stops on the first recorded
            // failure, on cancel, or when the queue is empty.
            ThreadStart runner = delegate {
                for (;;) {
                    FileEntry f;
                    lock (queue) {
                        if (failure != null || cancel || queue.Count == 0) break;
                        f = queue.Dequeue();
                        lastName = f.Path;
                    }
                    try {
                        DownloadOne(m, f, delegate (long delta) {
                            Interlocked.Add(ref doneBytes, delta);
                            refresh(false);
                        });
                        Interlocked.Increment(ref doneFiles);
                        refresh(false);
                    } catch (OperationCanceledException) {
                        break;
                    } catch (Exception ex) {
                        // Only the first exception is kept; the other workers finish their current
                        // file and then stop.
                        lock (queue) { if (failure == null) failure = ex; }
                        break;
                    }
                }
            };

            List<Thread> threads = new List<Thread>();
            int n = Math.Min(Workers, todo.Count);
            for (int i = 0; i < n; i++) { Thread t = new Thread(runner); t.IsBackground = true; threads.Add(t); t.Start(); }
            // Blocks the check thread until every worker has ended.
            foreach (Thread t in threads) t.Join();

            // Rethrown as an IOException with the first failure as the inner exception;
            // CheckAndUpdate's general catch handles it.
            if (failure != null) throw new IOException(failure.Message, failure);
            // A forced refresh makes the final numbers show even inside the throttle window.
            if (!cancel) refresh(true);
        }

        /// <summary>
        /// Tries up to 4 attempts with a 1.5 s pause between them. Each attempt reports byte deltas
        /// to the shared total and takes them back if it fails.
        /// </summary>
        void DownloadOne(Manifest m, FileEntry f, Action<long> addBytes) {
            string local = Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
            // The ?v=md5 query changes the URL whenever the content changes, and retries append
            // &r=attempt so each attempt uses a distinct URL.
            string baseUrl = m.BaseUrl + Util.EscapePath(f.Path) + "?v=" + f.Md5;
            for (int attempt = 1; ; attempt++) {
                string url = (attempt == 1) ? baseUrl : (baseUrl + "&r=" + attempt);
                // Counts this attempt's bytes so a failed attempt can subtract exactly what it
                // added.
                long reported = 0;
                Action<long> add = delegate (long delta) {
                    Interlocked.Add(ref reported, delta);
                    addBytes(delta);
                };
                try {
                    bool segmented = false;
                    // When Net.DownloadSegmented throws RangeUnsupportedException, the same
                    // attempt falls back to a single connection.
                    if (f.Size >= BigFile) {
                        try {
                            Net.DownloadSegmented(url, local, f.Size, Workers, add, delegate { return cancel; });
                            segmented = true;
                        } catch (RangeUnsupportedException) {
                            Util.Log("servidor sem Range em " + f.Path + ", baixando em uma conexao");
                        }
                    }
                    if (!segmented) {
                        long last = 0;
                        // The single-connection callback reports a running total, and last turns
                        // it into deltas.
                        Net.Download(url, local, f.Size,
                            delegate (long done) { add(done - last); last = done; },
                            delegate { return cancel; });
                    }
                    // Both download paths are verified the same way; a mismatch deletes the file
                    // and throws, which counts as a failed attempt.
                    string md5 = Util.Md5File(local);
                    if (!String.Equals(md5, f.Md5, StringComparison.OrdinalIgnoreCase)) {
                        File.Delete(local);
                        throw new IOException("MD5 invalido em " + f.Path + " (esperado " + f.Md5 + ", obtido " + md5 + ")");
                    }
                    return;
                } catch (OperationCanceledException) {
                    throw;
                } catch (Exception ex) {
                    // devolve os bytes ja contados deste arquivo pra barra nao subir fantasma
                    addBytes(-Interlocked.Read(ref reported));
                    Util.Log("download " + f.Path + " tentativa " + attempt + ": " + ex.Message);
                    // After the 4th attempt the exception goes up to the worker, which records it
                    // as the failure.
                    if (attempt >= 4) throw;
                    Thread.Sleep(1500);
                }
            }
        }

        // --------------------------------------------------- manifesto / noticias

        Manifest FetchManifest() {
            string json = Net.GetString(cfg.ManifestUrl, 12000);
            var d = Util.Json.DeserializeObject(json) as IDictionary;
            if (d == null) throw new InvalidDataException("manifest.json invalido");
            Manifest m = new Manifest();
            m.Version = Util.Str(d, "version", null);
            if (String.IsNullOrEmpty(m.Version)) throw new InvalidDataException("manifest sem version");
            m.Released = Util.Str(d, "released", "");
            string baseUrl = Util.Str(d, "baseUrl", "");
            // Without baseUrl, the default is the manifest's folder plus "files/": a manifest at
            // .../up/manifest.json gives .../up/files/.
            if (String.IsNullOrEmpty(baseUrl))
                baseUrl = cfg.ManifestUrl.Substring(0, cfg.ManifestUrl.LastIndexOf('/') + 1) + "files/";
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            m.BaseUrl = baseUrl;

            // The launcher section is optional; without a file and md5 in it, SelfUpdateIfNeeded
            // does nothing.
            IDictionary la = d.Contains("launcher") ? d["launcher"] as IDictionary : null;
            if (la != null) {
                m.LauncherFile = Util.Str(la, "file", null);
                m.LauncherMd5 = Util.Str(la, "md5", null);
                m.LauncherSize = Util.Long(la, "size");
            }
            IEnumerable files = d.Contains("files") ? d["files"] as IEnumerable : null;
            if (files == null) throw new InvalidDataException("manifest sem lista de arquivos");
            foreach (object o in files) {
                IDictionary fe = o as IDictionary;
                if (fe == null) continue;
                string p = Util.Str(fe, "path", null);
                // Entries with no path, with "..", or with a rooted path are skipped one by one
                // rather than rejecting the whole manifest.
                if (String.IsNullOrEmpty(p) || p.Contains("..") || Path.IsPathRooted(p)) continue;
                m.Files.Add(new FileEntry { Path = p, Size = Util.Long(fe, "size"), Md5 = Util.Str(fe, "md5", "") });
            }
            IEnumerable news = d.Contains("news") ? d["news"] as IEnumerable : null;
            if (news != null) {
                foreach (object o in news) {
                    IDictionary n = o as IDictionary;
                    // Each news item is stored as {title, date, text}; missing fields become empty
                    // strings.
                    if (n != null) m.News.Add(new string[] { Util.Str(n, "title", ""), Util.Str(n, "date", ""), Util.Str(n, "text", "") });
                }
            }
            return m;
        }

        /// <summary>
        /// Called through Ui on the UI thread. Font and colour are set before each AppendText so
        /// they apply to that appended text.
        /// </summary>
        void ShowNews(Manifest m) {
            if (m.News.Count == 0) return;
            news.Clear();
            foreach (string[] n in m.News) {
                news.SelectionFont = new Font("Segoe UI Semibold", 11f);
                news.SelectionColor = ClrAccent;
                news.AppendText(n[0] + (String.IsNullOrEmpty(n[1]) ? "" : "   (" + n[1] + ")") + "\n");
                news.SelectionFont = new Font("Segoe UI", 9.5f);
                news.SelectionColor = ClrText;
                news.AppendText(n[2] + "\n\n");
            }
            // Moves the caret to the start so the first item is in view.
            news.SelectionStart = 0;
            news.ScrollToCaret();
        }

        /// <summary>
        /// Stores the version with a local timestamp; a write failure propagates to
        /// CheckAndUpdate's error handling.
        /// </summary>
        void WriteLocalVersion(Manifest m) {
            var d = new Dictionary<string, object>();
            d["version"] = m.Version;
            d["updated"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            File.WriteAllText(Path.Combine(dir, "client_version.json"), Util.Json.Serialize(d), new UTF8Encoding(false));
        }

        // --------------------------------------------------- auto-update

        bool SelfUpdateIfNeeded(Manifest m) {
            // Self-update runs only when the manifest names a launcher file and its MD5.
            if (String.IsNullOrEmpty(m.LauncherFile) || String.IsNullOrEmpty(m.LauncherMd5)) return false;
            string exe = Assembly.GetExecutingAssembly().Location;
            string newPath = exe + ".new";
            try {
                string current = Util.Md5File(exe);
                // A running launcher that already matches the manifest hash needs nothing more.
                if (String.Equals(current, m.LauncherMd5, StringComparison.OrdinalIgnoreCase)) return false;

                SetStatus("Atualizando o launcher...", ClrAccent);
                string url = m.BaseUrl + Util.EscapePath(m.LauncherFile) + "?v=" + m.LauncherMd5;
                bool ok = false;
                // Up to two downloads, each deleted if its MD5 doesn't match. Network errors here
                // go to the outer catch, and the launcher carries on unchanged.
                for (int attempt = 1; attempt <= 2 && !ok; attempt++) {
                    string tryUrl = (attempt == 1) ? url : (url + "&r=" + attempt);
                    Net.Download(tryUrl, newPath, m.LauncherSize,
                        delegate (long done) {
                            int p = m.LauncherSize > 0 ? (int)Math.Min(100.0, 100.0 * done / m.LauncherSize) : 0;
                            Ui(delegate { barFile.Value = p; lblDetail.Text = "Launcher: " + Util.FormatBytes(done); });
                        },
                        delegate { return cancel; });
                    ok = String.Equals(Util.Md5File(newPath), m.LauncherMd5, StringComparison.OrdinalIgnoreCase);
                    if (!ok) { File.Delete(newPath); Util.Log("MD5 do launcher novo nao confere (tentativa " + attempt + ")"); }
                }
                if (!ok) { Util.Log("ignorando auto-update do launcher"); return false; }

                // Swap step: the running exe is renamed to .old and the new file moved into its
                // place. If the second move fails, the old file is moved back and the error goes
                // to the outer catch.
                string oldPath = exe + ".old";
                if (File.Exists(oldPath)) File.Delete(oldPath);
                File.Move(exe, oldPath);
                try { File.Move(newPath, exe); }
                catch { try { File.Move(oldPath, exe); } catch { } throw; }

                // Starts the replaced launcher with --updated, then closes this window. Returning
                // true makes CheckAndUpdate stop without SetBusy(false).
                Process.Start(new ProcessStartInfo(exe, "--updated")
                    { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
                Ui(delegate { Close(); });
                return true;
            } catch (OperationCanceledException) { throw; }
            catch (Exception ex) {
                Util.Log("auto-update do launcher falhou (segue com a versao atual): " + ex.Message);
                try { if (File.Exists(newPath)) File.Delete(newPath); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Checks that the renderer's client exe exists, starts it with the game directory as the
        /// working directory, and closes the launcher only if the start succeeded.
        /// </summary>
        void Play() {
            string path = ClientExePath;
            if (!File.Exists(path)) {
                MessageBox.Show(this, "Nao encontrei o executavel do client:\n" + path + "\n\nUse \"Verificar arquivos\".",
                    cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try {
                Process.Start(new ProcessStartInfo(path)
                    { WorkingDirectory = dir, UseShellExecute = false });
                Close();
            } catch (Exception ex) {
                MessageBox.Show(this, "Falha ao abrir o client:\n" + ex.Message, cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
