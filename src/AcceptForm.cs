/*
 * Builds a topmost, right-to-left dialog that asks the local user whether to accept an incoming
 * connection, and places it in the bottom-right corner of the primary screen. Whether
 * link.VerifiedAgent is set decides three things: the banner heading, the colour and height of the
 * notice panel, and whether Accept starts disabled behind a countdown of UnverifiedWait seconds. A
 * one-second timer counts down from 60 and then closes the form. Accept copies the three
 * permission checkboxes, which start from the settings defaults, into Result before closing, so
 * Result stays null for every other way the form closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObvaLix;

public class AcceptForm : Form
{
    /// <summary>
    /// Set only by the Accept button; Reject and the timeout both leave it null.
    /// </summary>
    public AcceptInfo Result { get; private set; }
    public const int UnverifiedWait = 5;            // seconds before Accept is enabled for an unverified caller
    /// <summary>
    /// The timer lowers this once per second; when it reaches zero the form closes as a rejection.
    /// </summary>
    private int secondsLeft = 60;

    public AcceptForm(HelloInfo hello, Link link, AppSettings s)
    {
        Theme.BeginLayout(this);
        Text = "طلب اتصال وارد";
        Icon = MainForm.MakeIcon();
        Font = Theme.F(10); RightToLeft = RightToLeft.Yes;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; TopMost = true;
        BackColor = Color.White;
        bool verified = !string.IsNullOrEmpty(link.VerifiedAgent);
        // The unverified warning is longer, so the notice panel is twice as tall, and the client
        // height follows: 326+44+8=378 when verified, 326+88+8=422 when not.
        int hdrH = verified ? 44 : 88;
        ClientSize = new Size(440, 326 + hdrH + 8); StartPosition = FormStartPosition.Manual;

        var head = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Theme.GreenDark };
        head.Paint += (_, e) =>
        {
            // Shorthand so every banner coordinate is scaled through Theme.S for this panel.
            int S(float v) => Theme.S(head, v);
            // logo at the right edge of the banner, text to its left
            int lx = head.Width - S(64), ly = S(18), ls = S(46);
            Theme.DrawLogo(e.Graphics, new RectangleF(lx, ly, ls, ls));
            var rtl = TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            using var big = Theme.F(13, FontStyle.Bold);
            using var sm = Theme.F(9.5f);
            // A verified caller gets the fixed heading; otherwise the remote name is quoted, or a
            // generic unknown-device text is used when the name is empty.
            string who = verified ? "فريق رافد التقني" : (string.IsNullOrEmpty(hello.Name) ? "جهاز غير معروف" : "جهاز باسم «" + hello.Name + "»");
            TextRenderer.DrawText(e.Graphics, who, big, new Rectangle(S(16), S(12), head.Width - S(96), S(30)), Color.White, rtl);
            TextRenderer.DrawText(e.Graphics, "يريد الاتصال بجهازك • " + AppSettings.FormatId(hello.Id), sm, new Rectangle(S(16), S(44), head.Width - S(96), S(24)), Color.FromArgb(200, 230, 212), rtl);
        };
        // Puts the notice panel just under the 84-pixel banner.
        int from = 94;
        var top = new Panel { Location = new Point(20, from), Size = new Size(400, hdrH), BackColor = verified ? Theme.GreenLight : Color.FromArgb(255, 243, 214) };
        var info = new RtlLabel { Location = new Point(10, 6), Size = new Size(380, hdrH - 12), BackColor = top.BackColor,
                                  Font = Theme.F(9.5f, verified ? FontStyle.Bold : FontStyle.Regular),
                                  ForeColor = verified ? Theme.GreenDark : Color.FromArgb(120, 72, 0),
                                  Text = verified
                                    ? "✔  موثّق: جهاز من فريق رافد التقني، تحقّق منه خادم رافد."
                                    : "⚠  هذا الاتصال ليس من فريق رافد الموثّق. لا تقبل إلا إن كنت تعرف صاحبه: من تقبله يرى شاشتك ويتحكم بجهازك، ولا تعطِ رقم جهازك لمتصل لا تعرفه." };
        top.Controls.Add(info);
        // Every row below is offset from from + hdrH + 6, so the rows stay under the notice panel
        // whatever its height.
        var addr = new RtlLabel { Text = "من: " + link.RemoteAddress + "   •   رمز الأمان: " + link.SafetyCode,
                                  Location = new Point(20, from + hdrH + 6 + 2), Size = new Size(400, 22), ForeColor = Theme.Muted, Font = Theme.F(9, FontStyle.Regular) };
        var control = new CheckBox { Text = "السماح بالتحكم بالفأرة ولوحة المفاتيح", Checked = s.AllowControlByDefault,
                                     RightToLeft = RightToLeft.Yes, Location = new Point(20, from + hdrH + 6 + 30), Size = new Size(400, 28) };
        var files = new CheckBox { Text = "السماح بإرسال واستقبال الملفات", Checked = s.AllowFilesByDefault,
                                   RightToLeft = RightToLeft.Yes, Location = new Point(20, from + hdrH + 6 + 60), Size = new Size(400, 28) };
        var clip = new CheckBox { Text = "السماح بالنسخ واللصق بين الجهازين", Checked = s.AllowClipboardByDefault,
                                  RightToLeft = RightToLeft.Yes, Location = new Point(20, from + hdrH + 6 + 90), Size = new Size(400, 28) };
        var timer = new RtlLabel { Location = new Point(20, from + hdrH + 6 + 124), Size = new Size(400, 22), ForeColor = Theme.Muted, Font = Theme.F(9, FontStyle.Regular) };
        // Verified callers can accept at once; unverified ones wait UnverifiedWait ticks, and the
        // remaining count is shown in the button text.
        int wait = verified ? 0 : UnverifiedWait;
        var accept = new FlatButton { Text = wait > 0 ? "قبول (" + wait + ")" : "قبول", Location = new Point(230, from + hdrH + 6 + 168), Size = new Size(190, 44), Enabled = wait == 0 };
        var reject = new FlatButton { Text = "رفض", Location = new Point(20, from + hdrH + 6 + 168), Size = new Size(190, 44) };
        reject.BaseColor = Color.FromArgb(232, 235, 233); reject.HoverColor = Color.FromArgb(215, 220, 217); reject.TextColor = Theme.Text;
        // Result is a snapshot of the checkbox states at the moment of the click.
        accept.Click += (_, _) => { Result = new AcceptInfo { AllowControl = control.Checked, AllowFiles = files.Checked, AllowClipboard = clip.Checked }; Close(); };
        reject.Click += (_, _) => { Result = null; Close(); };
        Controls.AddRange(new Control[] { head, top, addr, control, files, clip, timer, accept, reject });
        Theme.EndLayout(this);
        Theme.EscCloses(this, null);
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // Read after EndLayout so Width and Height are final, leaving a 16-pixel margin from the
        // working area's bottom-right.
        Location = new Point(wa.Right - Width - 16, wa.Bottom - Height - 16);

        var t = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Text = "سيُرفض الطلب تلقائياً بعد " + secondsLeft + " ثانية";
        t.Tick += (_, _) =>
        {
            // Pre-decrement, so the first tick shows 59, and the sixtieth tick closes the form
            // without a Result.
            if (--secondsLeft <= 0) { t.Stop(); Close(); return; }     // timeout = reject
            timer.Text = "سيُرفض الطلب تلقائياً بعد " + secondsLeft + " ثانية";
            // With wait=5 the button reads 4, 3, 2, 1 on the first four ticks, then is enabled
            // with a plain label on the fifth; the wait>0 guard skips this block entirely once
            // wait is 0.
            if (wait > 0 && --wait >= 0) { accept.Enabled = wait == 0; accept.Text = wait == 0 ? "قبول" : "قبول (" + wait + ")"; }
        };
        t.Start();
        // Disposing the timer on close stops it ticking against a closed form.
        FormClosed += (_, _) => t.Dispose();
        System.Media.SystemSounds.Asterisk.Play();
    }
}
