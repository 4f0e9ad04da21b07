using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SelroDex {
    public class ProgramTests {
        [Fact]
        public void AutoRun_registers_the_exe_and_removes_it() {
            Program.AutoRun(true);
            Assert.True(Program.AutoRun());
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Application.ExecutablePath + "\" --autostart", k.GetValue("SelroDex"));
            Program.AutoRun(false);
            Assert.False(Program.AutoRun());
        }

        /// <summary>
        /// Starts the built exe from a folder and HOME of its own, its update setting pointing at
        /// this test, which offers version 8; the first check comes a minute after start.
        /// </summary>
        [Fact]
        public void Start_registers_autostart_and_an_update_swaps_the_exe_and_restarts() {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), exe = Path.Combine(dir, "SelroDex.exe");
            string data = Path.Combine(dir, ".local", "share", "SelroDex");
            Directory.CreateDirectory(data);
            File.Copy(typeof(Widget).Assembly.Location, exe);
            byte[] next = File.ReadAllBytes(exe).Concat(Encoding.ASCII.GetBytes("next")).ToArray();
            string url = Help.Serve(c => {
                if (c.Request.Url.AbsolutePath == "/SelroDex.exe") c.Response.OutputStream.Write(next, 0, next.Length);
                return c.Request.Url.AbsolutePath == "/version.txt" ? "8" : "";
            });
            File.WriteAllText(Path.Combine(data, "settings.txt"), "api=http://127.0.0.1:9\nupdate=" + url + "\n");
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            si.EnvironmentVariables["HOME"] = dir;
            Process first = Process.Start(si);
            Func<Process[]> updated = () => Directory.GetDirectories("/proc").Where(d => {
                try { string c = File.ReadAllText(d + "/cmdline"); return c.Contains(exe) && c.Contains("--updated"); } catch { return false; }
            }).Select(d => Process.GetProcessById(Int32.Parse(Path.GetFileName(d)))).ToArray();
            try {
                Assert.True(Help.Pump(() => updated().Length == 1 && !File.Exists(exe + ".old"), 120000));
                Assert.True(first.WaitForExit(10000));
                Assert.Equal(next, File.ReadAllBytes(exe));
                Assert.Contains("first=1", File.ReadAllText(Path.Combine(data, "settings.txt")));
                Assert.Contains(exe + "&quot; --autostart",
                    File.ReadAllText(Path.Combine(dir, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml")));
            } finally {
                foreach (Process p in updated().Concat(new[] { first })) try { p.Kill(); } catch { }
            }
        }
    }
}
