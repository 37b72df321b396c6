/*
 * Runs the operator's side of an outgoing remote session: it connects straight to the host or
 * through the relay, checks the remote identity key against the relay's expected key and a
 * remembered key, and sends a Hello. After that, a background thread reads incoming messages and
 * hands every UI change to the form thread through Ui. The rights carried by Accept and Rights
 * messages decide, through UpdateRights, whether control, file sending and the shared clipboard
 * are available. When reading stops, the form resumes with a token, waits for a restarting peer,
 * or shows retry and close buttons. Closing the form sends Bye and finishes the session log
 * record.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObvaLix
{
    /// <summary>نافذة جلسة عرض وتحكيم مع العميل.</summary>
    public class SessionForm : Form
    {
        /// <summary>
        /// Windows posts this message when the clipboard changes, but only to windows registered
        /// through AddClipboardFormatListener, which OnHandleCreated does; WndProc reacts to it.
        /// </summary>
        private const int WM_CLIPBOARDUPDATE = 0x031D;

        /// <summary>
        /// Only used as an argument to the relay connect in Open; direct connections ignore it.
        /// </summary>
        public string AssistRequest { get; set; }

        /// <summary>نص طلب العميل المرسل مع الاتصال، إن وُجد.</summary>
        public string HelpMessage { get; set; } = "";

        private readonly AppSettings settings;
        private readonly RecentEntry target;
        private readonly string password;
        private readonly MainForm main;
        /// <summary>
        /// The current connection, or null while disconnected. Retry and Reconnect replace it, and
        /// ReadLoop compares its own captured link with this field to tell whether it is still the
        /// live one.
        /// </summary>
        private Link link;
        /// <summary>
        /// Null until the first Accept or Rights message arrives on a link, and cleared again on
        /// drop, retry and reconnect. A non-null value means the session was accepted: it gates
        /// input sending, hides the overlay message and blocks ShowFailed.
        /// </summary>
        private AcceptInfo rights;
        private readonly RemoteView view;
        private readonly ChatPanel chat;
        private readonly RtlLabel titleLabel;
        private readonly RtlLabel statusLabel;
        private readonly RtlLabel infoLabel;
        private readonly FlatButton controlBtn;
        private readonly FlatButton fitBtn;
        private readonly FlatButton chatBtn;
        private readonly FlatButton fileBtn;
        private readonly FlatButton clipBtn;
        /// <summary>
        /// Local view-only toggle, kept apart from the remote AllowControl flag; control reaches
        /// the peer only when both allow it.
        /// </summary>
        private bool viewOnly;
        /// <summary>
        /// Set first in OnFormClosed so the reader thread, Reconnect and ShowFailed stop acting on
        /// a closed form.
        /// </summary>
        private bool ended;
        private bool viaRelay;
        private bool clipOn;
        /// <summary>
        /// Last clipboard text written here or sent from here; comparing against it stops text that
        /// arrived from the peer being sent straight back when Windows reports the change.
        /// </summary>
        private string lastClip;
        /// <summary>
        /// Null until the first accept of the first link; a non-null value later tells ReadLoop
        /// that an accept is a reconnection rather than a new session.
        /// </summary>
        private SessionRecord record;
        /// <summary>
        /// A UI-thread timer, so ShowRate runs on the form thread once per second.
        /// </summary>
        private readonly System.Windows.Forms.Timer rateTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Maps a note's text (or the key "silent") to the tick when it was last shown, so repeated
        /// notes are throttled.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, long> saidAt = new System.Collections.Generic.Dictionary<string, long>();
        /// <summary>
        /// Incremented on the reader thread with Interlocked and swapped back to zero by ShowRate,
        /// giving updates per second.
        /// </summary>
        private int frames;
        /// <summary>
        /// Written on the reader thread; peerRestarting makes the end of ReadLoop wait for the peer
        /// to return, and peerBye (set on Deny or Bye) suppresses the automatic resume.
        /// </summary>
        private volatile bool peerRestarting;
        private volatile bool peerBye;
        /// <summary>
        /// resumeToken comes from the last Accept; resumeWith is what the next Hello carries.
        /// Reconnect moves the token across and clears it, so each token is offered once.
        /// </summary>
        private string resumeToken, resumeWith;
        private readonly FlatButton retryButton, closeButton;
        /// <summary>
        /// Last AllowControl value announced in chat; null before any rights have arrived.
        /// </summary>
        private bool? announcedControl;

        /// <summary>نص الشارة حين يمسك العميل بالفأرة أو لوحة مفاتيحه.</summary>
        private HandsBadge handsBadge;

        /// <summary>حالة أيدي العميل كما نقلتها آخر رزمة.</summary>
        private byte customerHands;

        /// <summary>أُخبر المشغّل مرة واحدة أن للعميل الأولوية.</summary>
        private bool toldPriority;

        /// <summary>آخر تقرير وصل من الملحق، كما هو.</summary>
        private InputStats lastReport;

        /// <summary>وقت وصول آخر تقرير.</summary>
        private long reportAt;

        /// <summary>
        /// inputSent counts key and mouse messages the link accepted; sentAtReport holds its value
        /// when the last InputStats report came in, so ShowRate can see how many were sent since.
        /// </summary>
        private int inputSent;
        private int sentAtReport;
        /// <summary>
        /// One shortcut dispatcher shared by ProcessCmdKey and RemoteView.Shortcut, so the same
        /// keys work whichever control has focus; it returns true when it handled the key.
        /// </summary>
        private readonly System.Func<System.Windows.Forms.Keys, bool> sessionKeys;

        /// <summary>
        /// Only builds the window here. The connection starts in OnShown, and the handlers wired
        /// below depend on chat and view, which are assigned further down before any event can
        /// fire.
        /// </summary>
        public SessionForm(AppSettings s, RecentEntry t, string pw, MainForm owner)
        {
            settings = s;
            target = t;
            password = pw;
            main = owner;
            Theme.BeginLayout(this);
            Text = DisplayName + " — واحة";
            Icon = MainForm.MakeIcon();
            Font = Theme.F(10f);
            RightToLeft = RightToLeft.Yes;
            BackColor = Color.FromArgb(18, 22, 21);
            ClientSize = new Size(1180, 760);
            StartPosition = FormStartPosition.CenterScreen;

            var top = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Theme.Toolbar };
            titleLabel = new RtlLabel
            {
                Text = DisplayName, ForeColor = Color.White, Font = Theme.F(11f, FontStyle.Bold),
                Dock = DockStyle.Right, Width = 300, Padding = new Padding(0, 0, 16, 0),
            };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(6, 7, 6, 0), WrapContents = false, BackColor = Theme.Toolbar,
            };
            // The flow runs right to left, so the first button added ends up rightmost.
            FlatButton Add(string text, Color c, Color hc)
            {
                var b = new FlatButton { Text = text, Size = new Size(108, 34), BaseColor = c, HoverColor = hc, Radius = 5f, Font = Theme.F(9.5f, FontStyle.Bold), Margin = new Padding(4, 0, 4, 0) };
                flow.Controls.Add(b);
                return b;
            }
            var panel = Color.FromArgb(52, 62, 59);
            var panelHi = Color.FromArgb(76, 90, 86);
            chatBtn = Add("💬  محادثة", panel, Theme.Green);
            fileBtn = Add("", panel, panelHi);
            controlBtn = Add("🖱  تحكم", panel, Theme.Green);
            controlBtn.Width = 132;
            clipBtn = Add("📋  الحافظة", panel, Theme.Green);
            fitBtn = Add("⤢  ملاءمة", panel, Theme.Green);
            var shotBtn = Add("", panel, panelHi);
            var endBtn = Add("✕  إنهاء", Theme.Red, Color.FromArgb(170, 40, 36));
            chatBtn.Tip = Shortcuts.Tip("إظهار المحادثة أو إخفاؤها", "Ctrl+Alt+C");
            fileBtn.Tip = Shortcuts.Tip("إرسال ملف", "Ctrl+Alt+F");
            controlBtn.Tip = Shortcuts.Tip("التبديل بين التحكم و«عرض فقط»", "Ctrl+Alt+T");
            clipBtn.Tip = Shortcuts.Tip("النسخ واللصق بين الجهازين", "Ctrl+Alt+V");
            fitBtn.Tip = Shortcuts.Tip("ملاءمة الشاشة للنافذة أو حجمها الحقيقي", "Ctrl+Alt+M");
            shotBtn.Tip = Shortcuts.Tip("حفظ لقطة", "Ctrl+Alt+S");
            endBtn.Tip = Shortcuts.Tip("إنهاء الجلسة", "Ctrl+Alt+Q");
            // Keys are matched by the text Shortcuts.Name gives them. Returning true stops the key
            // from reaching the remote view or default handling; Ctrl+Alt+H shows the shortcut
            // help.
            sessionKeys = key =>
            {
                switch (Shortcuts.Name(key))
                {
                    case "Ctrl+Alt+C": chatBtn.PerformClick(); return true;
                    case "Ctrl+Alt+F": fileBtn.PerformClick(); return true;
                    case "Ctrl+Alt+T": controlBtn.PerformClick(); return true;
                    case "Ctrl+Alt+V": clipBtn.PerformClick(); return true;
                    case "Ctrl+Alt+M": fitBtn.PerformClick(); return true;
                    case "Ctrl+Alt+S": shotBtn.PerformClick(); return true;
                    case "Ctrl+Alt+Q": endBtn.PerformClick(); return true;
                    case "Ctrl+Alt+H": Shortcuts.Show(this, 1); return true;
                    default: return false;
                }
            };
            fitBtn.Checked = true;
            clipBtn.Checked = false;
            // Only clipOn is flipped. UpdateRights then sets the checked state from
            // ClipboardActive, so turning it on before the peer allows the clipboard leaves the
            // button unchecked while clipOn stays true.
            clipBtn.Click += (_, _) =>
            {
                clipOn = !clipOn;
                UpdateRights();
                chat.AddSystem(clipOn ? "النسخ واللصق بين الجهازين مُفعّل." : "أُوقف النسخ واللصق بين الجهازين.");
            };
            chatBtn.Click += (_, _) =>
            {
                chat.Visible = !chat.Visible;
                chatBtn.Checked = chat.Visible;
                chatBtn.Invalidate();
                if (chat.Visible) chat.FocusInput();
            };
            fileBtn.Click += (_, _) => PickAndSendFile();
            // Flips the local view-only mode, recomputes the control state and puts focus back on
            // the view so keystrokes go to the remote screen again.
            controlBtn.Click += (_, _) =>
            {
                viewOnly = !viewOnly;
                UpdateRights();
                chat.AddSystem(viewOnly ? "عرض فقط: لا تصل حركاتك إلى الجهاز الآخر. اضغط الزر نفسه لاستعادة التحكم."
                    : "عاد التحكم: الماوس ولوحة المفاتيح تصل إلى الجهاز الآخر.");
                view.Focus();
            };
            fitBtn.Click += (_, _) =>
            {
                view.Fit = !view.Fit;
                fitBtn.Checked = view.Fit;
                fitBtn.Invalidate();
                view.Invalidate();
            };
            shotBtn.Click += (_, _) => SaveSnapshot();
            endBtn.Click += (_, _) => Close();
            top.Controls.Add(flow);
            top.Controls.Add(titleLabel);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = Theme.Toolbar };
            statusLabel = new RtlLabel
            {
                Dock = DockStyle.Right, Width = 600, ForeColor = Color.FromArgb(200, 210, 206),
                Font = Theme.F(9f), Padding = new Padding(0, 0, 12, 0),
            };
            infoLabel = new RtlLabel
            {
                Dock = DockStyle.Fill, ForeColor = Color.FromArgb(150, 160, 156),
                Font = Theme.F(9f), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0),
            };
            bottom.Controls.Add(infoLabel);
            bottom.Controls.Add(statusLabel);

            // Keys the view captures for the remote side are first offered to the session
            // shortcuts.
            view = new RemoteView { Dock = DockStyle.Fill, Shortcut = k => sessionKeys(k) };
            retryButton = new FlatButton { Text = "حاول مرة أخرى", Size = new Size(170, 42), Visible = false, Font = Theme.F(10f, FontStyle.Bold) };
            closeButton = new FlatButton { Text = "إغلاق", Size = new Size(170, 42), Visible = false, Font = Theme.F(10f, FontStyle.Bold), BaseColor = Color.FromArgb(52, 60, 57), HoverColor = Color.FromArgb(70, 80, 76) };
            retryButton.Click += (_, _) => Retry();
            closeButton.Click += (_, _) => Close();
            view.Controls.Add(retryButton);
            view.Controls.Add(closeButton);
            // The fail buttons are placed relative to the view's marker, so they move whenever the
            // view resizes.
            view.Resize += (_, _) => PlaceFailButtons();
            view.Input += SendInput;
            view.FilesDropped += paths => { foreach (var p in paths) SendFile(p); };
            chat = new ChatPanel { Dock = DockStyle.Left, Width = 340, Visible = false };
            chat.AttachRequested += PickAndSendFile;
            // While disconnected the null-conditional call drops the chat text without sending it.
            chat.Send += text => link?.Send(Msg.Chat, Protocol.Text(text));
            // Copies system notes into the session record: nothing is logged before the record
            // exists, at most 100 events are kept, line breaks become spaces, and a 350-character
            // note is cut to 300 characters followed by an ellipsis.
            chat.SystemAdded += text =>
            {
                var r = record;
                if (r == null || r.Events.Count >= 100 || string.IsNullOrEmpty(text)) return;
                var line = text.Replace('\r', ' ').Replace('\n', ' ');
                if (line.Length > 300) line = line.Substring(0, 300) + "…";
                r.Events.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
            };
            handsBadge = new HandsBadge { Visible = false };
            view.Controls.Add(handsBadge);
            view.Resize += (_, _) => PlaceHandsBadge();
            Controls.Add(view);
            Controls.Add(chat);
            Controls.Add(bottom);
            Controls.Add(top);

            Theme.EndLayout(this);
            // With rights still null, UpdateRights disables control, files and clipboard until the
            // peer accepts.
            SetState("جارٍ الاتصال بـ " + DisplayName + "…");
            UpdateRights();
            rateTimer.Tick += (_, _) => ShowRate();
            rateTimer.Start();
            // The timer is disposed with the form so ShowRate stops firing once the window closes.
            FormClosed += (_, _) => rateTimer.Dispose();
        }

        /// <summary>
        /// Picks one of three lines: a blank peer version means the peer is older than the
        /// threshold the text names, and any other difference is reported as-is. The check is
        /// string inequality, not an ordering.
        /// </summary>
        private static string VersionLine(string peer)
        {
            var mine = Updater.CurrentText;
            if (string.IsNullOrWhiteSpace(peer)) return "إصدار «دعم واحة» عندك " + mine + "، وعند الطرف الآخر إصدار أقدم من 1.0.7 (يتحدّث وحده حين لا تكون عنده جلسة مفتوحة).";
            if (peer != mine) return "إصدار «دعم واحة» عندك " + mine + "، وعند الطرف الآخر " + peer;
            return "إصدار «دعم واحة» عند الجهازين: " + mine;
        }

        /// <summary>
        /// Shows the customer name with the entry label in parentheses when a customer is set,
        /// otherwise the label alone.
        /// </summary>
        private string DisplayName
        {
            get
            {
                if (string.IsNullOrEmpty(target.Customer)) return Label(target);
                return target.Customer + " (" + Label(target) + ")";
            }
        }

        /// <summary>
        /// An empty Id marks a direct address entry shown as host:port. Otherwise the Id is
        /// formatted, with the shown name in front when there is one.
        /// </summary>
        private static string Label(RecentEntry t)
        {
            if (t.Id == "") return t.Host + ":" + t.Port;
            if (!string.IsNullOrEmpty(t.Shown)) return t.Shown + " • " + AppSettings.FormatId(t.Id);
            return AppSettings.FormatId(t.Id);
        }

        /// <summary>
        /// Sets y 124 scaled units below the view's marker, capped so the buttons stay 10 scaled
        /// units above the bottom, and centres the pair with a 12-unit gap. At scale 1 in a
        /// 1000-pixel view: x = (1000 − 170 − 170 − 12) / 2 = 324, so close sits at 324 and retry
        /// at 506.
        /// </summary>
        private void PlaceFailButtons()
        {
            var s = Theme.Sf(view, 1f);
            var y = Math.Min(view.MarkY(s) + (int)(124 * s), view.Height - retryButton.Height - (int)(10 * s));
            var gap = (int)(12 * s);
            var x = (view.Width - retryButton.Width - closeButton.Width - gap) / 2;
            retryButton.Location = new Point(x + closeButton.Width + gap, y);
            closeButton.Location = new Point(x, y);
        }

        /// <summary>
        /// Does nothing while a session is accepted, so callers clear rights first. It copies the
        /// status text into the view's overlay and shows both buttons.
        /// </summary>
        private void ShowFailed(string retryText = "حاول مرة أخرى")
        {
            if (IsDisposed || ended || rights != null) return;

            retryButton.Text = retryText;
            view.Failed = true;
            view.Message = statusLabel.Text;
            PlaceFailButtons();
            retryButton.Visible = closeButton.Visible = true;
            view.Invalidate();
            retryButton.Focus();
        }

        /// <summary>
        /// Clearing resumeWith makes the new Hello carry no resume token, so the peer treats this
        /// as a fresh request. A null link after Open, including after a key mismatch, brings the
        /// buttons back.
        /// </summary>
        private async void Retry()
        {
            retryButton.Visible = closeButton.Visible = false;
            view.Failed = false;
            rights = null;
            link = null;
            resumeWith = null;
            UpdateRights();
            SetState("جارٍ الاتصال…");
            await Open();
            if (link == null) ShowFailed();
        }

        /// <summary>
        /// The overlay on the view shows the status only until there is both a link and rights; a
        /// null message hides it.
        /// </summary>
        private void SetState(string s)
        {
            statusLabel.Text = s;
            view.Message = link == null || rights == null ? s : null;
            view.Invalidate();
        }

        /// <summary>
        /// Connecting after the form is shown lets the status text paint while connecting; a
        /// failure leaves retry and close on screen.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await Open();
            if (link == null) ShowFailed();
        }

        /// <summary>
        /// Tries the direct host when one is set, then the relay when there is an Id and relaying
        /// is enabled; the message from the last failed attempt becomes the status. True means stop
        /// retrying: connected, form closed meanwhile, or a changed key. False asks Reconnect to
        /// try again. quiet keeps the status untouched during automatic retries.
        /// </summary>
        private async Task<bool> Open(bool quiet = false)
        {
            string failure = null;
            if (!string.IsNullOrEmpty(target.Host))
            {
                try { link = await Link.ConnectAsync(target.Host, target.Port, 5000); }
                catch { failure = "تعذّر الوصول إلى الجهاز مباشرة. تأكد أن البرنامج مفتوح عليه وأن المنفذ " + target.Port + " مسموح في جدار الحماية."; }
            }
            if (link == null && target.Id != "" && settings.UseRelay)
            {
                if (!quiet) SetState("جارٍ الاتصال عبر خادم واحة…");
                try { link = await RelayClient.ConnectAsync(settings, target.Id, AssistRequest); }
                catch (Exception ex) { failure = ex.Message; }
            }
            if (link == null)
            {
                if (!quiet) SetState(failure ?? "تعذّر الوصول إلى الجهاز.");
                return false;
            }
            // The form closed while connecting, so the new link is dropped and true is returned to
            // end any retry loop.
            if (IsDisposed || ended) { link.Dispose(); return true; }

            // The relay supplies an expected host key. The remembered key is stored under the
            // target Id when that key exists, otherwise under "lan:" plus host and port.
            var expected = link.ExpectedHostKey;
            var pinId = expected != null ? target.Id : "lan:" + target.Host + ":" + target.Port;
            var pinMismatch = false;
            // The handshake runs on the thread pool. Its callback accepts the peer's key only if
            // it matches the relay's expected key (compared in fixed time as Base64) and
            // settings.TrustHost accepts it for pinId.
            var verified = await Task.Run(() => link.SecureAsViewer(key =>
            {
                // نطابق هوية العميل الحقيقية بما انتظرناه من الخادم.
                if (expected != null && !Compat.FixedTimeEquals(Convert.ToBase64String(expected), Convert.ToBase64String(key))) return false;
                // تذكرنا الهوية منذ أول اتصال، ونرفض تغيّرها لاحقاً.
                if (!settings.TrustHost(pinId, key)) { pinMismatch = true; return false; }
                return true;
            }));
            if (!verified)
            {
                SetState(pinMismatch
                    ? "تغيّرت هوية هذا الجهاز عمّا عرفناه سابقاً، فأُوقف الاتصال حمايةً لك. إن أُعيد تثبيت البرنامج عليه فاحذفه من القائمة واتصل من جديد."
                    : "تعذّر إنشاء اتصال مشفّر مع الجهاز.");
                link.Dispose();
                link = null;
                // A changed key is reported as true so Reconnect stops, since retrying cannot
                // change the identity; other handshake failures return false and may be retried.
                return pinMismatch;
            }

            infoLabel.Text = "رمز الأمان: " + link.SafetyCode;
            // Relay use is judged by the link's RemoteAddress text matching a fixed label.
            viaRelay = link.RemoteAddress == "عبر خادم سنبلة";
            SetState(resumeWith != null ? "جارٍ استئناف الجلسة…" : string.IsNullOrEmpty(password) ? "بانتظار موافقة الطرف الآخر على الاتصال…" : "جارٍ التحقق من كلمة المرور…");
            // Reset for each new link so a Bye from an earlier link does not block resuming this
            // one.
            peerBye = false;
            // The Hello advertises frame acknowledgements and tile updates and carries the resume
            // token, or an empty string when there is none.
            link.Send(Msg.Hello, Protocol.Json(new HelloInfo
            {
                Id = settings.Id, Name = settings.DisplayName, Password = password ?? "",
                FrameAcks = true, Tiles = true, Version = Updater.CurrentText, Resume = resumeWith ?? "",
            }));
            // The reader keeps its own reference, so it goes on draining this link even after
            // this.link is replaced.
            var read = link;
            new Thread(() => ReadLoop(read)) { IsBackground = true, Name = "viewer" }.Start();
            return true;
        }

        /// <summary>
        /// Runs on a background thread until Read returns null or the link closes. Each message is
        /// handled inside a try whose catch swallows errors, so a bad message is skipped without
        /// ending the session, and UI work goes through Ui.
        /// </summary>
        private void ReadLoop(Link link)
        {
            do
            {
                var msg = link.Read();
                if (msg == null) break;
                try
                {
                    switch (msg.Value.Type)
                    {
                        case Msg.Accept:
                        case Msg.Rights:
                        {
                            var info = Protocol.FromJson<AcceptInfo>(msg.Value.Payload);
                            // first is true for the first accept on this link, both at session
                            // start and after a reconnect, because the reconnect paths clear
                            // rights.
                            var first = rights == null;
                            // Through the relay, a peer that reports an Id other than the one
                            // dialled is refused; disposing the link ends the reading, and the
                            // break only leaves the switch.
                            if (first && viaRelay && !string.IsNullOrEmpty(info.Id) && info.Id != target.Id)
                            {
                                Ui(() => SetState("الجهاز البعيد عرّف نفسه برقم غير رقمه، فأُوقف الاتصال حمايةً لك."));
                                link.Dispose();
                                break;
                            }
                            rights = info;
                            // After acceptance, incoming messages may be up to 128 × 1024 × 1024
                            // bytes.
                            link.MaxFrame = 128 * 1024 * 1024;
                            // Only Accept carries the resume token and starts keep-alive, whose
                            // first argument says whether the peer is at least version 1.0.18;
                            // Rights only updates the permissions.
                            if (msg.Value.Type == Msg.Accept)
                            {
                                if (!string.IsNullOrEmpty(info.ResumeToken)) resumeToken = info.ResumeToken;
                                resumeWith = null;
                                link.KeepAlive(Protocol.AtLeast(info.Version, "1.0.18"), 20000);
                            }
                            Ui(() =>
                            {
                                // A record already exists, so this accept continues the earlier
                                // session and only a note is added.
                                if (first && record != null)
                                {
                                    chat.AddSystem("عاد الاتصال مع " + DisplayName);
                                    view.Focus();
                                }
                                else if (first)
                                {
                                    if (!string.IsNullOrEmpty(info.Name)) target.Name = info.Name;
                                    titleLabel.Text = DisplayName;
                                    Text = DisplayName + " — واحة";
                                    main?.Remember(target);
                                    record = SessionLog.Begin(new SessionRecord
                                    {
                                        Outgoing = true, PeerId = target.Id, PeerName = target.Shown, Customer = target.Customer,
                                        ViaServer = viaRelay, Unattended = info.Unattended, HelpMessage = HelpMessage ?? "",
                                    });
                                    chat.AddSystem("بدأت الجلسة مع " + DisplayName);
                                    chat.AddSystem(VersionLine(info.Version));
                                    view.Focus();
                                }
                                // The status names the kind of access, the route and encryption.
                                SetState((info.Assisted ? "متصل (طلب دعم فني)" : info.Unattended ? "متصل (وصول غير مراقب)" : "متصل") + (viaRelay ? " عبر خادم واحة" : " مباشرة") + " • مشفّر");
                                UpdateRights();
                            });
                            break;
                        }
                        // A refusal sets peerBye before closing so the end of the loop shows the
                        // reason instead of resuming.
                        case Msg.Deny:
                        {
                            peerBye = true;
                            var why = Protocol.Text(msg.Value.Payload);
                            Ui(() => SetState(why));
                            link.Dispose();
                            break;
                        }
                        // The ack is sent before decoding. The payload holds the width as int32 at
                        // offset 0, the height at offset 4 and the encoded image from offset 8.
                        case Msg.Frame:
                        {
                            link.Send(Msg.FrameAck);
                            var payload = msg.Value.Payload;
                            var width = BitConverter.ToInt32(payload, 0);
                            var height = BitConverter.ToInt32(payload, 4);
                            var bitmap = new Bitmap(new MemoryStream(payload, 8, payload.Length - 8));
                            view.ApplyFull(bitmap, new Size(width, height));
                            Interlocked.Increment(ref frames);
                            break;
                        }
                        case Msg.Tiles:
                        {
                            // الإقرار أول شيء: لو تعذّر قراءة هذه الرزمة نُكمل ولا نتوقف عن سؤال إرسال اللقطات.
                            link.Send(Msg.FrameAck);
                            var (_, remote, parts) = TileFrame.Read(msg.Value.Payload);
                            // A tile message counts toward the rate only when it has parts and the
                            // view applied them.
                            if (parts.Count > 0 && view.ApplyParts(remote, parts)) Interlocked.Increment(ref frames);
                            break;
                        }
                        case Msg.CursorShape:
                        {
                            // Shorter payloads are ignored, since the shape is read as an int32
                            // from offset 0.
                            if (msg.Value.Payload.Length < 4) break;
                            var shape = BitConverter.ToInt32(msg.Value.Payload, 0);
                            Ui(() => view.RemoteCursor = shape);
                            break;
                        }
                        case Msg.LocalInput:
                        {
                            // العميل أمسك بالفأرة أو لوحة مفاتيحه: حركاتنا ستتوقف حتى يتركهما، فأخبرنا المشغّل بلا التباس.
                            var hands = msg.Value.Payload.Length == 0 ? (byte)0 : msg.Value.Payload[0];
                            Ui(() => CustomerHands(hands));
                            break;
                        }
                        case Msg.InputStats:
                        {
                            var st = Protocol.FromJson<InputStats>(msg.Value.Payload);
                            if (st != null) Ui(() => InputReport(st));
                            break;
                        }
                        case Msg.Notice:
                        {
                            var n = Protocol.FromJson<NoticeInfo>(msg.Value.Payload);
                            if (n != null)
                            {
                                // Set on this thread, before the UI post, so the check after the
                                // loop already sees it.
                                if (n.Kind == "restarting") peerRestarting = true;
                                Ui(() =>
                                {
                                    chat.AddSystem(n.Text);
                                    if (!chat.Visible) { chat.Visible = true; chatBtn.Checked = true; chatBtn.Invalidate(); }
                                    if (n.Kind == "restarting") SetState("يُعاد تشغيل البرنامج على الجهاز الآخر بصلاحيات المسؤول…");
                                });
                            }
                            break;
                        }
                        case Msg.Chat:
                        {
                            var text = Protocol.Text(msg.Value.Payload);
                            Ui(() =>
                            {
                                chat.AddMessage(target.Shown, text, false);
                                if (!chat.Visible)
                                {
                                    chat.Visible = true;
                                    chatBtn.Checked = true;
                                    chatBtn.Invalidate();
                                }
                            });
                            break;
                        }
                        // Each file arrives whole in one message. With three offers pending, new
                        // ones are refused; otherwise the data is saved only when the user
                        // accepts, which also counts it in the record.
                        case Msg.File:
                        {
                            var (name, data) = Protocol.ReadFile(msg.Value.Payload);
                            Ui(() =>
                            {
                                if (chat.PendingOffers >= 3)
                                {
                                    chat.AddSystem("رُفض الملف «" + name + "» تلقائياً: ثلاثة ملفات تنتظر قرارك. احفظها أو ارفضها أولاً.");
                                    return;
                                }
                                chat.AddFile(new FileCard { Name = name, Size = data.Length, Who = target.Shown, State = FileState.Offered, Save = () =>
                                {
                                    var path = Protocol.SaveIncomingFile(name, data);
                                    if (record != null) record.FilesReceived++;
                                    return path;
                                } });
                                if (!chat.Visible) { chat.Visible = true; chatBtn.Checked = true; chatBtn.Invalidate(); }
                            });
                            break;
                        }
                        case Msg.Clipboard:
                        {
                            var text = Protocol.Text(msg.Value.Payload);
                            Ui(() =>
                            {
                                // lastClip is set before writing, so the clipboard change this
                                // write triggers matches it in WndProc and is not sent back.
                                if (!ClipboardActive) return;
                                lastClip = text;
                                Protocol.WriteClipboardText(text);
                            });
                            break;
                        }
                        case Msg.Bye:
                        {
                            peerBye = true;
                            link.Dispose();
                            break;
                        }
                    }
                }
                catch { }
            } while (!link.Closed);

            // Resumes automatically only when the form is open, the peer neither restarted nor
            // said bye, the session was accepted, a token exists, and this loop's link is still
            // the current one.
            if (!ended && !peerRestarting && !peerBye && rights != null && !string.IsNullOrEmpty(resumeToken) && ReferenceEquals(link, this.link))
            {
                Ui(() => Reconnect(dropped: true));
                return;
            }
            // A peer restarting with raised rights gets a plain reconnect; the flag is cleared so
            // it applies once.
            if (!ended && peerRestarting)
            {
                peerRestarting = false;
                Ui(() => Reconnect());
                return;
            }
            // Otherwise the session is over: rights are cleared and the retry label depends on
            // whether the session had been accepted.
            if (!ended)
                Ui(() =>
                {
                    var was = rights != null;
                    if (was) SetState("انتهت الجلسة — أغلق الطرف الآخر الاتصال.");
                    rights = null;
                    chat.DropOffers();
                    // أظهر زري المحاولة مرة أخرى وإغلاق الجلسة.
                    view.Message = statusLabel.Text;
                    view.Invalidate();
                    ShowFailed(was ? "اتصال من جديد" : "حاول مرة أخرى");
                });
        }

        /// <summary>
        /// Clears the connection and retries Open quietly. A drop allows one try per 5 seconds of
        /// the resume window (a 60-second window gives 12); a restart allows 12. The first wait is
        /// 1500 or 4000 ms, then 5000 ms each.
        /// </summary>
        private async void Reconnect(bool dropped = false)
        {
            rights = null;
            link = null;
            UpdateRights();
            if (dropped)
            {
                // The token moves to resumeWith so the next Hello can resume without asking the
                // customer again, and is cleared so it is used once.
                resumeWith = resumeToken;
                resumeToken = null;
                chat.AddSystem("انقطع الاتصال بالشبكة. يُعاد الاتصال تلقائياً دون أن يُسأل العميل من جديد (خلال 3 دقائق).");
            }
            var tries = dropped ? (int)(HostListener.ResumeWindow.TotalSeconds / 5) : 12;
            for (var attempt = 1; attempt <= tries && !ended && !IsDisposed; attempt++)
            {
                SetState(dropped ? ("انقطع الاتصال — جارٍ إعادة الاتصال تلقائياً… (محاولة " + attempt + ")")
                                 : ("بانتظار عودة الجهاز الآخر بصلاحيات المسؤول… (محاولة " + attempt + ")"));
                await Task.Delay(attempt == 1 ? (dropped ? 1500 : 4000) : 5000);
                if (ended || IsDisposed) return;
                if (await Open(quiet: true)) return;
            }
            // Once the tries run out, resuming is abandoned so a manual retry starts a fresh
            // session.
            resumeWith = null;
            if (!ended && !IsDisposed)
            {
                SetState(dropped ? "تعذّرت إعادة الاتصال. اضغط «حاول مرة أخرى»." : "لم يعد الجهاز الآخر. اضغط «حاول مرة أخرى».");
                ShowFailed();
            }
        }

        /// <summary>
        /// Swapping frames to zero each second gives the updates per second. No line is shown until
        /// a link exists and the remote size is known.
        /// </summary>
        private void ShowRate()
        {
            var n = Interlocked.Exchange(ref frames, 0);
            var rs = view.RemoteSize;
            if (link == null || rs.IsEmpty) return;
            infoLabel.Text = rs.Width + "×" + rs.Height + "  •  " + n + " تحديث/ث" + ControlLine() + "  •  رمز الأمان " + link.SafetyCode;

            // Warns when more than 30 inputs went out since the last report and that report is
            // over 5000 ms old; the "silent" key is never removed, so this note appears at most
            // once per window.
            if (lastReport != null && inputSent - sentAtReport > 30 && Compat.Tick64 - reportAt > 5000)
            {
                const string key = "silent";
                if (!saidAt.ContainsKey(key))
                {
                    saidAt[key] = Compat.Tick64;
                    chat.AddSystem("حركاتك تُرسَل لكن الجهاز الآخر لم يؤكد وصولها منذ ثوانٍ. إن لم يتحرك المؤشر عنده فأنهِ الجلسة وأعد الاتصال.");
                }
            }
        }

        /// <summary>
        /// Posts work to the form thread. It skips forms without a live handle, and the catch
        /// ignores a failed BeginInvoke, such as when the handle goes away between the check and
        /// the call.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch { }
        }

        /// <summary>
        /// Control needs both the remote AllowControl and local control mode. The first rights
        /// announce control only if it is denied; later changes are announced either way. Files and
        /// clipboard follow their own remote flags.
        /// </summary>
        private void UpdateRights()
        {
            var allow = rights?.AllowControl ?? false;
            view.ControlEnabled = allow && !viewOnly;
            controlBtn.Text = rights == null ? "🖱  تحكم" : !allow ? "🚫  التحكم موقوف" : viewOnly ? "👁  عرض فقط" : "🖱  تحكم";
            controlBtn.Checked = allow && !viewOnly;
            controlBtn.Enabled = allow;
            if (rights != null && announcedControl != allow)
            {
                if (announcedControl != null || !allow)
                    chat.AddSystem(allow
                        ? "سمح الطرف الآخر بالتحكم من جديد."
                        : "الطرف الآخر لا يسمح بالتحكم الآن (خانة «السماح بالتحكم» في نافذة الجلسة عنده). ترى الشاشة فقط.");
                announcedControl = allow;
            }
            fileBtn.Enabled = rights?.AllowFiles ?? false;
            clipBtn.Enabled = rights?.AllowClipboard ?? false;
            clipBtn.Checked = ClipboardActive;
            controlBtn.Invalidate();
            clipBtn.Invalidate();
        }

        /// <summary>
        /// Clipboard sharing needs the local toggle, the peer's permission and an open link.
        /// </summary>
        private bool ClipboardActive => clipOn && (rights?.AllowClipboard ?? false) && link != null && !link.Closed;

        /// <summary>
        /// The clipboard listener is tied to the handle's lifetime, so it is registered again if
        /// the handle is recreated.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.AddClipboardFormatListener(Handle);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Native.RemoveClipboardFormatListener(Handle);
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// A local clipboard change is sent only when it holds text that differs from the last text
        /// exchanged.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CLIPBOARDUPDATE && ClipboardActive)
            {
                var text = Protocol.ReadClipboardText();
                if (text != null && text != lastClip)
                {
                    lastClip = text;
                    link.Send(Msg.Clipboard, Protocol.Text(text));
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Session shortcuts take precedence over the form's default key handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            return sessionKeys(keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Input is dropped until the session is accepted; only sends the link reports as
        /// successful are counted.
        /// </summary>
        private void SendInput(byte[] payload, bool isKey)
        {
            if (rights == null || link == null) return;
            if (link.Send(isKey ? Msg.Key : Msg.Mouse, payload)) inputSent++;
        }

        /// <summary>
        /// A value of 1 means the mouse and other non-zero values the keyboard. The priority note
        /// is shown once per window, and the badge stays hidden in view-only mode because no input
        /// is waiting.
        /// </summary>
        private void CustomerHands(byte hands)
        {
            customerHands = hands;
            if (hands != 0 && !viewOnly && !toldPriority)
            {
                toldPriority = true;
                chat.AddSystem("للعميل الأولوية: حين يحرّك فأرته أو يكتب على لوحة مفاتيحه تتوقف حركاتك حتى يتركهما ثانية، وتظهر شارة أعلى شاشته عندك.");
            }
            handsBadge.Text = hands == 1 ? "🖱  العميل يحرّك الفأرة الآن، وتحكمك ينتظره" : "⌨  العميل يستخدم جهازه الآن، وتحكمك ينتظره";
            handsBadge.Visible = hands != 0 && !viewOnly;
            PlaceHandsBadge();
            if (handsBadge.Visible) handsBadge.BringToFront();
        }

        /// <summary>
        /// The null check guards layout calls before the badge exists. The badge is centred
        /// horizontally, 12 scaled units below the top.
        /// </summary>
        private void PlaceHandsBadge()
        {
            if (handsBadge == null) return;
            var sz = handsBadge.PreferredSize;
            handsBadge.Bounds = new Rectangle((view.ClientSize.Width - sz.Width) / 2, (int)Theme.Sf(view, 12f), sz.Width, sz.Height);
        }

        /// <summary>
        /// Report counters are cumulative, so changes are measured against the previous report:
        /// Applied 10→10 with Failed 3→5 gives newly 0 and failedNow 2. Refusal is checked first,
        /// then a protected desktop, then a plain failure, then a front window running with raised
        /// rights. Each note repeats at most once per 60000 ms.
        /// </summary>
        private void InputReport(InputStats st)
        {
            var newly = st.Applied - (lastReport?.Applied ?? 0);
            var failedNow = st.Failed - (lastReport?.Failed ?? 0);
            var refusedNow = st.Refused - (lastReport?.Refused ?? 0);
            lastReport = st;
            reportAt = Compat.Tick64;
            sentAtReport = inputSent;

            string say = null;
            if (refusedNow > 0 && !st.Allowed)
            {
                say = "الجهاز الآخر لا يسمح بالتحكم الآن (خانة «السماح بالتحكم» في نافذة الجلسة عنده غير مُفعّلة).";
            }
            else if (st.Desktop == "secure" || (failedNow > 0 && newly == 0 && st.Desktop != "Default"))
            {
                say = "على الجهاز الآخر شاشة ويندوز محمية (سؤال «تشغيل كمسؤول» أو شاشة القفل)، ولا يصل إليها التحكم. اطلب من صاحب الجهاز إغلاقها، ثم يعود التحكم.";
            }
            else if (failedNow > 0 && newly == 0)
            {
                say = "رفض ويندوز على الجهاز الآخر الماوس ولوحة المفاتيح (رمز الخطأ " + st.Error + "). أرسل لنا لقطة من هذه الرسالة.";
            }
            else if (st.FrontAbove && newly > 0)
            {
                say = "النافذة الظاهرة في المقدمة على الجهاز الآخر تعمل بصلاحيات المسؤول، فلا يسمح ويندوز بالتحكم بها. اطلب من صاحب الجهاز الضغط على «السماح بالتحكم الكامل» في نافذة الجلسة عنده.";
            }

            if (say != null && (!saidAt.TryGetValue(say, out var at) || reportAt - at > 60000))
            {
                saidAt[say] = reportAt;
                chat.AddSystem(say);
                if (!chat.Visible) { chat.Visible = true; chatBtn.Checked = true; chatBtn.Invalidate(); }
            }
        }

        /// <summary>
        /// A waiting customer takes precedence. Without a report only the sent count is shown, and
        /// with one the state is: working when inputs were applied with no failures or refusals,
        /// otherwise not allowed, refused, or working.
        /// </summary>
        private string ControlLine()
        {
            if (customerHands != 0) return "  •  التحكم: ينتظر، العميل يستخدم جهازه";
            if (lastReport == null)
                return inputSent > 0 ? "  •  التحكم: أُرسل " + inputSent : "";
            var state = lastReport.Applied > 0 && lastReport.Failed == 0 && lastReport.Refused == 0 ? "يعمل"
                : !lastReport.Allowed ? "غير مسموح"
                : lastReport.Failed > 0 ? "مرفوض"
                : "يعمل";
            return "  •  التحكم: " + state + " (وصل " + lastReport.Received + " من " + inputSent + ")";
        }

        private void PickAndSendFile()
        {
            using var dlg = new OpenFileDialog { Title = "اختر ملفاً لإرساله", Multiselect = true };
            if (dlg.ShowDialog(this) == DialogResult.OK)
                foreach (var path in dlg.FileNames) SendFile(path);
        }

        /// <summary>
        /// Checks permission and size on the UI thread, adds a sending card and reads the whole
        /// file here, then sends it on the thread pool and marks the card sent or failed through
        /// Ui. Read errors become a chat note.
        /// </summary>
        private void SendFile(string path)
        {
            if (rights?.AllowFiles != true || link == null)
            {
                chat.AddSystem("الطرف الآخر لا يسمح باستقبال الملفات.");
                return;
            }
            try
            {
                var info = new FileInfo(path);
                if (info.Length > 134216704L)
                {
                    chat.AddSystem("الملف أكبر من الحد المسموح (128 ميجابايت).");
                    return;
                }
                var card = chat.AddFile(new FileCard { Name = info.Name, Size = info.Length, Path = path, Mine = true, State = FileState.Sending });
                if (!chat.Visible) { chat.Visible = true; chatBtn.Checked = true; chatBtn.Invalidate(); }
                var data = File.ReadAllBytes(path);
                Task.Run(() =>
                {
                    var ok = link.Send(Msg.File, Protocol.FilePayload(info.Name, data));
                    if (ok && record != null) record.FilesSent++;
                    Ui(() =>
                    {
                        card.State = ok ? FileState.Sent : FileState.Failed;
                        chat.Refresh(card);
                    });
                });
            }
            catch (Exception e) { chat.AddSystem("تعذّر قراءة الملف: " + e.Message); }
        }

        /// <summary>
        /// Returns without a dialog when the view has no image yet.
        /// </summary>
        private void SaveSnapshot()
        {
            using var bmp = view.Snapshot();
            if (bmp == null) return;
            using var dlg = new SaveFileDialog { Filter = "صورة PNG|*.png", FileName = "لقطة " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".png" };
            if (dlg.ShowDialog(this) == DialogResult.OK) bmp.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
        }

        /// <summary>
        /// ended is set first so the reader and reconnect loops stop acting. The peer gets Bye
        /// before the link is closed, and the note prompt is posted to the main form after the
        /// record is finished.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            ended = true;
            chat.DropOffers();
            if (link != null)
            {
                link.Send(Msg.Bye);
                link.Dispose();
            }
            if (record != null)
            {
                SessionLog.Finish(record);
                var finished = record;
                if (settings.AskSessionNote)
                    main?.BeginInvoke(new Action(() => main.AskSessionNote(finished)));
            }
            base.OnFormClosed(e);
        }
    }
}
