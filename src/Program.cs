/*
 * Keeps one launcher per install folder with a named mutex, lets a copy started with --updated
 * wait for the old owner, then deletes the leftover .old executable in the background, initializes
 * networking and runs the main form.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace BrilaVel {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            bool relaunched = Array.IndexOf(args, "--updated") >= 0;
            bool created;
            using (var mutex = new Mutex(true, "BrilaVel_" + Util.GameDir.GetHashCode(), out created)) {
                if (!created) {
                    if (!relaunched) return;
                    // An abandoned mutex still passes ownership to this thread, so it counts as
                    // acquired; only a 15-second timeout exits.
                    try { if (!mutex.WaitOne(15000)) return; }
                    catch (AbandonedMutexException) {}
                }
                CleanOld();
                Net.Init();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }

        static void CleanOld() {
            try {
                string old = Assembly.GetExecutingAssembly().Location + ".old";
                if (!System.IO.File.Exists(old)) return;
                var t = new Thread(delegate() {
                    // Makes up to 20 delete attempts one second apart in case the file is still
                    // locked; if all fail, the file is left in place.
                    for (int i = 0; i < 20; i++) {
                        try { System.IO.File.Delete(old); break; }
                        catch { Thread.Sleep(1000); }
                    }
                }) { IsBackground = true };
                t.Start();
            } catch {}
        }
    }
}
