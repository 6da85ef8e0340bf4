/*
 * xUnit tests that open the launcher window in a fresh temporary install folder, pointed at a
 * local TestSite, and wait on what the window shows. Each test gets its own instance, with its own
 * folder and site, and Dispose stops the site and removes the folder. The helpers poll the control
 * tree by text while pumping the message loop, so the form's background work can post its results
 * back. Several tests start real processes, including the launcher exe, an xdg-open script and
 * /proc lookups, so they expect a Linux-style environment.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BrilaVel {
    // Cada teste abre o MainForm como o Program faz (Net.Init, new MainForm, janela mostrada)
    // numa pasta de instalacao nova, contra um TestSite.
    public class LauncherTests : IDisposable {
        /// <summary>
        /// A GUID folder keeps launcher.json, the cache, logs and downloads separate for each test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "brilavel-" + Guid.NewGuid().ToString("N"));
        readonly TestSite site = new TestSite();

        public LauncherTests() {
            Directory.CreateDirectory(dir);
            Net.Init();
        }

        public void Dispose() {
            site.Dispose();
            // The delete is best effort, because a process started by a test may still hold files
            // open.
            try { Directory.Delete(dir, true); } catch { }
        }

        void WriteConfig(string extra) {
            File.WriteAllText(Path.Combine(dir, "launcher.json"),
                "{\"manifestUrl\": \"" + site.Url + "manifest.json\", \"clientExeDx\": \"client_dx.exe\", \"clientExeGl\": \"client_gl.exe\"" + extra + "}");
        }

        MainForm Open() {
            // GameDir is static, so it must be set before each form is constructed; the first test
            // shows the config is read during construction.
            Util.GameDir = dir;
            MainForm f = new MainForm();
            f.Show();
            return f;
        }

        /// <summary>
        /// This is a substring match over the whole tree, including the form's own title.
        /// </summary>
        static bool Has(Control c, string text) {
            if (c.Text.Contains(text)) return true;
            foreach (Control k in c.Controls) if (Has(k, text)) return true;
            return false;
        }

        /// <summary>
        /// Only direct children with an exact text match are searched, and null is returned when
        /// none is found.
        /// </summary>
        static T Find<T>(Control c, string text) where T : Control {
            foreach (Control k in c.Controls) if (k is T && k.Text == text) return (T)k;
            return null;
        }

        // espera o texto na janela e o fim da verificacao (botao "Verificar arquivos" liberado)
        static void WaitFor(Form f, string text) {
            Stopwatch sw = Stopwatch.StartNew();
            // Waiting for the enabled button as well avoids asserting while the check is still
            // running, even if the text is already shown; the limit is 60 s.
            while (!Has(f, text) || !Find<Button>(f, "Verificar arquivos").Enabled) {
                Assert.True(sw.ElapsedMilliseconds < 60000, "sem \"" + text + "\" na janela");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static void WaitFile(string path) {
            // This allows up to 600 × 50 ms, about 30 s.
            for (int i = 0; i < 600 && !File.Exists(path); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(File.Exists(path), path);
        }

        string Local(string rel) { return Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)); }

        static byte[] Bytes(int size, int seed) {
            byte[] b = new byte[size];
            // A fixed seed makes each file's content repeatable, and different seeds give
            // different MD5s.
            new Random(seed).NextBytes(b);
            return b;
        }

        [Fact]
        public void Settings_from_launcher_json_and_broken_file_keeps_defaults() {
            WriteConfig(", \"title\": \"Reino\", \"siteUrl\": \"http://127.0.0.1/site\"");
            using (MainForm f = Open()) {
                Assert.Equal("Reino - Launcher", f.Text);
                Assert.NotNull(Find<Label>(f, "Reino"));
                Assert.True(Find<Button>(f, "Site").Visible);
                Assert.False(Find<Button>(f, "Discord").Visible);
            }
            // Invalid JSON must leave every default in place, and the failure must be written to
            // launcher.log.
            File.WriteAllText(Path.Combine(dir, "launcher.json"), "{ quebrado");
            using (MainForm f = Open()) {
                Assert.Equal("BrilaVel - Launcher", f.Text);
                Assert.False(Find<Button>(f, "Site").Visible);
            }
            Assert.Contains("launcher.json invalido", File.ReadAllText(Path.Combine(dir, "launcher.log")));
        }

        [Fact]
        public void Fresh_install_downloads_files_and_shows_version_and_news() {
            WriteConfig("");
            // This creates eight files from 1000 to 36000 bytes inside folder names with spaces,
            // so the URLs must be escaped correctly.
            for (int i = 0; i < 8; i++) site.Files["data/pasta " + i + "/arq.bin"] = Bytes(1000 + i * 5000, i);
            using (MainForm f = Open()) {
                WaitFor(f, "Atualizacao concluida");
                Assert.True(Has(f, "Client atualizado"));
                Assert.True(Has(f, "Versao no site: 1.0  (2026-12-01)"));
                Assert.True(Has(f, "Evento de natal"));
                Assert.True(Has(f, "Drop em dobro."));
            }
            // File contents are compared only after the form is disposed, which releases any open
            // handles.
            foreach (string rel in site.Files.Keys) Assert.Equal(site.Files[rel], File.ReadAllBytes(Local(rel)));
            Assert.Contains("\"version\":\"1.0\"", File.ReadAllText(Path.Combine(dir, "client_version.json")));
        }

        [Fact]
        public void Second_open_only_verifies_through_cache_and_refetches_a_changed_file() {
            WriteConfig("");
            site.Files["a.bin"] = Bytes(3000, 1);
            site.Files["b.bin"] = Bytes(4000, 2);
            using (MainForm f = Open()) WaitFor(f, "Atualizacao concluida");
            // On the second open nothing is downloaded, so the next status shown is the missing
            // client exe, and a.bin is still requested only once.
            using (MainForm f = Open()) WaitFor(f, "Executavel do client nao encontrado: client_dx.exe");
            Assert.Equal(1, site.Count("files/a.bin"));
            string cache = File.ReadAllText(Path.Combine(dir, "launcher_cache.json"));
            Assert.Contains("a.bin|3000|", cache);
            Assert.Contains(TestSite.Md5(site.Files["b.bin"]), cache);

            byte[] same = File.ReadAllBytes(Local("b.bin"));
            // Flipping a byte keeps the size the same, and the test expects only b.bin to be
            // fetched again (2 requests) while a.bin stays at 1.
            same[10] ^= 0xFF;
            File.WriteAllBytes(Local("b.bin"), same);
            using (MainForm f = Open()) WaitFor(f, "Atualizacao concluida");
            Assert.Equal(1, site.Count("files/a.bin"));
            Assert.Equal(2, site.Count("files/b.bin"));
            Assert.Equal(site.Files["b.bin"], File.ReadAllBytes(Local("b.bin")));
        }

        [Fact]
        public void Big_file_comes_in_segments_or_over_one_connection_without_Range() {
            WriteConfig("");
            site.Files["big.pak"] = Bytes(25 * 1024 * 1024, 7);
            using (MainForm f = Open()) WaitFor(f, "Atualizacao concluida");
            // The count includes only requests that carried a Range header, because TestSite logs
            // "path range".
            Assert.Equal(6, site.Count("files/big.pak bytes="));
            Assert.Equal(site.Files["big.pak"], File.ReadAllBytes(Local("big.pak")));

            File.Delete(Local("big.pak"));
            site.Range = false;
            using (MainForm f = Open()) WaitFor(f, "Atualizacao concluida");
            // The total of 8 is the 6 earlier ranged requests, plus the probe ignored by the
            // server, plus one full download.
            Assert.Equal(8, site.Count("files/big.pak"));
            Assert.Equal(site.Files["big.pak"], File.ReadAllBytes(Local("big.pak")));
            Assert.Contains("servidor sem Range em big.pak", File.ReadAllText(Path.Combine(dir, "launcher.log")));
        }

        [Fact]
        public void Renderer_is_saved_and_JOGAR_starts_that_client() {
            WriteConfig("");
            // The test client is served as both client exes; it writes client.log in its working
            // folder, which proves where it was started.
            byte[] client = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameClient.exe"));
            site.Files["client_dx.exe"] = client;
            site.Files["client_gl.exe"] = client;
            using (MainForm f = Open()) {
                WaitFor(f, "Atualizacao concluida");
                Find<ComboBox>(f, "DirectX").SelectedIndex = 1;
                // Changing the combo box writes the renderer to launcher.json right away, in
                // indented form.
                Assert.Contains("\n  \"renderer\": \"gl\"", File.ReadAllText(Path.Combine(dir, "launcher.json")));
                Find<Button>(f, "JOGAR").PerformClick();
                Assert.True(f.IsDisposed);
            }
            WaitFile(Path.Combine(dir, "client.log"));
            Assert.Equal("client_gl.exe iniciado em " + dir, File.ReadAllText(Path.Combine(dir, "client.log")).Trim());
        }

        [Fact]
        public void Manifest_unreachable_says_whether_the_installed_version_can_be_played() {
            WriteConfig("");
            // With the site closed, fetching the manifest fails.
            site.Dispose();
            using (MainForm f = Open()) {
                WaitFor(f, "Nao foi possivel baixar o client");
                Assert.False(Find<Button>(f, "JOGAR").Enabled);
            }
            File.WriteAllText(Path.Combine(dir, "client_version.json"), "{\"version\":\"0.9\"}");
            // An empty file is enough for the check that the client exe exists.
            File.WriteAllText(Path.Combine(dir, "client_dx.exe"), "");
            using (MainForm f = Open()) {
                WaitFor(f, "Sem conexao com o servidor de atualizacao");
                Assert.True(Has(f, "Voce pode jogar com a versao instalada."));
                Assert.True(Find<Button>(f, "JOGAR").Enabled);
            }
        }

        [Fact]
        public void Bad_md5_fails_after_four_tries_removes_the_version_and_can_be_retried() {
            WriteConfig("");
            site.Files["a.bin"] = Bytes(2000, 3);
            // Every copy of a.bin arrives corrupted, so all tries fail the MD5 check.
            site.Corrupt = "a.bin";
            string version = Path.Combine(dir, "client_version.json");
            File.WriteAllText(version, "{\"version\":\"0.9\"}");
            using (MainForm f = Open()) {
                WaitFor(f, "Erro na atualizacao");
                Assert.True(Has(f, "MD5 invalido em a.bin"));
                // Four requests match four attempts; after that, both the version file and the
                // partial file are removed.
                Assert.Equal(4, site.Count("files/a.bin"));
                Assert.False(File.Exists(version));
                Assert.False(File.Exists(Local("a.bin")));
                site.Corrupt = null;
                // Clearing Corrupt and clicking the button runs a new check in the same window,
                // which writes the version file again.
                Find<Button>(f, "Verificar arquivos").PerformClick();
                WaitFor(f, "Atualizacao concluida");
            }
            Assert.True(File.Exists(version));
        }

        [Fact]
        public void Site_and_Discord_open_only_http_urls_in_the_browser() {
            string bin = Path.Combine(dir, "bin"), opened = Path.Combine(dir, "opened.txt");
            Directory.CreateDirectory(bin);
            // A fake xdg-open script placed first on PATH records each URL it is asked to open.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + opened + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The second link button gets a file: URL, which must not reach the browser.
            WriteConfig(", \"siteUrl\": \"http://127.0.0.1:9/site\", \"discordUrl\": \"file:///etc/hostname\"");
            using (MainForm f = Open()) {
                Find<Button>(f, "Discord").PerformClick();
                Find<Button>(f, "Site").PerformClick();
                WaitFile(opened);
            }
            // This delay gives a late second open time to append, so the single-line check is
            // meaningful.
            Thread.Sleep(500);
            Assert.Equal("http://127.0.0.1:9/site", File.ReadAllText(opened).Trim());
        }

        [Fact]
        public void Background_and_icon_come_from_data_images() {
            WriteConfig("");
            string images = Path.Combine(dir, "data", "images");
            Directory.CreateDirectory(images);
            using (Bitmap bg = new Bitmap(40, 30)) {
                using (Graphics g = Graphics.FromImage(bg)) g.Clear(Color.Red);
                bg.Save(Path.Combine(images, "background.png"));
            }
            using (Bitmap icon = new Bitmap(20, 20)) icon.Save(Path.Combine(images, "clienticon.png"));
            using (MainForm f = Open())
            using (Bitmap shot = new Bitmap(f.Width, f.Height)) {
                Assert.Equal(20, f.Icon.Width);
                f.DrawToBitmap(shot, new Rectangle(0, 0, f.Width, f.Height));
                // A pixel near the bottom-right corner coming out red shows the 40x30 background
                // is stretched over the whole window.
                Assert.True(shot.GetPixel(f.Width - 8, f.Height - 8).R > 60);
            }
        }

        [Fact]
        public void Start_self_updates_and_the_relaunched_copy_removes_the_old_exe() {
            byte[] build = File.ReadAllBytes(typeof(MainForm).Assembly.Location);
            site.Launcher = build;
            WriteConfig("");
            string exe = Path.Combine(dir, "BrilaVel.exe");
            File.WriteAllBytes(exe, build);
            // One appended byte changes the local exe's MD5 away from the manifest's, which starts
            // the self-update.
            using (FileStream fs = new FileStream(exe, FileMode.Append)) fs.WriteByte(1);
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = dir });
            try {
                // The relaunched copy writing client_version.json shows it finished a full check.
                WaitFile(Path.Combine(dir, "client_version.json"));
                for (int i = 0; i < 100 && File.Exists(exe + ".old"); i++) Thread.Sleep(100);
                Assert.False(File.Exists(exe + ".old"));
                Assert.False(File.Exists(exe + ".new"));
                Assert.Equal(TestSite.Md5(build), TestSite.Md5(File.ReadAllBytes(exe)));
                Assert.Equal(1, site.Count("files/BrilaVel.exe"));
            } finally {
                // fecha o launcher reiniciado
                foreach (string p in Directory.GetDirectories("/proc")) {
                    try {
                        // Any process whose command line contains the exe path is killed, so the
                        // relaunched launcher does not outlive the test.
                        if (File.ReadAllText(p + "/cmdline").Contains(exe)) Process.GetProcessById(Int32.Parse(Path.GetFileName(p))).Kill();
                    } catch { }
                }
            }
        }
    }
}
