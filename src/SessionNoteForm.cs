using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObvaLix
{
    // Small note form shown once a support session has ended.
    //
    //   - Type a note and click save. Nothing else is required.
    //   - "Mark as resolved" is ON for a new note (untick if it was not resolved).
    //   - If a help request arrived, it is shown here as context.
    public class SessionNoteForm : Form
    {
        public SessionNoteForm(SessionRecord r)
        {
            RtlLabel L(string t) => new RtlLabel { Text = t, Dock = DockStyle.Top, Height = 26 };
            Control Gap(int k) => new Panel { Dock = DockStyle.Top, Height = k, BackColor = Color.White };

            Theme.BeginLayout(this);
            Text = "ملاحظة الجلسة";
            Icon = MainForm.MakeIcon();
            Font = Theme.F(10f, FontStyle.Regular);
            RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true; // visible right after the call, even if another window had focus
            BackColor = Color.White;
            ClientSize = new Size(460, 430);

            // ---- header -------------------------------------------------------
            var head = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Theme.GreenDark };
            // Pixel sizes are scaled against the header control so the painted text boxes follow
            // display scaling.
            int Ps(float v) => Theme.S(head, v);
            // When the peer has no name, the formatted ID is shown instead.
            string who = r.PeerName != "" ? r.PeerName : AppSettings.FormatId(r.PeerId);
            head.Paint += (s, e) =>
            {
                // EndEllipsis cuts a long name or date line with "…" instead of wrapping it past
                // the fixed row height.
                var flags = TextFormatFlags.Right | TextFormatFlags.RightToLeft |
                            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
                // The fonts are created and disposed on every paint, so nothing is held between
                // repaints.
                using (var t1 = Theme.F(12f, FontStyle.Bold))
                using (var t2 = Theme.F(9.5f, FontStyle.Regular))
                {
                    TextRenderer.DrawText(e.Graphics, "انتهت الجلسة مع " + who, t1,
                        new Rectangle(Ps(16), Ps(8), head.Width - Ps(32), Ps(28)), Color.White, flags);
                    TextRenderer.DrawText(e.Graphics,
                        $"{r.Start:yyyy/MM/dd HH:mm} • المدة {SessionRecord.FormatDuration(r.Duration)}",
                        t2, new Rectangle(Ps(16), Ps(38), head.Width - Ps(32), Ps(22)),
                        Color.FromArgb(200, 230, 212), flags);
                }
            };

            // ---- body ----------------------------------------------------------
            // Each label is docked Top right before the control it describes, so the
            // dock order gives an obvious label / field / label / field layout.
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 10, 20, 4), BackColor = Color.White };

            var noteLabel = L("ماذا تم؟ (ملاحظة الحل)");
            var note = new TextBox
            {
                Text = r.Note, Dock = DockStyle.Fill, Multiline = true,
                RightToLeft = RightToLeft.Yes, ScrollBars = ScrollBars.Vertical,
            };
            // Added before the top controls, so it takes the remaining middle space.
            body.Controls.Add(note);
            body.Controls.Add(noteLabel);
            // This is added after the label, so it docks above it and separates the customer field
            // from the note label.
            body.Controls.Add(Gap(12));

            var custLabel = L("العميل في رافد");
            var customer = new TextBox
            {
                Text = r.Customer, Dock = DockStyle.Top,
                RightToLeft = RightToLeft.Yes,
            };
            body.Controls.Add(customer);
            body.Controls.Add(custLabel);

            // ---- help request (if any) ----------------------------------------
            if (!string.IsNullOrEmpty(r.HelpMessage))
            {
                var reqLabel = L("طلب العميل: " + r.HelpMessage);
                reqLabel.ForeColor = Theme.Muted;
                reqLabel.Font = Theme.F(9f, FontStyle.Regular);
                // These are added after the customer field, so they dock above it: the request
                // sits at the very top of the body, with the small gap below it.
                body.Controls.Add(Gap(4));
                body.Controls.Add(reqLabel);
            }

            // ---- bottom strip: "resolved" toggle + buttons ---------------------
            // A new empty note starts ticked; an existing note keeps its saved state.
            var resolved = new CheckBox
            {
                Text = "تم حل المشكلة", Checked = r.Resolved || r.Note == "",
                Dock = DockStyle.Top, Height = 32, RightToLeft = RightToLeft.Yes,
            };

            var row = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.White };

            var save = new FlatButton
            {
                Text = "حفظ في السجل", Dock = DockStyle.Right, Width = 200,
            };
            var skip = new FlatButton
            {
                Text = "تخطي", Dock = DockStyle.Left, Width = 200,
                BaseColor = Color.FromArgb(232, 235, 233), HoverColor = Color.FromArgb(215, 220, 217),
                TextColor = Theme.Text,
            };
            row.Controls.Add(save);
            row.Controls.Add(skip);

            var bottom = new Panel
            {
                Dock = DockStyle.Bottom, Height = 96,
                Padding = new Padding(20, 2, 20, 14), BackColor = Color.White,
            };
            // The row docks to the bottom first; the checkbox, added after it, docks to the top of
            // the remaining padded area.
            bottom.Controls.Add(row);
            bottom.Controls.Add(resolved);

            // Only this path sets DialogResult to OK, so a caller can tell a save from skip or
            // Esc. Both text fields are trimmed before they are stored.
            save.Click += (s, e) =>
            {
                r.Customer = customer.Text.Trim();
                r.Note = note.Text.Trim();
                r.Resolved = resolved.Checked;
                // The record is written before the form closes, so a closed form with OK means the
                // log already holds the new values.
                SessionLog.Update(r);
                DialogResult = DialogResult.OK;
                this.Close();
            };
            // Skipping just closes the form without saving.
            skip.Click += (s, e) => this.Close();

            // Controls dock in reverse order of adding, so the header added last takes the top
            // edge, the bottom strip the bottom edge, and the body, added first, fills what is
            // left between them.
            Controls.Add(body);
            Controls.Add(bottom);
            Controls.Add(head);
            Theme.EndLayout(this);
            Theme.EscCloses(this, null);

            // Put the cursor straight in the note box.
            Shown += (s, e) => note.Focus();
        }
    }
}
