using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SelroDex {
    public class WidgetTests {
        /// <summary>
        /// Raises the widget's own mouse handlers, as a left button pressed at a point and let go at another.
        /// </summary>
        class Mouse : Widget {
            public void Press(int x, int y, int x2, int y2) {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x2, y2, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
            }
        }

        static string SettingsFile() { return File.ReadAllText(Path.Combine(Settings.Dir, "settings.txt")); }

        static float Dpi() { using (Form f = new Form()) using (Graphics g = f.CreateGraphics()) return g.DpiX / 96f; }

        public WidgetTests() {
            Settings.Set("api", "http://127.0.0.1:9");
            foreach (string k in new[] { "mode", "size", "speed", "theme", "pinned", "pos" }) Settings.Set(k, String.Empty);
        }

        [Fact]
        public void Settings_survive_a_load() {
            File.WriteAllText(Path.Combine(Settings.Dir, "settings.txt"), "token=ab==\nsize=120\npinned=1\n");
            Settings.Load();
            Assert.Equal("ab==", Settings.Get("token", ""));
            Assert.Equal(120, Settings.GetI("size", 100));
            Assert.True(Settings.GetB("pinned", false));
            Settings.Set("speed", 4);
            Assert.Contains("speed=4\n", SettingsFile());
            Parallel.For(0, 500, i => Settings.Set("n" + i, i));
            Assert.All(Enumerable.Range(0, 500), i => Assert.Contains("n" + i + "=" + i + "\n", SettingsFile()));
        }

        [Fact]
        public void Each_setting_changes_the_widget_and_the_file() {
            using (Widget w = new Widget())
            using (SettingsForm f = new SettingsForm(w)) {
                ComboBox[] boxes = f.Controls.OfType<ComboBox>().ToArray();
                TrackBar[] bars = f.Controls.OfType<TrackBar>().ToArray();
                int bar = w.Width;
                boxes[0].SelectedIndex = 1;
                Assert.Equal(w.Height, w.Width);
                Assert.Contains("mode=logo", SettingsFile());
                boxes[0].SelectedIndex = 0;
                Assert.Equal(bar, w.Width);
                bars[0].Value = 15;
                Assert.Equal((int)(340 * 1.5f * Dpi()), w.Width);
                Assert.Contains("size=150", SettingsFile());
                bars[1].Value = 7;
                Assert.Equal(7000, w.roll.Interval);
                Assert.Contains("speed=7", SettingsFile());
                boxes[1].SelectedIndex = 2;
                Assert.Equal(Color.FromArgb(32, 32, 32), w.BackColor);
                Assert.Contains("theme=dark", SettingsFile());
                boxes[1].SelectedIndex = 1;
                Assert.Equal(Color.White, w.BackColor);
                f.Controls.OfType<CheckBox>().First().Checked = true;
                Assert.True(w.list.Visible);
                Assert.Contains("pinned=1", SettingsFile());
            }
        }

        [Fact]
        public void Stored_values_are_clamped_and_unknown_ones_fall_back() {
            Settings.Set("size", 400); Settings.Set("speed", 0); Settings.Set("theme", "pink"); Settings.Set("mode", "tiles");
            using (Widget w = new Widget()) {
                Assert.Equal((int)(340 * 1.5f * Dpi()), w.Width);
                Assert.Equal(1000, w.roll.Interval);
                Assert.Equal(Color.White, w.BackColor);
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                k.SetValue("AppsUseLightTheme", 0);
            try {
                using (Widget w = new Widget()) Assert.Equal(Color.FromArgb(32, 32, 32), w.BackColor);
            } finally {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            }
        }

        [Fact]
        public void Dragging_keeps_the_place_and_reset_brings_it_back() {
            Point home;
            using (Mouse w = new Mouse()) {
                home = w.Location;
                w.Press(10, 10, -290, -190);
                Assert.Equal(new Point(home.X - 300, home.Y - 200), w.Location);
            }
            using (Widget w = new Widget())
            using (SettingsForm f = new SettingsForm(w)) {
                Assert.Equal(new Point(home.X - 300, home.Y - 200), w.Location);
                f.Show();
                f.Controls.OfType<Button>().First().PerformClick();
                Assert.Equal(home, w.Location);
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                Assert.True(w.Right <= wa.Right && w.Bottom <= wa.Bottom && w.Right > wa.Right - 40 && w.Bottom > wa.Bottom - 40);
            }
        }

        [Fact]
        public void Hover_opens_the_list_and_leaving_folds_it_unless_pinned() {
            using (Widget w = new Widget()) {
                w.Show();
                Cursor.Position = new Point(w.Left + 5, w.Top + 5);
                Assert.True(Help.Pump(() => w.list.Visible));
                Cursor.Position = new Point(w.list.Left + 5, w.list.Top + 5);
                w.Hover();
                Assert.True(w.list.Visible);
                Cursor.Position = new Point(0, 0);
                Assert.True(Help.Pump(() => !w.list.Visible));
                w.SetPinned(true);
                Assert.True(w.list.Visible);
            }
        }

        [Fact]
        public void Fetched_keywords_roll_and_a_failure_keeps_them() {
            bool fail = false;
            Settings.Set("speed", 1);
            Settings.Set("api", Help.Serve(c => c.Request.HttpMethod == "POST" ? "{\"data\":{\"authToken\":\"t\"}}" : fail ? "{\"success\":false}"
                : "{\"data\":{\"keywords\":[{\"keywordId\":\"b\",\"keyword\":\"B\",\"rank\":2},{\"keywordId\":\"a\",\"keyword\":\"A\",\"rank\":1}]}}"));
            using (Widget w = new Widget()) {
                Assert.True(Help.Pump(() => w.items.Count == 2));
                Assert.Equal("A", w.items[w.cur].Keyword);
                Assert.True(Help.Pump(() => w.cur == 1));
                fail = true;
                w.Pull();
                Help.Pump(() => false, 1000);
                Assert.Equal("B", w.items[1].Keyword);
            }
        }

        /// <summary>
        /// Mono here hands a link to no browser opener, so the api setting points at a folder whose
        /// pages are scripts named as the links: Api.Open's own Process.Start runs the page it builds.
        /// </summary>
        [Fact]
        public void Clicks_open_the_keyword_and_the_realtime_page() {
            string site = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), log = Path.Combine(site, "log");
            const string utm = "?utm_source=desktop_widget&utm_medium=widget&utm_campaign=windows";
            foreach (string page in new[] { "/service/explore/k%201/discussion" + utm, "/service/realtime" + utm }) {
                Directory.CreateDirectory(Path.GetDirectoryName(site + page));
                File.WriteAllText(site + page, "#!/bin/sh\necho \"${0#" + site + "}\" >> " + log + "\n");
                Process.Start("chmod", "+x '" + site + page + "'").WaitForExit();
            }
            Settings.Set("api", site);
            using (Mouse w = new Mouse()) {
                w.items.Add(new KeywordItem { Id = "k 1", Keyword = "A", Rank = 1, State = "UP" });
                w.Press(w.Width - 5, 5, w.Width - 5, 5);
                Assert.True(Help.Pump(() => File.Exists(log)));
                w.Press(5, 5, 5, 5);
            }
            Assert.True(Help.Pump(() => File.ReadAllLines(log).Length == 2));
            Assert.Equal(new[] { "/service/explore/k%201/discussion" + utm, "/service/realtime" + utm }, File.ReadAllLines(log));
        }

        [Fact]
        public void Menu_opens_one_settings_dialog_and_exits() {
            using (Widget w = new Widget()) {
                w.Show();
                w.ContextMenuStrip.Items[0].PerformClick();
                w.ContextMenuStrip.Items[0].PerformClick();
                Assert.Single(Application.OpenForms.OfType<SettingsForm>());
                w.ContextMenuStrip.Items[1].PerformClick();
                Assert.True(Help.Pump(() => !w.Visible));
            }
        }
}
}
