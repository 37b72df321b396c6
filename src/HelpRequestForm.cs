/*
 * Builds a fixed, topmost right-to-left dialog from which a customer sends a support request
 * through a RelayClient. The constructor lays out a painted header, a card showing the stored
 * Synonex details that go with the request, phone and message boxes, a status line and a button
 * bar, then wires the handlers. Sending builds a HelpPayload, awaits SendHelpAsync and stores the
 * returned request id in the settings. Cancelling and the relay's HelpTaken event both check that
 * stored id, and every status message goes through Say.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObvaLix
{
    class HelpRequestForm : Form
    {
        readonly AppSettings s;
        /// <summary>
        /// May be null: sending then reports an error, cancelling skips the relay call, and no
        /// HelpTaken subscription is made.
        /// </summary>
        readonly RelayClient relay;
        readonly RtlLabel status;
        readonly FlatButton send, cancelReq;

        /// <summary>
        /// customer is used only as the user name when the settings hold none; message pre-fills
        /// the problem box.
        /// </summary>
        public HelpRequestForm(AppSettings settings, RelayClient relayClient, string customer, string message = "")
        {
            RtlLabel Caption(string text) => new RtlLabel { Text = text, Dock = DockStyle.Top, Height = 30,
                Font = Theme.F(10f, FontStyle.Bold), TextAlign = ContentAlignment.BottomRight };
            Panel Gap(int h) => new Panel { Dock = DockStyle.Top, Height = h };

            s = settings; relay = relayClient;
            // Paired with Theme.EndLayout at the end of the constructor, so every control is added
            // between the two calls.
            Theme.BeginLayout(this);
            Text = "طلب دعم فني";
            Icon = MainForm.MakeIcon();
            Font = Theme.F(10f); RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ClientSize = new Size(460, 540);

            var head = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Theme.GreenDark };
            head.Paint += (a, e) =>
            {
                // Converts design pixels to this panel's scale through Theme.S, so the painted
                // layout follows the control's scaling.
                int S(float v) => Theme.S(head, v);
                // The logo sits at the right edge and the titles are kept left of it (width minus
                // 86), matching the right-to-left layout.
                Theme.DrawLogo(e.Graphics, new RectangleF(head.Width - S(56), S(16), S(36), S(50)));
                var right = TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.SingleLine;
                using (var ft = Theme.F(13f, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, "طلب دعم فني",
                        ft, new Rectangle(S(16), S(12), head.Width - S(86), S(30)),
                        Color.White, right);
                using (var fs = Theme.F(9.5f))
                    TextRenderer.DrawText(e.Graphics,
                        "يصل طلبك فوراً، ويتصل بك أول من يستلمه من الفريق", fs,
                        new Rectangle(S(16), S(46), head.Width - S(86), S(30)),
                        Color.FromArgb(200, 230, 212), right | TextFormatFlags.EndEllipsis);
            };

            // ── معلوماتك تُرسل آلياً مع الطلب ───────────────────
            var info = s.Synonex;
            // Each tuple is an icon-font glyph, a caption and a value; optional fields are listed
            // only when non-blank.
            var rows = new System.Collections.Generic.List<(string icon, string k, string v)>();
            if (!string.IsNullOrWhiteSpace(info.Company)) rows.Add(("\uE821", "الشركة", info.Company));
            if (!string.IsNullOrWhiteSpace(info.Licence)) rows.Add(("\uE8D7", "رقم الرخصة", info.Licence));
            if (!string.IsNullOrWhiteSpace(info.LicenceCustomer)) rows.Add(("\uE77B", "صاحب الرخصة", info.LicenceCustomer));
            if (!string.IsNullOrWhiteSpace(info.Version)) rows.Add(("\uE946", "نسخة سنبلة", info.Version));
            if (!string.IsNullOrWhiteSpace(info.User)) rows.Add(("\uE716", "المستخدم", info.User));
            // The device id is always added, so the card has at least one row.
            rows.Add(("\uE7F4", "رقم جهازك", AppSettings.FormatId(s.Id)));
            // The height fits a 34-pixel heading plus 26 per row; for example, company, version
            // and device id give 34 + 3 × 26 = 112.
            var card = new Panel { Dock = DockStyle.Top, Height = 34 + rows.Count * 26, BackColor = Theme.GreenLight };
            card.Paint += (a, e) =>
            {
                int S(float v) => Theme.S(card, v);
                var g = e.Graphics;
                using (var fh = Theme.F(9f, FontStyle.Bold))
                using (var fk = Theme.F(9.5f))
                using (var fv = Theme.F(9.5f, FontStyle.Bold))
                using (var fi = new Font("Segoe MDL2 Assets", 10.5f))
                {
                    var ftx = TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                    TextRenderer.DrawText(g, "يُرسل مع الطلب", fh,
                        new Rectangle(S(14), S(6), card.Width - S(28), S(24)),
                        Theme.Green, ftx | TextFormatFlags.RightToLeft);
                    // Rows start at 32, just under the heading drawn from 6 to 30, and each row
                    // moves down 26.
                    int yy = S(32);
                    foreach (var row in rows)
                    {
                        var rc = new Rectangle(S(14), yy, card.Width - S(28), S(26));
                        // Each row has three columns from the right: a 22-wide icon, a 102-wide
                        // caption ending 28 from the edge, and the value filling the rest from the
                        // left.
                        TextRenderer.DrawText(g, row.icon, fi,
                            new Rectangle(rc.Right - S(22), yy, S(22), rc.Height),
                            Theme.Green, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                        TextRenderer.DrawText(g, row.k, fk,
                            new Rectangle(rc.Right - S(130), yy, S(102), rc.Height),
                            Theme.Muted, ftx | TextFormatFlags.RightToLeft);
                        // A value is drawn right-to-left only if it has a character in the Arabic
                        // block U+0600–U+06FF; Latin values such as licence numbers stay
                        // left-to-right.
                        bool arVal = row.v.Any(ch => ch >= 0x0600 && ch <= 0x06FF);
                        TextRenderer.DrawText(g, row.v, fv,
                            new Rectangle(rc.Left, yy, rc.Width - S(136), rc.Height),
                            Theme.Text, ftx | TextFormatFlags.EndEllipsis | (arVal ? TextFormatFlags.RightToLeft : 0));
                        yy += S(26);
                    }
                }
            };

            // The phone box is left-to-right so digits keep their order, yet right-aligned to line
            // up with the Arabic captions.
            var phone = new TextBox { Text = info.Phone ?? "", Dock = DockStyle.Top, RightToLeft = RightToLeft.No,
                TextAlign = HorizontalAlignment.Right, MaxLength = 40, BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.F(11f) };
            var phoneLbl = Caption("رقم هاتف للتواصل");

            var msg = new TextBox
            {
                Text = message ?? "", Dock = DockStyle.Fill, Multiline = true, RightToLeft = RightToLeft.Yes,
                MaxLength = 1000, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.F(10.5f)
            };
            var msgLbl = Caption("اشرح المشكلة باختصار");

            // The padding keeps every docked child 20 pixels from the sides.
            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 6) };
            status = new RtlLabel { Dock = DockStyle.Bottom, Height = 54, Font = Theme.F(9.5f), TextAlign = ContentAlignment.MiddleRight };
            cancelReq = new FlatButton { Text = "إلغاء الطلب", Glyph = "\uE711", Dock = DockStyle.Bottom, Height = 30, Outline = true, Font = Theme.F(9f), Visible = false };
            // WinForms docks the last-added control first, so card ends up topmost, then the gaps,
            // captions and phone box. At the bottom, status sits lowest with cancelReq above it,
            // and msg fills what is left.
            content.Controls.Add(msg); content.Controls.Add(cancelReq); content.Controls.Add(status); content.Controls.Add(msgLbl);
            content.Controls.Add(Gap(8)); content.Controls.Add(phone); content.Controls.Add(phoneLbl);
            content.Controls.Add(Gap(6)); content.Controls.Add(card);

            // ── شريط الأزرار ────────────────────────────────────
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 68 };
            bottom.Paint += (a, e) => { using var pen = new Pen(Theme.Line); e.Graphics.DrawLine(pen, 0, 0, bottom.Width, 0); };
            send = new FlatButton { Text = "إرسال الطلب", Glyph = "\uE724", Size = new Size(200, 44),
                BaseColor = Theme.Gold, HoverColor = Theme.GoldDark, TextColor = Theme.GreenDark };
            var close = new FlatButton { Text = "إغلاق", Glyph = "\uE711", Size = new Size(200, 44),
                BaseColor = Color.FromArgb(232, 235, 233), HoverColor = Color.FromArgb(215, 220, 217), TextColor = Theme.Text };
            bottom.Controls.Add(send); bottom.Controls.Add(close);
            bottom.Resize += (a, e) =>
            {
                // Two equal buttons with 20-pixel margins and a 12-pixel gap; at width 480, w is
                // (480 − 52) / 2 = 214, so send starts at 246 and close at 20.
                int w = (bottom.Width - S(52)) / 2, top = (bottom.Height - send.Height) / 2;
                send.SetBounds(bottom.Width - S(20) - w, top, w, send.Height);
                close.SetBounds(S(20), top, w, close.Height);
                // A local function may be called before its declaration line, so the calls above
                // are legal.
                int S(float v) => Theme.S(bottom, v);
            };

            ClientSize = new Size(480, 560 + 60);

            close.Click += (a, e) => Close();
            cancelReq.Click += (a, e) =>
            {
                // Does nothing unless a request id is stored, so a second click after cancelling
                // has no effect.
                if (string.IsNullOrEmpty(s.OpenRequestId)) return;
                relay?.CancelHelp(s.OpenRequestId);
                // Clearing the stored id also makes OnTaken ignore a later HelpTaken for the
                // cancelled request.
                s.OpenRequestId = ""; s.OpenRequestTakenBy = ""; s.Save();
                Say("أُلغي الطلب.", Theme.Muted);
                cancelReq.Visible = false;
                send.Text = "إرسال الطلب";
            };
            send.Click += async (a, e) =>
            {
                // Disabled while the await is pending so one click sends one request; it is turned
                // back on after both success and failure.
                send.Enabled = false;
                Say("جارٍ إرسال الطلب…", Theme.Muted);
                // The trimmed phone is written into the settings object, so it persists at the
                // next s.Save().
                info.Phone = phone.Text.Trim();
                // An empty problem box sends a fixed default message. If the settings have no
                // user, the customer argument is used, or an empty string when that is null.
                var p = new HelpPayload
                {
                    Company = info.Company, Licence = info.Licence,
                    LicenceCustomer = info.LicenceCustomer, Version = info.Version,
                    User = string.IsNullOrWhiteSpace(info.User) ? (customer ?? "") : info.User,
                    Phone = info.Phone,
                    Message = msg.Text.Trim().Length == 0 ? "يحتاج مساعدة" : msg.Text.Trim()
                };
                try
                {
                    // Thrown inside the try so it takes the same path as a relay failure and shows
                    // its text in the status line.
                    if (relay == null || !s.UseRelay) throw new InvalidOperationException("الاتصال بخادم سنبلة متوقف في الإعدادات.");
                    var (req, online) = await relay.SendHelpAsync(p);
                    // Saved before the IsDisposed check, so the request id is kept even if the
                    // dialog was closed during the await.
                    s.OpenRequestId = req; s.OpenRequestTakenBy = ""; s.OpenRequestTakenAt = default; s.Save();
                    if (IsDisposed) return;
                    // online is the count returned with the request id; any positive value picks
                    // the message that shows how many are connected now.
                    Say(online > 0
                        ? "وصل طلبك إلى فريق الدعم (" + online + " متصل الآن). أبقِ البرنامج مفتوحاً وسيتصل بك أول من يستلمه."
                        : "سُجّل طلبك وسيصل إلى فريق الدعم فور اتصالهم. أبقِ البرنامج مفتوحاً.", Theme.Green);
                    send.Text = "إرسال مرة أخرى";
                    cancelReq.Visible = true;
                }
                catch (Exception ex)
                {
                    if (IsDisposed) return;
                    // On failure the device id is shown as a fallback the customer can read out by
                    // phone.
                    Say("تعذّر إرسال الطلب: " + ex.Message + "\nيمكنك أيضاً إعطاء رقمك " + AppSettings.FormatId(s.Id) +
                        " لفريق الدعم بالهاتف.", Theme.Red);
                }
                // Not reached when the form was disposed during the await, because both branches
                // return first.
                send.Enabled = true;
            };
            if (relay != null) relay.HelpTaken += OnTaken;
            // Unsubscribing on close stops the relay from holding this form and calling OnTaken
            // after it is gone.
            FormClosed += (a, e) => { if (relay != null) relay.HelpTaken -= OnTaken; };

            // Added in this order so head docks topmost, bottom docks below, and content fills the
            // middle.
            Controls.Add(content);
            Controls.Add(bottom);
            Controls.Add(head);
            Theme.EndLayout(this);
            Theme.EscCloses(this);
            Shown += (a, ev) => msg.Focus();
        }

        /// <summary>
        /// Sets the colour before the text, so the new text is shown in its colour.
        /// </summary>
        void Say(string text, Color color)
        {
            status.ForeColor = color;
            status.Text = text;
        }

        /// <summary>فني استلم الطلب — نُعلم الزبون.</summary>
        void OnTaken(string req, string agent)
        {
            // Ignores notices for other request ids, and returns when the form is gone or has no
            // handle, since BeginInvoke needs a live window handle.
            if (req != s.OpenRequestId || IsDisposed || !IsHandleCreated) return;
            try
            {
                // BeginInvoke queues the update on the form's UI thread, whichever thread raised
                // the event. The empty catch swallows the failure if the form closes between the
                // check and the call.
                BeginInvoke(new Action(() =>
                {
                    Say("فريق سنبلة التقني استلم طلبك، وسيتصل بجهازك الآن. ستظهر لك نافذة صغيرة فيها زر «إنهاء».",
                        Theme.Green);
                    cancelReq.Visible = false;   // لا معنى للإلغاء بعد الاستلام
                }));
            }
            catch { }
        }
    }
}
