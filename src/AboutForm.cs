/*
 * Shows one modeless About dialog with a painted header, two text labels, buttons that open two
 * web addresses in the default browser, a link label and a close button. Open keeps at most one
 * instance alive through a static field, which the form's own FormClosed handler clears. Every
 * control is built and added in the constructor, between Theme.BeginLayout and Theme.EndLayout.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObvaLix
{
    /// <summary>نافذة «عن المنتج»: من نحن، الدليل، والموقع.</summary>
    public class AboutForm : Form
    {
        /// <summary>
        /// Site is opened by both the site button and the link label; Guide is opened only by the
        /// guide button.
        /// </summary>
        public const string Site = "https://products.example/?utm_source=obvalix&utm_medium=app";
        public const string Guide = "https://products.example/guide/?utm_source=obvalix&utm_medium=app";
        private static AboutForm current;

        /// <summary>
        /// A second call while the dialog is open only activates it. Once FormClosed resets current
        /// to null, the next call builds a fresh form, shown modeless over owner.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            if (current != null && !current.IsDisposed) { current.Activate(); return; }
            current = new AboutForm();
            current.FormClosed += (_, _) => current = null;
            current.Show(owner);
        }

        public static void OpenLink(string url)
        {
            // UseShellExecute must be true for a URL to reach the default browser on .NET Core,
            // where it defaults to false. Any launch failure is swallowed, so a click never throws
            // out of the dialog.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        public AboutForm()
        {
            // Must stay paired with Theme.EndLayout at the end of the constructor, with all
            // properties set and controls added between the two calls.
            Theme.BeginLayout(this);
            Text = "عن دعم سنبلة";
            Icon = MainForm.MakeIcon();
            Font = Theme.F(10);
            RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            // Controls below use fixed coordinates inside this 460-wide area. Both action buttons
            // are 200 wide at x 24 and 236, which leaves 24 on each side and 12 between them.
            ClientSize = new Size(460, 432);
            StartPosition = FormStartPosition.CenterParent;

            var head = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = Theme.GreenDark };
            head.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Header positions go through Theme.S against the panel, so every offset below is
                // a design value converted at paint time.
                int S(float v) => Theme.S(head, v);
                // Worked layout: the logo spans from Width−S(76) to Width−S(20). Each text
                // rectangle starts at S(20) and is Width−S(110) wide, so it ends near Width−S(90)
                // and stays about 14 design units clear of the logo.
                Theme.DrawLogo(g, new RectangleF(head.Width - S(76), S(22), S(56), S(56)), null);
                using var bigFont = Theme.F(16, FontStyle.Bold);
                using var smallFont = Theme.F(9.5f);
                var fmt = TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.SingleLine;
                TextRenderer.DrawText(g, "دعم سنبلة", bigFont, new Rectangle(S(20), S(20), head.Width - S(110), S(34)), Color.White, fmt);
                TextRenderer.DrawText(g, "الدعم والتحكم عن بُعد  •  الإصدار " + Updater.CurrentText,
                    smallFont, new Rectangle(S(20), S(58), head.Width - S(110), S(24)), Color.FromArgb(190, 225, 205), fmt);
            };

            var about = new RtlLabel
            {
                Text = "من صنّاع سنبلة",
                Location = new Point(24, 120),
                Size = new Size(412, 26),
                Font = Theme.F(11.5f, FontStyle.Bold),
                ForeColor = Theme.GreenDark,
            };

            var desc = new RtlLabel
            {
                Location = new Point(24, 150),
                Size = new Size(412, 116),
                Font = Theme.F(10),
                ForeColor = Theme.Text,
                Text = "سنبلة نظام محاسبي عربي متكامل للمحلات والشركات: نقاط البيع والفواتير، المخزون، الحسابات والقيود، الموظفون والرواتب، الشيكات، والفاتورة الإلكترونية.\n" +
                       "و«دعم سنبلة» يوصل فريقنا إلى جهازك عن بُعد، مشفّراً من الطرف إلى الطرف، ليحل مشكلتك وأنت في مكانك.",
            };

            var site = new FlatButton { Text = "🌐  موقع سنبلة", Location = new Point(236, 290), Size = new Size(200, 44), Font = Theme.F(10, FontStyle.Bold) };
            var guide = new FlatButton { Text = "📖  دليل سنبلة", Location = new Point(24, 290), Size = new Size(200, 44), Outline = true, Font = Theme.F(10, FontStyle.Bold) };
            site.Tip = "يفتح products.example في المتصفح";
            guide.Tip = "دروس سنبلة خطوة بخطوة";
            site.Click += (_, _) => OpenLink(Site);
            guide.Click += (_, _) => OpenLink(Guide);

            var linkLb = new LinkLabel
            {
                Text = "products.example",
                Location = new Point(24, 352),
                Size = new Size(412, 24),
                TextAlign = ContentAlignment.MiddleCenter,
                LinkColor = Theme.Green,
                ActiveLinkColor = Theme.GreenDark,
                Font = Theme.F(10),
            };
            linkLb.LinkClicked += (_, _) => OpenLink(Site);

            var close = new FlatButton
            {
                Text = "إغلاق",
                Location = new Point(160, 384),
                Size = new Size(140, 36),
                BaseColor = Color.FromArgb(232, 235, 233),
                HoverColor = Color.FromArgb(215, 220, 217),
                TextColor = Theme.Text,
            };
            close.Click += (_, _) => Close();

            Controls.AddRange(new Control[] { head, about, desc, site, guide, linkLb, close });
            Theme.EndLayout(this);
            Theme.EscCloses(this);
        }
    }
}
