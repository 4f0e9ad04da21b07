/*
 * Entry point for the widget. It ensures only one instance runs, loads Settings, registers the exe
 * under the current user's Run key, shows the Widget and checks for updates on a timer. An update
 * downloads a replacement exe next to the running one and swaps it in by renaming. It then starts
 * the new copy with --updated and exits. The new process waits for the old one's mutex, and the
 * leftover .old file is deleted at the next startup.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

namespace SelroDex
{
    internal static class Program
    {
        private const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string VERSION = "7";

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// True when the Run key holds a SelroDex value; any registry error reads as off.
        /// </summary>
        public static bool AutoRun()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN))
                {
                    return k != null && k.GetValue("SelroDex") != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the quoted current exe path plus --autostart, or removes the value. Removing an
        /// absent value is not an error, and any failure is ignored.
        /// </summary>
        public static void AutoRun(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RUN))
                {
                    if (on)
                        k.SetValue("SelroDex",
                            "\"" + Application.ExecutablePath + "\" --autostart");
                    else
                        k.DeleteValue("SelroDex", false);
                }
            }
            catch { }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            // Removes the previous exe left by a completed update; the delete can fail while that
            // older process still runs, and it is simply tried again on a later launch.
            try { File.Delete(Application.ExecutablePath + ".old"); } catch { }
            bool created;
            Mutex mx = new Mutex(true, "SelroDex_single_instance", out created);
            // A process started by an update waits up to 15 seconds for the exiting instance to
            // release the mutex; an abandoned mutex, whose owner exited without releasing it,
            // still counts as acquired.
            if (!created && Array.IndexOf(args, "--updated") >= 0)
            {
                try { created = mx.WaitOne(15000); } catch (AbandonedMutexException) { created = true; }
            }
            if (!created)
            {
                MessageBox.Show("트렌드 실검 위젯이 이미 켜져 있어요.\n화면 오른쪽 아래를 확인해 주세요.", "트렌드 실검");
                return;
            }
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Settings.Load();
            // On first launch autostart is switched on; on later launches an existing entry is
            // rewritten so it points to the exe's current location.
            if (!Settings.GetB("first", false))
            {
                Settings.Set("first", true);
                AutoRun(true);
            }
            else if (AutoRun())
            {
                /* 켜져 있으면 실행 경로를 현재 exe로 갱신 */
                AutoRun(true);
            }
            Widget w = new Widget();
            w.Show();
            /* 새 버전 자동 설치: 시작 직후 한 번, 이후 6시간마다 */
            System.Windows.Forms.Timer upd = new System.Windows.Forms.Timer();
            // The first tick comes one minute after start, and that tick then stretches the
            // interval to six hours.
            upd.Interval = 60000;
            upd.Tick += delegate
            {
                upd.Interval = 6 * 60 * 60 * 1000;
                // The check runs on a pool thread so downloads never block the UI thread.
                ThreadPool.QueueUserWorkItem(delegate { CheckUpdate(w); });
            };
            upd.Start();
            Application.Run(w);
            // Keeps the mutex referenced until the message loop ends, so it is not collected and
            // released while the widget runs.
            GC.KeepAlive(mx);
        }

        /// <summary>
        /// Any failure leaves the current exe in place and is swallowed.
        /// </summary>
        private static void CheckUpdate(Form w)
        {
            try
            {
                string site = Settings.Get("update", "https://widget.trendwatch.example");
                string v;
                using (WebClient c = new WebClient())
                {
                    c.Encoding = Encoding.UTF8;
                    // The ticks query value makes each request unique, so caches cannot return a
                    // stale version.
                    v = c.DownloadString(site + "/version.txt?t="
                        + DateTime.Now.Ticks).Trim();
                }
                int remote, mine;
                // Versions are whole numbers compared numerically: a remote "8" against VERSION
                // "7" triggers an update, while non-numeric text ends the check.
                if (!Int32.TryParse(v, out remote) || !Int32.TryParse(VERSION, out mine)) return;
                if (remote <= mine) return;
                string exe = Application.ExecutablePath;
                string nw = exe + ".new";
                using (WebClient c = new WebClient())
                {
                    c.DownloadFile(site + "/SelroDex.exe?v=" + remote, nw);
                }
                // A download under 20,000 bytes is deleted and no swap happens.
                if (new FileInfo(nw).Length < 20000)
                {
                    File.Delete(nw);
                    return;
                }
                try { File.Delete(exe + ".old"); } catch { }
                // The running exe can be renamed but not overwritten, so it moves to .old first;
                // if moving the new file in fails, the old one is restored before rethrowing.
                File.Move(exe, exe + ".old");
                try { File.Move(nw, exe); }
                catch { File.Move(exe + ".old", exe); throw; }
                // The restart is marshalled to the UI thread, where the new copy starts with
                // --updated and the message loop ends, releasing the mutex.
                w.BeginInvoke(new Action(delegate
                {
                    System.Diagnostics.Process.Start(exe, "--updated");
                    Application.Exit();
                }));
            }
            catch { }
        }
    }
}
