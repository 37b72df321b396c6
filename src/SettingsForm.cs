/*
 * Shows a right-to-left settings dialog that edits an AppSettings object in place and writes it
 * only when the user presses save. Fields are stacked top-down with a running y coordinate, then
 * moved into a scrolling panel above a fixed button bar. Saving checks the two password boxes,
 * copies each field back, calls Save and closes with DialogResult.OK. Cancel closes with
 * DialogResult.Cancel without touching the settings.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObvaLix
{
    /// <summary>الإعدادات.</summary>
    public class SettingsForm : Form
    {
        public SettingsForm(AppSettings s)
        {
            Theme.BeginLayout(this);
            Text = "الإعدادات";
            Icon = MainForm.MakeIcon();
            Font = Theme.F(10f); RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            ClientSize = new Size(480, 600);

            // Running vertical position shared by the local helpers below and the inline controls,
            // each of which advances it by its own step.
            int y = 18;
            // Places a label at the current y and moves y down 26; bold gives a larger dark
            // heading, otherwise a smaller muted note.
            RtlLabel Lbl(string t, bool bold = false)
            {
                var l = new RtlLabel { Text = t, Location = new Point(20, y), Size = new Size(440, 24),
                    Font = Theme.F(bold ? 11f : 9.5f, bold ? FontStyle.Bold : FontStyle.Regular),
                    ForeColor = bold ? Theme.Text : Theme.Muted };
                Controls.Add(l); y += 26; return l;
            }
            // Places a text box at the current y and moves y down 38; pw masks the input.
            TextBox Txt(string v, bool pw = false)
            {
                var t = new TextBox { Text = v, Location = new Point(20, y), Width = 440, RightToLeft = RightToLeft.Yes,
                    UseSystemPasswordChar = pw };
                Controls.Add(t); y += 38; return t;
            }

            Lbl("اسم الجهاز (يظهر للفني)", true);
            var name = Txt(s.DisplayName);
            // A label with empty text, used only to add 26 pixels of vertical space.
            Lbl("", true);
            Lbl("كلمة مرور الاتصال غير المراقب (اتركها فارغة للإغلاق)");
            var pw1 = Txt(s.UnattendedPassword, true);
            // Both boxes start with the stored password, so saving without touching them passes
            // the match check.
            var pw2 = Txt(s.UnattendedPassword, true); pw2.PlaceholderText = "تأكيد كلمة المرور";
            Lbl("جودة الصورة", true);

            // The stored quality is clamped to the bar's 20–95 range, because a TrackBar Value
            // outside Minimum–Maximum throws.
            var quality = new TrackBar { Minimum = 20, Maximum = 95, TickFrequency = 15, Value = Compat.Clamp(s.Quality, 20, 95), Location = new Point(20, y - 4), Width = 440, RightToLeft = RightToLeft.Yes };
            Controls.Add(quality);
            y += 46;

            var control = new CheckBox { Text = "السماح بالتحكم افتراضياً عند قبول طلب", Checked = s.AllowControlByDefault, Location = new Point(20, y), Size = new Size(440, 26), RightToLeft = RightToLeft.Yes };
            Controls.Add(control); y += 28;
            var files = new CheckBox { Text = "السماح بالملفات افتراضياً عند قبول طلب", Checked = s.AllowFilesByDefault, Location = new Point(20, y), Size = new Size(440, 26), RightToLeft = RightToLeft.Yes };
            Controls.Add(files); y += 28;
            var clipDefault = new CheckBox { Text = "السماح بالنسخ واللصق افتراضياً عند قبول طلب", Checked = s.AllowClipboardByDefault, Location = new Point(20, y), Size = new Size(440, 26), RightToLeft = RightToLeft.Yes };
            Controls.Add(clipDefault); y += 36;

            Lbl("", true);
            // StartWithWindows is a static AppSettings property, not a field of s.
            var autoStart = new CheckBox { Text = "تشغيل البرنامج تلقائياً مع ويندوز (في الخلفية)", Checked = AppSettings.StartWithWindows, Location = new Point(20, y), Size = new Size(440, 26), RightToLeft = RightToLeft.Yes };
            Controls.Add(autoStart); y += 28;
            var tray = new CheckBox { Text = "عند إغلاق النافذة يبقى البرنامج يعمل بجانب الساعة", Checked = s.KeepRunningInTray, Location = new Point(20, y), Size = new Size(440, 26), RightToLeft = RightToLeft.Yes };
            Controls.Add(tray); y += 28;

            var askNote = new CheckBox { Text = "طلب ملاحظة الجلسة بعد كل جلسة دعم", Checked = s.AskSessionNote, Location = new Point(20, y), Size = new Size(440, 26), RightToLeft = RightToLeft.Yes };
            Controls.Add(askNote); y += 32;

            Lbl("رمز موظف الدعم للاتصال عبر خادم سنبلة");
            // Left-to-right so the token's characters show in typed order.
            var agentToken = Txt(s.AgentToken, true); agentToken.RightToLeft = RightToLeft.No; agentToken.PlaceholderText = "اتركه فارغاً على أجهزة العملاء";

            var lan = new CheckBox { Text = "السماح بالاتصال المباشر على الشبكة المحلية (يفتح المنفذ " + s.Port + ")", Checked = s.AllowLan, Location = new Point(20, y), Size = new Size(440, 26), RightToLeft = RightToLeft.Yes };
            Controls.Add(lan); y += 36;

            // المحتوى في لوحة قابلة للتمرير مع شريط الأزرار ثابت
            var content = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            // ToList copies the collection first, because adding each control to content removes
            // it from the form's Controls while the loop runs.
            foreach (Control c in Controls.Cast<Control>().ToList()) content.Controls.Add(c);
            // A 1-pixel spacer placed 8 below the last control makes the scrollable area reach
            // slightly past it.
            content.Controls.Add(new Panel { Location = new Point(0, y), Size = new Size(1, 8) });

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 64 };
            bottom.Paint += (a, e) => { using var pen = new Pen(Theme.Line); e.Graphics.DrawLine(pen, 0, 0, bottom.Width, 0); };
            var ok = new FlatButton { Text = "حفظ", Location = new Point(280, 12), Size = new Size(180, 40) };
            var cancel = new FlatButton { Text = "إلغاء", Location = new Point(20, 12), Size = new Size(180, 40),
                BaseColor = Color.FromArgb(232, 235, 233), HoverColor = Color.FromArgb(215, 220, 217), TextColor = Theme.Text };
            bottom.Controls.Add(ok); bottom.Controls.Add(cancel);

            Controls.Add(content);
            Controls.Add(bottom);
            // With the controls above, y ends at 588, so 588 + 72 = 660 is capped at 600 and the
            // content panel scrolls.
            ClientSize = new Size(480, Math.Min(y + 72, 600));

            cancel.Click += (a, e) => { DialogResult = DialogResult.Cancel; Close(); };
            ok.Click += (a, e) =>
            {
                // Rejects mismatched boxes, and a non-empty password shorter than 6 characters. An
                // empty password is accepted and stored as is.
                if (pw1.Text != pw2.Text) { MessageBox.Show(this, "كلمتا المرور غير متطابقتين.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading); return; }
                if (pw1.Text.Length > 0 && pw1.Text.Length < 6) { MessageBox.Show(this, "اجعل كلمة المرور 6 أحرف على الأقل.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading); return; }
                // A blank device name falls back to the machine name; other names are trimmed.
                s.DisplayName = string.IsNullOrWhiteSpace(name.Text) ? Environment.MachineName : name.Text.Trim();
                s.UnattendedPassword = pw1.Text;
                s.Quality = quality.Value;
                s.AllowControlByDefault = control.Checked;
                s.AllowFilesByDefault = files.Checked;
                s.AllowClipboardByDefault = clipDefault.Checked;
                // StartWithWindows is assigned only when the checkbox differs from its current
                // value, so an unchanged setting is not rewritten.
                if (autoStart.Checked != AppSettings.StartWithWindows) AppSettings.StartWithWindows = autoStart.Checked;
                s.KeepRunningInTray = tray.Checked;
                s.AskSessionNote = askNote.Checked;
                s.AgentToken = agentToken.Text.Trim();
                s.AllowLan = lan.Checked;
                // One Save after every field is copied, so a failed validation above leaves both
                // memory and storage unchanged.
                s.Save();
                DialogResult = DialogResult.OK;
                Close();
            };
            Theme.EndLayout(this);
            Theme.EscCloses(this);
        }
    }
}
