/*
 * Builds a settings dialog whose controls are seeded from Settings values and apply each change to
 * the given Widget as soon as it happens, with no separate apply step. Layout is absolute: a
 * running y offset moves down by fixed steps as each group of heading, value label, control and
 * hint is added. The autorun checkbox talks to Program instead of the widget. On load, the dialog
 * is placed near the bottom-right of the primary screen's working area, shifted left by a
 * DPI-scaled margin.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelroDex {
    internal class SettingsForm : Form {
        /// <summary>
        /// Target of every change handler; set once in the constructor.
        /// </summary>
        Widget w;
        /// <summary>
        /// Kept as fields so the slider handlers can rewrite their text as values change.
        /// </summary>
        Label sizeVal, speedVal;

        public SettingsForm(Widget widget) {
            w = widget;
            Text = "\uc2dc\uadf8\ub110 \uc2e4\uac80 \uc704\uc82f \uc124\uc815";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.Manual;
            // Pixel coordinates below are written for 96 DPI and scaled from there.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Font = new Font("Malgun Gothic", 9.5f);
            BackColor = Color.White;
            ShowInTaskbar = true;
            // If the icon cannot be extracted, the default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            ClientSize = new Size(360, 414);

            int y = 18;
            Head("\ud45c\uc2dc \ubc29\uc2dd", y + 4);
            ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, y), Width = 194 };
            mode.Items.AddRange(new object[] { "\uc2e4\uac80 \ub864\ub9c1 \ub9c9\ub300", "\ub85c\uace0\ub9cc (\uc62c\ub9ac\uba74 \ud3bc\uccd0\uc9d0)" });
            // Any stored value other than "logo" selects the first entry.
            mode.SelectedIndex = Settings.Get("mode", "bar") == "logo" ? 1 : 0;
            mode.SelectedIndexChanged += (o, e) => w.SetMode(mode.SelectedIndex == 1 ? "logo" : "bar");
            Controls.Add(mode);
            y += 42;

            Head("\uc704\uc82f \ud06c\uae30", y);
            sizeVal = Val(Settings.GetI("size", 100) + "%", y);
            y += 26;
            // The slider works in tens of percent. A stored 125 becomes 12 (120%), and a stored 50
            // becomes 5, which is clamped to 7 (70%).
            TrackBar size = new TrackBar { Minimum = 7, Maximum = 15, SmallChange = 1, LargeChange = 1, TickFrequency = 1,
                Value = Clamp(Settings.GetI("size", 100) / 10, 7, 15), Location = new Point(14, y), Width = 332, TickStyle = TickStyle.BottomRight };
            // Scales back to a percentage, so the widget only ever receives 70 to 150 in steps of
            // 10.
            size.ValueChanged += (o, e) => { int v = size.Value * 10; sizeVal.Text = v + "%"; w.SetSize(v); };
            Controls.Add(size);
            y += 44;
            Hint("\uc791\uac8c 70%", 18, y); HintR("\ud06c\uac8c 150%", y);
            y += 30;

            Head("\ub864\ub9c1 \uc18d\ub3c4", y);
            speedVal = Val(SpeedText(Settings.GetI("speed", 3)), y);
            y += 26;
            // Clamped so an out-of-range stored speed cannot make the slider throw when Value is
            // set.
            TrackBar speed = new TrackBar { Minimum = 1, Maximum = 10, SmallChange = 1, LargeChange = 1, TickFrequency = 1,
                Value = Clamp(Settings.GetI("speed", 3), 1, 10), Location = new Point(14, y), Width = 332, TickStyle = TickStyle.BottomRight };
            speed.ValueChanged += (o, e) => { speedVal.Text = SpeedText(speed.Value); w.SetSpeed(speed.Value); };
            Controls.Add(speed);
            y += 44;
            Hint("\ube60\ub974\uac8c 1\ucd08", 18, y); HintR("\ub290\ub9ac\uac8c 10\ucd08", y);
            y += 30;

            Head("\ud14c\ub9c8", y + 4);
            ComboBox theme = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, y), Width = 194 };
            theme.Items.AddRange(new object[] { "\uc708\ub3c4\uc6b0 \uc124\uc815 \ub530\ub77c\uac00\uae30", "\ubc1d\uac8c", "\uc5b4\ub461\uac8c" });
            string[] keys = { "auto", "light", "dark" };
            // IndexOf gives -1 for an unknown stored key, and Math.Max turns that into 0, the
            // "auto" entry.
            theme.SelectedIndex = Math.Max(0, Array.IndexOf(keys, Settings.Get("theme", "auto")));
            // The keys array and the item list share order, so the index maps straight to a key.
            theme.SelectedIndexChanged += (o, e) => w.SetTheme(keys[theme.SelectedIndex]);
            Controls.Add(theme);
            y += 40;

            CheckBox pin = new CheckBox { Text = "TOP 10 \ud56d\uc0c1 \ud3bc\uccd0 \ub450\uae30", Checked = Settings.GetB("pinned", false), Location = new Point(18, y), AutoSize = true };
            pin.CheckedChanged += (o, e) => w.SetPinned(pin.Checked);
            Controls.Add(pin);
            y += 28;

            // Starts from Program.AutoRun(); toggling passes the new state to the overload that
            // takes a bool.
            CheckBox auto = new CheckBox { Text = "\uc708\ub3c4\uc6b0 \uc2dc\uc791\ud560 \ub54c \uc790\ub3d9 \uc2e4\ud589", Checked = Program.AutoRun(), Location = new Point(18, y), AutoSize = true };
            auto.CheckedChanged += (o, e) => Program.AutoRun(auto.Checked);
            Controls.Add(auto);
            y += 40;

            Button reset = new Button { Text = "\uc704\uce58 \ucc98\uc74c\uc73c\ub85c", Location = new Point(18, y), Size = new Size(120, 32), FlatStyle = FlatStyle.System };
            reset.Click += (o, e) => w.ResetPos();
            Controls.Add(reset);
            Button close = new Button { Text = "\ub2eb\uae30", Location = new Point(244, y), Size = new Size(100, 32), FlatStyle = FlatStyle.System };
            close.Click += (o, e) => Close();
            Controls.Add(close);
            // Both Enter and Esc close the dialog; since changes are already applied, nothing is
            // rolled back.
            AcceptButton = close; CancelButton = close;
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Horizontal margin scaled from 96 DPI and widened by 1.5: 510 px at 96 DPI, 765 px at
            // 144 DPI.
            int wp = (int)(340f * Dpi() / 96f * 1.5f);
            // Math.Max keeps the dialog at least 20 px inside the left and top edges when the
            // screen is too small.
            Location = new Point(Math.Max(wa.Left + 20, wa.Right - Width - wp - 40), Math.Max(wa.Top + 20, wa.Bottom - Height - 24));
        }
        /// <summary>
        /// Reads the form's horizontal DPI through a temporary Graphics that is disposed right
        /// away.
        /// </summary>
        float Dpi() { using (Graphics g = CreateGraphics()) return g.DpiX; }
        /// <summary>
        /// Clamp(20, 1, 10) gives 10 and Clamp(0, 1, 10) gives 1; expects a to be at most b.
        /// </summary>
        internal static int Clamp(int v, int a, int b) { return v < a ? a : (v > b ? b : v); }
        static string SpeedText(int s) { return s + "\ucd08\ub9c8\ub2e4"; }

        void Head(string t, int y) {
            Controls.Add(new Label { Text = t, Location = new Point(18, y), AutoSize = true, Font = new Font("Malgun Gothic", 10f, FontStyle.Bold) });
        }
        /// <summary>
        /// Right-aligned in a fixed box ending near x 344, and returned so the handlers can update
        /// it.
        /// </summary>
        Label Val(string t, int y) {
            Label l = new Label { Text = t, Location = new Point(240, y), Size = new Size(104, 22), TextAlign = ContentAlignment.TopRight, ForeColor = Color.FromArgb(22, 163, 74), Font = new Font("Malgun Gothic", 10f, FontStyle.Bold) };
            Controls.Add(l);
            return l;
        }
        void Hint(string t, int x, int y) {
            Controls.Add(new Label { Text = t, Location = new Point(x, y), AutoSize = true, ForeColor = Color.Gray, Font = new Font("Malgun Gothic", 8.5f) });
        }
        /// <summary>
        /// Right-aligned in a fixed 150 px box so its text ends under the right end of the slider.
        /// </summary>
        void HintR(string t, int y) {
            Controls.Add(new Label { Text = t, Location = new Point(196, y), Size = new Size(150, 18), TextAlign = ContentAlignment.TopRight, ForeColor = Color.Gray, Font = new Font("Malgun Gothic", 8.5f) });
        }
    }
}
