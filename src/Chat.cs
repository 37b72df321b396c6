using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ObvaLix
{
    /// <summary>
    /// One file shared in the chat: who sent it, where it stands, and what it does when the
    /// user picks it.
    /// </summary>
    public class FileCard
    {
        public string Name = "";
        public string Path = "";          // only this machine knows where it lives on disk
        public long Size;
        public bool Mine;
        public string Who = "";
        public FileState State;
        public DateTime Time = DateTime.Now;

        /// <summary>Saves the file's bytes to a chosen location.</summary>
        public Func<string> Save;

        /// <summary>
        /// Extensions are compared ignoring case, so ".PDF" counts as ".pdf".
        /// </summary>
        private static readonly HashSet<string> documents = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".log", ".csv", ".pdf", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".rtf", ".zip", ".mp4", ".mp3"
        };

        /// <summary>
        /// Whether the file may be opened: its name must be a plain file name with a known
        /// document extension, free of control and invalid characters, colons and trailing
        /// dots or spaces.
        /// </summary>
        public bool Openable
        {
            get
            {
                // The local path, when known, is judged in place of the name the sender gave.
                string name = !string.IsNullOrEmpty(Path) ? Path : Name ?? "";
                // a name that looks like a path is judged only by its last part
                string leaf = name.Substring(Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('/')) + 1);
                if (leaf.Any(ch => char.IsControl(ch) || System.IO.Path.GetInvalidFileNameChars().Contains(ch)))
                {
                    return false; // <, >, :, ", |, ?, * and anything below 0x20
                }
                return leaf == leaf.TrimEnd('.', /* Explorer strips these back off, so
                                                   "report.pdf." opens report.pdf this way */ ' ')
                    && leaf.IndexOf(':') < 0 && documents.Contains(System.IO.Path.GetExtension(leaf));
            }
        }

        /// <summary>The file's type as it sits in the bubble's corner: its extension, upper-cased
        /// and cut to four letters, or «ملف» for a file with none.</summary>
        public string Extension
        {
            get
            {
                // "report.docx" gives "DOCX", "data.jsonl" gives "JSON".
                string ext = System.IO.Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();
                return ext.Length == 0 ? "ملف" : (ext.Length > 4 ? ext.Substring(0, 4) : ext);
            }
        }

        /// <summary>
        /// The size in megabytes from one megabyte up, otherwise in whole kilobytes, never
        /// less than one.
        /// </summary>
        public static string FormatSize(long n)
        {
            // Kilobytes round up: 1536 bytes gives 2 ك.ب, 0 bytes gives 1 ك.ب, and 1048576 bytes
            // gives 1.0 م.ب.
            return n >= 1024 * 1024
                ? string.Format("{0:0.0} م.ب", n / (1024.0 * 1024))
                : string.Format("{0} ك.ب", Math.Max(1, (n + 1023) / 1024));
        }
    }

    /// <summary>
    /// The conversation between supporter and customer.
    /// </summary>
    public class ChatPanel : Panel
    {
        private readonly ChatView view;
        private readonly TextBox input;
        private readonly IconButton attach;

        public event Action<string> Send;
        private Action attachHandlers;
        /// <summary>
        /// The attach button stays hidden until something subscribes, so a chat with no file
        /// handling shows none.
        /// </summary>
        public event Action AttachRequested { add { attachHandlers += value; attach.Visible = true; } remove { attachHandlers -= value; } }
        public ChatPanel()
        {
            BackColor = Color.White; RightToLeft = RightToLeft.Yes; DoubleBuffered = true;

            // heading + chat + composer. View filled, other docks inverted else
            // the fill eats the footer.
            var head = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White };
            // Pixel sizes are scaled to the heading's DPI, so the text rectangles follow display
            // scaling.
            int S(float v) { return Theme.S(head, v); }
            head.Paint += (s, e) =>
            {
                var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.SingleLine;
                using (var title = Theme.F(11.5f, FontStyle.Bold))
                using (var sub = Theme.F(8.5f, FontStyle.Regular))
                {
                    TextRenderer.DrawText(e.Graphics, "المحادثة", title, new Rectangle(S(14), S(6), head.Width - S(28), S(26)), Theme.Text, flags);
                    TextRenderer.DrawText(e.Graphics, "مشفّرة بين الجهازين فقط", sub, new Rectangle(S(14), S(30), head.Width - S(28), S(18)), Theme.Muted, flags);
                    using (var pen = new Pen(Theme.Line))
                    {
                        e.Graphics.DrawLine(pen, 0, head.Height - 1, head.Width, head.Height - 1);
                    }
                }
            };

            view = new ChatView { Dock = DockStyle.Fill };
            var composer = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(10, 11, 10, 11), BackColor = Color.White };
            composer.Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.Line))
                {
                    e.Graphics.DrawLine(pen, 0, 0, composer.Width, 0);
                }
            };
            var field = new RoundPanel { Dock = DockStyle.Fill };
            input = new TextBox
            {
                BorderStyle = BorderStyle.None, Font = Theme.F(10.5f), RightToLeft = RightToLeft.Yes,
                PlaceholderText = "اكتب رسالة…", BackColor = field.Fill
            };
            field.Controls.Add(input);
            field.Layout += (s, a) =>
            {
                int pad = Theme.S(field, 12f);
                // Centres the single-line box vertically inside the rounded field, never narrower
                // than 10 px.
                input.SetBounds(pad, Math.Max(0, (field.Height - input.Height) / 2), Math.Max(10, field.Width - pad * 2), input.Height);
            };
            field.Click += (s, a) => input.Focus();
            var send = new IconButton { Glyph = "\uE724", Dock = DockStyle.Left, Width = 40, Fill = Theme.Green, Hover = Theme.GreenDark, Fore = Color.White, Flip = true, Tip = "إرسال" };
            attach = new IconButton { Glyph = "\uE723", Dock = DockStyle.Left, Width = 36, Fore = Theme.Muted, Hover = Theme.GreenLight, Visible = false, Tip = "إرسال ملف" };
            input.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    DoSend();
                }
            };
            send.Click += (s, e) => DoSend();
            attach.Click += (s, e) => attachHandlers?.Invoke();
            // As with the other panels, the fill goes in first. Send, added last, ends up at the
            // far left, then the 6 px gap, the attach button and the 4 px gap.
            composer.Controls.Add(field);
            composer.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 4 });
            composer.Controls.Add(attach);
            composer.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 6 });
            composer.Controls.Add(send);

            Controls.Add(view);
            Controls.Add(composer);
            Controls.Add(head);

            Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.Line))
                {
                    e.Graphics.DrawLine(pen, Width - 1, 0, Width - 1, Height);
                }
            };
        }

        /// <summary>
        /// Sends the trimmed text and echoes it locally. Blank or whitespace-only input is ignored
        /// and the box is left as it was.
        /// </summary>
        private void DoSend()
        {
            string text = input.Text.Trim();
            if (text.Length == 0)
            {
                return;
            }
            if (Send != null)
            {
                Send(text);
            }
            // The message is shown as sent whether or not anything handles Send.
            AddMessage("أنا", text, true);
            input.Clear();
            input.Focus();
        }

        public void FocusInput() { input.Focus(); }

        public void AddMessage(string who, string text, bool mine)
        {
            // A message with no sender name is labelled as coming from the other side.
            view.Add(new ChatView.Entry { Who = string.IsNullOrEmpty(who) ? "الطرف الآخر" : who, Text = text, Mine = mine, Time = DateTime.Now });
        }

        public void AddSystem(string text)
        {
            view.Add(new ChatView.Entry { Text = text, System = true, Time = DateTime.Now });
            // Listeners are told only after the line is already in the view.
            SystemAdded?.Invoke(text);
        }

        public event Action<string> SystemAdded;

        public FileCard AddFile(FileCard card) { view.Add(new ChatView.Entry { File = card, Who = card.Who, Mine = card.Mine, Time = card.Time }); return card; }
        public void Refresh(FileCard card) { view.Relayout(false); }
        public int PendingOffers { get { return view.PendingOffers; } }
        public void DropOffers() { view.DropOffers(); }
    }
}
