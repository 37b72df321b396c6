/*
 * Shows the local side of a running support session in a small always-on-top window that opens in
 * the bottom-right corner of the screen. The constructor builds every panel and wires every
 * session event. Session callbacks reach the UI through Ui, which queues them onto the form's
 * thread. The clipboard is synced both ways, and lastClip stops text that was just received from
 * being sent straight back. Closing the window stops the session and finishes the session log
 * record, and it cancels an open help request only when neither the peer nor a restart ended the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ObvaLix
{
    /// <summary>
    /// نافذة جلسة الدعم عند الطرف المُشارَك معه: يرى فيها الطرف الآخر ما يحدث،
    /// ويتحكم المالك بإذن الوصول والملفات والدردشة وينهي الجلسة متى شاء.
    /// </summary>
    public class HostSessionForm : Form
    {
        private readonly HostSession session;
        private readonly string who;
        private readonly ChatPanel chat;
        private readonly CheckBox control;
        private readonly CheckBox files;
        private readonly CheckBox clip;
        private readonly RtlLabel timeLabel;
        private readonly DateTime started = DateTime.Now;
        /// <summary>
        /// Log entry opened when the form is built and completed in the FormClosed handler. Its
        /// file counters and Seen flag are updated while the session runs.
        /// </summary>
        private readonly SessionRecord record;

        private readonly FlatButton elevateBtn;
        private readonly RtlLabel elevateText;
        private readonly Panel elevate;
        private readonly string headline;
        private readonly PointerBadge badge;
        private readonly Timer follow;
        private readonly Panel head;
        /// <summary>
        /// Set when the peer ends the session, so FormClosing leaves the open help request alone.
        /// </summary>
        private bool endedByPeer;
        /// <summary>
        /// Set only after an elevated restart has launched, so the closing that follows does not
        /// cancel the help request.
        /// </summary>
        private bool restarting;
        /// <summary>
        /// Last clipboard text either sent or received. WndProc compares against it so the update
        /// raised by writing incoming text is not echoed back to the peer.
        /// </summary>
        private string lastClip;

        public HostSessionForm(HostSession s, AppSettings settings, RelayClient relay = null)
        {
            session = s;
            // ViaServer is true only when the link's remote address equals the fixed relay label.
            // Assisted sessions log the team label as the peer name instead of the peer's own
            // name.
            record = SessionLog.Begin(new SessionRecord
            {
                Outgoing = false,
                PeerId = s.Peer.Id,
                PeerName = s.Assisted ? "فريق نيرا التقني" : s.Peer.Name,
                Unattended = s.Unattended,
                ViaServer = s.Link.RemoteAddress == "عبر خادم سنبلة",
            });
            Theme.BeginLayout(this);
            Text = "جلسة دعم جارية";
            Icon = MainForm.MakeIcon();
            Font = Theme.F(10);
            RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            TopMost = true;
            BackColor = Color.White;
            ClientSize = new Size(340, 496);
            StartPosition = FormStartPosition.Manual;

            head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.GreenDark };
            // Assisted or verified-agent sessions show the team label. Otherwise the peer name is
            // used, or the formatted peer id when the name is empty.
            who = s.Assisted || s.VerifiedAgent ? "فريق نيرا التقني" : string.IsNullOrEmpty(s.Peer.Name) ? AppSettings.FormatId(s.Peer.Id) : s.Peer.Name;
            headline = s.Assisted ? who + " متصل الآن" : who + " متصل بجهازك";
            head.Paint += delegate(object sender, PaintEventArgs e)
            {
                TextFormatFlags flags = TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.RightToLeft | TextFormatFlags.EndEllipsis;
                using (Font f = Theme.F(11, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, headline, f, new Rectangle(Theme.S(head, 12), Theme.S(head, 8), head.Width - Theme.S(head, 24), Theme.S(head, 26)), Color.White, flags);
            };
            timeLabel = new RtlLabel
            {
                ForeColor = Color.FromArgb(200, 230, 212),
                Font = Theme.F(9),
                Location = new Point(12, 36),
                Size = new Size(316, 20),
                BackColor = Theme.GreenDark,
            };
            head.Controls.Add(timeLabel);

            Panel actions = new Panel { Dock = DockStyle.Top, Height = 134, Padding = new Padding(12, 6, 12, 0) };
            control = new CheckBox { Text = "السماح بالتحكم", Checked = s.AllowControl, RightToLeft = RightToLeft.Yes, Location = new Point(12, 6), Size = new Size(316, 26) };
            files = new CheckBox { Text = "السماح بالملفات", Checked = s.AllowFiles, RightToLeft = RightToLeft.Yes, Location = new Point(12, 32), Size = new Size(316, 26) };
            // Each permission box writes its flag to the session and then calls SendRights right
            // away, so the peer learns of every change as it happens.
            control.CheckedChanged += delegate { s.AllowControl = control.Checked; s.SendRights(); };
            files.CheckedChanged += delegate { s.AllowFiles = files.Checked; s.SendRights(); };
            clip = new CheckBox { Text = "السماح بالنسخ واللصق", Checked = s.AllowClipboard, RightToLeft = RightToLeft.Yes, Location = new Point(12, 58), Size = new Size(316, 26) };
            clip.CheckedChanged += delegate { s.AllowClipboard = clip.Checked; s.SendRights(); };

            FlatButton sendFile = new FlatButton { Text = "إرسال ملف", Location = new Point(174, 90), Size = new Size(154, 36), Outline = true, Font = Theme.F(9.5f, FontStyle.Bold) };
            FlatButton close = new FlatButton { Text = "إنهاء", Location = new Point(12, 90), Size = new Size(154, 36), BaseColor = Theme.Red, HoverColor = Color.FromArgb(170, 40, 36), Font = Theme.F(9.5f, FontStyle.Bold) };
            sendFile.Click += delegate { AskSend(); };
            close.Click += (sender, e) => Close();
            FormClosing += delegate
            {
                // A restart or a peer-ended session keeps the help request open, and only assisted
                // sessions with a stored request id get past this point.
                if (restarting || endedByPeer) return;
                if (!s.Assisted || string.IsNullOrEmpty(settings.OpenRequestId)) return;
                relay?.CancelHelp(settings.OpenRequestId);
                settings.OpenRequestId = "";
                settings.OpenRequestTakenBy = "";
                // Clearing the id, taker and time together before saving keeps the stored settings
                // free of a request that has already been cancelled.
                settings.OpenRequestTakenAt = default(DateTime);
                settings.Save();
            };
            actions.Controls.AddRange(new Control[] { control, files, clip, sendFile, close });

            elevate = new Panel
            {
                Dock = DockStyle.Top,
                Height = 92,
                BackColor = Color.FromArgb(255, 246, 225),
                Visible = false,
                Padding = new Padding(12, 8, 12, 8),
            };
            elevateText = new RtlLabel
            {
                Text = "الفني لا يستطيع التحكم بنافذة تعمل بصلاحيات المسؤول.",
                ForeColor = Color.FromArgb(120, 80, 0),
                Font = Theme.F(9),
                Location = new Point(12, 6),
                Size = new Size(316, 36),
                BackColor = elevate.BackColor,
            };
            elevateBtn = new FlatButton
            {
                Text = "السماح بالتحكم الكامل",
                Location = new Point(12, 46),
                Size = new Size(316, 36),
                Font = Theme.F(9.5f, FontStyle.Bold),
                BaseColor = Theme.Gold,
                HoverColor = Color.FromArgb(190, 150, 40),
            };
            elevate.Controls.Add(elevateText);
            elevate.Controls.Add(elevateBtn);
            elevateBtn.Click += delegate
            {
                // The button is disabled while the restart is attempted, which blocks a second
                // click. It is enabled again only if elevation was refused.
                elevateBtn.Enabled = false;
                if (!Program.RestartElevated())
                {
                    elevateBtn.Enabled = true;
                    chat.AddSystem("لم يُمنح «دعم نيرا» صلاحيات المسؤول، فيبقى التحكم بتلك النافذة غير ممكن.");
                    return;
                }
                restarting = true;
                // Telling the peer about the restart is best effort, and any failure is ignored so
                // the app still exits for the restart.
                try { s.SendRestarting(); } catch { }
                Application.OpenForms.OfType<MainForm>().FirstOrDefault()?.ExitForRestart();
            };
            s.ElevatedBlocked += title => Ui(delegate
            {
                elevateText.Text = title + " تعمل بصلاحيات المسؤول، فلا يستطيع الفني التحكم بها.";
                // The window grows only the first time the panel appears. Later blocked windows
                // just replace the panel text and add a new chat notice.
                if (!elevate.Visible)
                {
                    elevate.Visible = true;
                    ClientSize = new Size(ClientSize.Width, ClientSize.Height + elevate.Height);
                }
                chat.AddSystem("لا يستطيع الفني التحكم بـ" + title + " لأنها تعمل بصلاحيات المسؤول. اضغط «السماح بالتحكم الكامل» إن أردت.");
            });

            Panel access = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.FromArgb(255, 243, 214), Visible = s.Unattended, Padding = new Padding(12, 8, 12, 8) };
            RtlLabel accessText = new RtlLabel
            {
                Text = (s.VerifiedAgent ? "دخل " + who : "دخل جهاز باسم «" + who + "» (" + AppSettings.FormatId(s.Peer.Id) + ")") + " بكلمة مرور الوصول غير المراقب، دون أن تقبل أنت.",
                ForeColor = Color.FromArgb(120, 72, 0),
                Font = Theme.F(9),
                Location = new Point(12, 6),
                Size = new Size(316, 36),
                BackColor = access.BackColor,
            };
            FlatButton revoke = new FlatButton
            {
                Text = "إنهاء وإيقاف الوصول غير المراقب",
                Location = new Point(12, 46),
                Size = new Size(316, 36),
                Font = Theme.F(9.5f, FontStyle.Bold),
                BaseColor = Theme.Red,
                HoverColor = Color.FromArgb(170, 40, 36),
            };
            access.Controls.Add(accessText);
            access.Controls.Add(revoke);
            revoke.Click += delegate
            {
                if (MessageBox.Show(this, "إنهاء الجلسة وإلغاء كلمة مرور الوصول غير المراقب؟ لن يدخل أحد بعدها إلا إذا قبلت أنت.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != DialogResult.Yes)
                    return;
                // Unattended access is switched off before closing. Seen marks the log record as
                // reviewed by the owner.
                settings.StopUnattended();
                record.Seen = true;
                Close();
            };

            chat = new ChatPanel { Dock = DockStyle.Fill };
            chat.AttachRequested += AskSend;
            chat.Send += delegate (string text) { s.Chat(text); };
            chat.AddSystem(s.Assisted
                ? "استلم " + who + " طلبك ويرى شاشتك الآن. اضغط «إنهاء» متى شئت لقطع الاتصال."
                : "يستطيع الطرف الآخر رؤية شاشتك الآن.");
            if (s.Resumed)
                chat.AddSystem("عاد الاتصال بعد انقطاع الشبكة، فاستُؤنفت الجلسة نفسها.");

            // Top-docked controls added later sit higher, so the layout reads from the top as
            // head, actions, access, elevate, and then the chat fills the rest.
            Controls.Add(chat);
            Controls.Add(elevate);
            Controls.Add(access);
            // The unattended panel is visible only for unattended sessions, so the window is made
            // taller by its 92 pixels only in that case.
            if (s.Unattended) ClientSize = new Size(ClientSize.Width, ClientSize.Height + access.Height);
            Controls.Add(actions);
            Controls.Add(head);
            Theme.EndLayout(this);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // The position is set after layout so that Width and Height include any added panel,
            // leaving a 12-pixel margin from the working area's bottom-right corner.
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);

            s.ChatReceived += delegate (string text) { Ui(delegate { chat.AddMessage(who, text, false); }); };
            // Two handlers run for each received file: this one counts it in the log record, and
            // the next one adds its card to the chat.
            s.FileReceived += delegate { Ui(delegate { record.FilesReceived++; }); };
            s.FileReceived += delegate (string path)
            {
                Ui(delegate
                {
                    long size = 0;
                    // If the file cannot be read, its size stays 0 and the card is still shown.
                    try { size = new FileInfo(path).Length; } catch { }
                    chat.AddFile(new FileCard { Name = Path.GetFileName(path), Path = path, Size = size, Who = who, State = FileState.Saved });
                });
            };
            // Closing after IsDisposed has been checked avoids calling Close on a form that is
            // already gone. endedByPeer is set first so FormClosing skips the cancel.
            s.Ended += delegate { Ui(delegate { endedByPeer = true; if (!IsDisposed) Close(); }); };
            s.ClipboardReceived += text => Ui(delegate { lastClip = text; Protocol.WriteClipboardText(text); });

            badge = new PointerBadge(who);
            follow = new Timer { Interval = 30 };
            // Every 30 ms the badge follows the local cursor while the agent's pointer is active
            // and control is allowed. In every other case it is hidden.
            follow.Tick += delegate
            {
                if (s.AgentPointerActive && s.AllowControl)
                {
                    badge.Follow(Cursor.Position);
                    return;
                }
                if (badge.Visible) badge.Hide();
            };
            follow.Start();
            FormClosed += delegate { follow.Dispose(); badge.Dispose(); };

            timer = new Timer { Interval = 1000 };
            // Elapsed time is formatted as hours, minutes and seconds, so 75 seconds shows as
            // 00:01:15. The safety code is shown next to it so both sides can compare.
            timer.Tick += delegate { timeLabel.Text = "مدة الجلسة: " + (DateTime.Now - started).ToString(@"hh\:mm\:ss") + "   •   رمز الأمان: " + s.Link.SafetyCode; };
            timer.Start();
            FormClosed += delegate
            {
                timer.Dispose();
                session.Stop();
                SessionLog.Finish(record);
            };
        }

        private readonly Timer timer;

        /// <summary>
        /// Runs the action on the UI thread without waiting for it. Nothing happens once the form
        /// is disposed or has no handle yet, and errors from BeginInvoke are swallowed.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(a);
            }
            catch
            {
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Registers for clipboard-change messages each time a handle is created, which is what
            // makes WM_CLIPBOARDUPDATE reach WndProc.
            Native.AddClipboardFormatListener(Handle);
        }
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Unregistering happens before the base call, while Handle still refers to the window
            // that was registered.
            Native.RemoveClipboardFormatListener(Handle);
            base.OnHandleDestroyed(e);
        }
        protected override void WndProc(ref Message m)
        {
            // Local clipboard changes are forwarded only while clipboard sharing is allowed. Null
            // text and text equal to lastClip are skipped.
            if (m.Msg == Native.WM_CLIPBOARDUPDATE && session.AllowClipboard)
            {
                string t = Protocol.ReadClipboardText();
                if (t != null && t != lastClip)
                {
                    lastClip = t;
                    session.SendClipboard(t);
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Several files can be chosen at once, and each one gets its own card shown in the Sending
        /// state.
        /// </summary>
        private void AskSend()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Title = "اختر ملفاً لإرساله", Multiselect = true })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                foreach (string path in dlg.FileNames)
                {
                    FileCard card = chat.AddFile(new FileCard { Name = Path.GetFileName(path), Path = path, Mine = true, State = FileState.Sending });
                    try
                    {
                        // FilesSent goes up and the card becomes Sent only after SendFile returns.
                        // Any exception, including from reading the file size, marks the card
                        // Failed.
                        card.Size = new FileInfo(path).Length;
                        session.SendFile(path);
                        record.FilesSent++;
                        card.State = FileState.Sent;
                    }
                    catch
                    {
                        card.State = FileState.Failed;
                    }
                    // The card is redrawn after each file, whether the send worked or not.
                    chat.Refresh(card);
                }
            }
        }
    }
}
