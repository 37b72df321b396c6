using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ObvaLix;

/// <summary>
/// The main window: this device's ID and the relay's status, connecting to another device, the
/// recent connections and, for agents, the open help requests. It is also what joins the rest:
/// the relay, the LAN listener, the address book, the tray and the other windows.
/// </summary>
public class MainForm : Form
{
    private readonly AppSettings settings;
    private readonly string screenshotPath;
    // All three stay null in screenshot mode: nothing connects or listens.
    private readonly RelayClient relay;
    private readonly HostListener listener;
    private readonly AddressBook book;
    private readonly NotifyIcon tray;
    private bool startHidden;
    private bool exiting;

    private readonly Label idLabel;
    private readonly RtlLabel nameLabel, statusLabel, said, helpSaid;
    private readonly TextBox target, password;
    private readonly ListView recent, requests;
    private readonly Panel helpPanel;

    public MainForm(AppSettings settings, string screenshotPath, bool background)
    {
        this.settings = settings;
        this.screenshotPath = screenshotPath;
        startHidden = background && screenshotPath == null;

        Theme.BeginLayout(this);
        Text = "دعم سنبلة";
        Icon = MakeIcon();
        Font = Theme.F(10f);
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        BackColor = Color.White;
        ClientSize = new Size(960, 600);
        MinimumSize = new Size(800, 540);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        var head = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.GreenDark };
        head.Paint += (_, e) =>
        {
            int S(float v) => Theme.S(head, v);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.DrawLogo(e.Graphics, new RectangleF(head.Width - S(62), S(14), S(46), S(46)));
            var fmt = TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.SingleLine;
            using var big = Theme.F(15f, FontStyle.Bold);
            using var small = Theme.F(9.5f);
            TextRenderer.DrawText(e.Graphics, "دعم سنبلة", big, new Rectangle(S(16), S(10), head.Width - S(90), S(32)), Color.White, fmt);
            TextRenderer.DrawText(e.Graphics, "الدعم والتحكم عن بُعد  •  الإصدار " + Updater.CurrentText, small,
                new Rectangle(S(16), S(44), head.Width - S(90), S(22)), Color.FromArgb(190, 225, 205), fmt);
        };

        // ── this device and the connect box, on the right ──────────
        var side = new Panel { Dock = DockStyle.Right, Width = 320, BackColor = Theme.GreenLight, Padding = new Padding(20, 14, 20, 10) };
        RtlLabel Caption(string text, bool bold = false) => new RtlLabel
        {
            Text = text, Dock = DockStyle.Top, Height = 26, BackColor = side.BackColor,
            Font = Theme.F(bold ? 10.5f : 9.5f, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = bold ? Theme.Text : Theme.Muted, TextAlign = ContentAlignment.MiddleRight,
        };
        Panel Gap(int h) => new Panel { Dock = DockStyle.Top, Height = h, BackColor = side.BackColor };
        // The ID is digits in groups: laid out left to right, or an RTL paragraph would reverse the groups.
        idLabel = new Label
        {
            Name = "id", Dock = DockStyle.Top, Height = 44, RightToLeft = RightToLeft.No, TextAlign = ContentAlignment.MiddleRight,
            Font = Theme.F(22f, FontStyle.Bold), ForeColor = Theme.GreenDark, BackColor = side.BackColor,
        };
        nameLabel = new RtlLabel { Dock = DockStyle.Top, Height = 24, BackColor = side.BackColor, ForeColor = Theme.Text };
        statusLabel = new RtlLabel { Name = "status", Dock = DockStyle.Top, Height = 44, BackColor = side.BackColor, Font = Theme.F(9.5f), TextAlign = ContentAlignment.TopRight };
        target = new TextBox
        {
            Name = "target", Dock = DockStyle.Top, RightToLeft = RightToLeft.No, TextAlign = HorizontalAlignment.Center,
            Font = Theme.F(13f), BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "123 456 789",
        };
        password = new TextBox
        {
            Name = "password", Dock = DockStyle.Top, RightToLeft = RightToLeft.No, UseSystemPasswordChar = true,
            BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "للوصول غير المراقب فقط",
        };
        var connect = new FlatButton
        {
            Name = "connect", Text = "اتصال", Dock = DockStyle.Top, Height = 44,
            BaseColor = Theme.Gold, HoverColor = Theme.GoldDark, TextColor = Theme.GreenDark,
        };
        said = new RtlLabel { Name = "said", Dock = DockStyle.Fill, BackColor = side.BackColor, Font = Theme.F(9.5f), TextAlign = ContentAlignment.TopRight };
        connect.Click += (_, _) => Connect(target.Text, password.Text, "");
        foreach (var box in new[] { target, password })
            box.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                connect.PerformClick();
            };
        // Docked to the top in reverse: the last added sits highest.
        side.Controls.AddRange(new Control[]
        {
            said, Gap(6), connect, Gap(10), password, Caption("كلمة المرور (اختيارية)"), target,
            Caption("رقم الجهاز الآخر، أو عنوانه على الشبكة (host:port)"), Caption("الاتصال بجهاز آخر", true), Gap(8),
            statusLabel, nameLabel, idLabel, Caption("رقم هذا الجهاز"),
        });

        // ── the recent connections and the open help requests ───────────
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 10, 16, 8), BackColor = Color.White };
        ListView List(string name, params (string Title, int Width)[] columns)
        {
            var l = new ListView
            {
                Name = name, Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
                HideSelection = false, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, Font = Theme.F(9.5f),
            };
            foreach (var (title, width) in columns) l.Columns.Add(title, width);
            return l;
        }
        recent = List("recent", ("الجهاز", 190), ("الرقم أو العنوان", 130), ("العميل", 120), ("آخر اتصال", 130));
        recent.DoubleClick += (_, _) =>
        {
            if (recent.SelectedItems.Count == 0) return;
            Open((RecentEntry)recent.SelectedItems[0].Tag, password.Text);
        };
        requests = List("requests", ("الوقت", 45), ("الجهاز", 115), ("الشركة", 80), ("المستخدم", 70), ("الهاتف", 75), ("المشكلة", 115), ("الحالة", 80));
        requests.DoubleClick += (_, _) => Take();
        var take = new FlatButton { Name = "take", Text = "استلام الطلب", Dock = DockStyle.Right, Width = 150 };
        take.Click += (_, _) => Take();
        helpSaid = new RtlLabel { Name = "helpSaid", Dock = DockStyle.Fill, Font = Theme.F(9.5f) };
        var helpBar = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(0, 4, 0, 0) };
        helpBar.Controls.Add(helpSaid);
        helpBar.Controls.Add(take);
        helpPanel = new Panel { Dock = DockStyle.Bottom, Height = 230, Visible = false, Padding = new Padding(0, 8, 0, 0) };
        var helpCaption = new RtlLabel { Text = "طلبات الدعم المفتوحة", Dock = DockStyle.Top, Height = 28, Font = Theme.F(10.5f, FontStyle.Bold), ForeColor = Theme.GreenDark };
        helpPanel.Controls.Add(requests);
        helpPanel.Controls.Add(helpBar);
        helpPanel.Controls.Add(helpCaption);
        var recentCaption = new RtlLabel { Text = "الاتصالات الأخيرة (نقرتان للاتصال)", Dock = DockStyle.Top, Height = 28, Font = Theme.F(10.5f, FontStyle.Bold), ForeColor = Theme.GreenDark };
        body.Controls.Add(recent);
        body.Controls.Add(helpPanel);
        body.Controls.Add(recentCaption);

        // ── the other windows ─────────────────────────────────────
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 10, 12, 0),
            BackColor = Color.White, WrapContents = false,
        };
        bottom.Paint += (_, e) => { using var pen = new Pen(Theme.Line); e.Graphics.DrawLine(pen, 0, 0, bottom.Width, 0); };
        void AddButton(string text, Action click)
        {
            var b = new FlatButton { Text = text, Size = new Size(150, 38), Outline = true, Margin = new Padding(6, 0, 6, 0) };
            b.Click += (_, _) => click();
            bottom.Controls.Add(b);
        }
        AddButton("طلب دعم فني", () => OpenHelpRequest("", ""));
        AddButton("دفتر العملاء", OpenBook);
        AddButton("الإعدادات", OpenSettings);
        AddButton("عن البرنامج", () => AboutForm.Open(this));

        Controls.Add(body);
        Controls.Add(side);
        Controls.Add(bottom);
        Controls.Add(head);
        Theme.EndLayout(this);
        KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.F1) return;
            e.SuppressKeyPress = true;
            Shortcuts.Show(this, 0);
        };

        if (screenshotPath == null)
        {
            listener = new HostListener(settings, Post);
            relay = new RelayClient(settings, listener);
            listener.Relay = relay;
            book = new AddressBook(settings, relay) { Post = Post };
            relay.StatusChanged += () => Post(() =>
            {
                ShowDevice();
                if (waiting == null || !relay.Online && relay.Error == null) return;
                var cmd = waiting;
                waiting = null;
                HandleCommand(cmd);
            });
            relay.HelpReceived += r => Post(() => OnHelpReceived(r));
            relay.HelpGone += (req, why) => Post(() => OnHelpGone(req, why));
            relay.HelpTaken += (req, agent) => Post(() => OnHelpTaken(req, agent));
            relay.UpdateOffered += m => Post(() => Updater.TakeOffer(m, () => RelayClient.OpenDownload(settings), ExitForRestart));

            var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
            menu.Items.Add("فتح دعم سنبلة", null, (_, _) => ShowMain());
            menu.Items.Add("خروج", null, (_, _) => { exiting = true; Close(); });
            tray = new NotifyIcon { Icon = Icon, Text = "دعم سنبلة", ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += (_, _) => ShowMain();
        }
        ShowDevice();
        ShowRecent();
    }

    public static Icon MakeIcon() => Compat.AppIcon();

    /// <summary>On the UI thread, for the relay's and the listener's threads; dropped once the
    /// window is gone.</summary>
    private void Post(Action a)
    {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }
        catch (InvalidOperationException) { }
    }

    // The relay starts once there is a handle to post its events to (with `background` the
    // window gets one without being shown).
    private bool started;
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (started || relay == null) return;
        started = true;
        listener.FollowSettings();
        relay.Start();
    }

    protected override void SetVisibleCore(bool value)
    {
        if (startHidden)
        {
            startHidden = false;
            if (!IsHandleCreated) CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    protected override bool ShowWithoutActivation => screenshotPath != null;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (screenshotPath == null) { target.Focus(); return; }
        Native.SetWindowPos(Handle, Native.HWND_BOTTOM, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        // Saved once the first paint is through; the window closes whatever happens, so that
        // Application.Run returns.
        var once = new Timer { Interval = 400 };
        once.Tick += (_, _) =>
        {
            once.Dispose();
            try { Update(); Screenshot.Save(this, screenshotPath); }
            catch { }
            Close();
        };
        once.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // With KeepRunningInTray, closing the window only hides it; the tray's "exit" ends it.
        if (!exiting && tray != null && settings.KeepRunningInTray && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        exiting = true;
        listener?.Stop();
        relay?.Stop();
        if (tray != null) { tray.Visible = false; tray.Dispose(); }
        base.OnFormClosed(e);
    }

    private void ShowMain()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>This device's ID, name and the relay's status, as they are now.</summary>
    private void ShowDevice()
    {
        idLabel.Text = AppSettings.FormatId(settings.Id);
        nameLabel.Text = "اسم الجهاز: " + settings.DisplayName;
        bool online = relay?.Online == true;
        statusLabel.ForeColor = online ? Theme.Green : relay?.Error != null ? Theme.Red : Theme.Muted;
        statusLabel.Text = "●  " + (
            online ? "متصل بخادم سنبلة" + (relay.AgentName != null ? "  •  موظف الدعم: " + relay.AgentName : "")
            : !settings.UseRelay ? "الاتصال بخادم سنبلة متوقف"
            : relay?.Error ?? (string.IsNullOrWhiteSpace(settings.RelayServer)
                ? "لم يُحدَّد عنوان خادم سنبلة" : "جارٍ الاتصال بخادم سنبلة…"));
        helpPanel.Visible = relay?.AgentName != null || requests.Items.Count > 0;
    }

    // ── connecting ───────────────────────────────────────────────

    /// <summary>What the connect box takes: an ID (nine digits, spaces allowed) or a LAN address,
    /// host or host:port (7070 by default). Null with the reason otherwise.</summary>
    internal static RecentEntry ParseTarget(string text, out string error)
    {
        error = null;
        var t = (text ?? "").Trim();
        if (t.Length == 0) { error = "اكتب رقم الجهاز الآخر (كما يظهر عليه) أو عنوانه أولاً."; return null; }
        var digits = new string(t.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (digits.All(char.IsDigit))
        {
            if (digits.Length == 9) return new RecentEntry { Id = digits };
            error = "رقم الجهاز تسعة أرقام، كما يظهر في «دعم سنبلة» على الجهاز الآخر.";
            return null;
        }
        var host = t;
        var port = 7070;
        var colon = t.LastIndexOf(':');
        if (colon > 0 && t.IndexOf(':') == colon)
        {
            host = t.Substring(0, colon);
            if (!int.TryParse(t.Substring(colon + 1), out port) || port < 1 || port > 65535)
            {
                error = "المنفذ بعد «:» رقم بين 1 و65535، مثل 192.168.1.20:7070.";
                return null;
            }
        }
        if (host.Length == 0 || host.Any(c => char.IsWhiteSpace(c) || c == '/' || c == '\\'))
        {
            error = "لا يبدو هذا رقماً ولا عنواناً. اكتب الرقم التساعي أو عنوان الجهاز مثل 192.168.1.20:7070.";
            return null;
        }
        return new RecentEntry { Host = host, Port = port };
    }

    /// <summary>The connect box's job, and --connect's: a session window to that ID or address.</summary>
    private void Connect(string text, string pw, string customer)
    {
        var entry = ParseTarget(text, out var error);
        if (entry == null)
        {
            target.Text = text ?? "";
            Say(error);
            return;
        }
        // A device already in the list keeps its name until the session tells the new one.
        var known = Find(entry);
        if (known != null) { entry.Name = known.Name; entry.Alias = known.Alias; entry.Customer = known.Customer; }
        if (!string.IsNullOrWhiteSpace(customer)) entry.Customer = customer.Trim();
        Open(entry, pw);
    }

    private void Open(RecentEntry entry, string pw)
    {
        Say("");
        new SessionForm(settings, entry, pw ?? "", this).Show();
    }

    private void Say(string text)
    {
        said.ForeColor = Theme.Red;
        said.Text = text;
    }

    public void ConnectBook(BookEntry e)
    {
        var entry = ParseTarget(e.DeviceId, out var error);
        if (entry == null) { MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign); return; }
        entry.Name = e.Name;
        entry.Customer = e.Customer;
        Open(entry, e.Password);
    }

    // ── recent connections ──────────────────────────────────────

    private RecentEntry Find(RecentEntry e) => settings.Recent.FirstOrDefault(r =>
        e.Id != "" ? r.Id == e.Id : r.Id == "" && string.Equals(r.Host, e.Host, StringComparison.OrdinalIgnoreCase) && r.Port == e.Port);

    /// <summary>SessionForm's word that a session opened: added or updated (by ID, else by host and
    /// port), used now, and saved.</summary>
    public void Remember(RecentEntry e)
    {
        var known = Find(e);
        if (known == null) { known = e; settings.Recent.Add(e); }
        else if (!ReferenceEquals(known, e))
        {
            if (!string.IsNullOrEmpty(e.Name)) known.Name = e.Name;
            if (!string.IsNullOrEmpty(e.Customer)) known.Customer = e.Customer;
        }
        known.LastUsed = DateTime.Now;
        settings.Recent = settings.Recent.OrderByDescending(r => r.LastUsed).Take(100).ToList();
        settings.Save();
        ShowRecent();
    }

    /// <summary>An address in right-to-left text: the mark keeps its parts in their order, which an
    /// RTL paragraph would reverse.</summary>
    private static string Ltr(string text) => "\u200E" + text;

    private void ShowRecent()
    {
        recent.BeginUpdate();
        recent.Items.Clear();
        foreach (var r in settings.Recent.OrderByDescending(r => r.LastUsed))
            recent.Items.Add(new ListViewItem(new[]
            {
                string.IsNullOrEmpty(r.Shown) ? "—" : r.Shown, r.Id != "" ? AppSettings.FormatId(r.Id) : Ltr(r.Host + ":" + r.Port),
                r.Customer, r.LastUsed.ToString("yyyy/MM/dd HH:mm"),
            }) { Tag = r });
        recent.EndUpdate();
    }

    // ── the other windows ─────────────────────────────────────────

    private void OpenSettings()
    {
        var token = settings.AgentToken;
        using var f = new SettingsForm(settings);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The relay registers again with the new name and key; the book is sealed with the key.
        relay?.Reconnect();
        if (settings.AgentToken != token) book?.KeyChanged();
        listener?.FollowSettings();
        ShowDevice();
    }

    private void OpenBook()
    {
        var open = Application.OpenForms.OfType<AddressBookForm>().FirstOrDefault();
        if (open != null) { open.Activate(); return; }
        if (book != null) new AddressBookForm(book, this).Show(this);
    }

    private void OpenHelpRequest(string customer, string message) =>
        new HelpRequestForm(settings, relay, customer ?? "", message ?? "").Show();

    /// <summary>A --connect by ID that came before the relay client's first answer: the relay
    /// must know this device first. It runs once the relay is online, or has said why not.</summary>
    private Dictionary<string, string> waiting;

    public void HandleCommand(Dictionary<string, string> cmd)
    {
        // A second launch applies these to its own settings too, but this copy's are the ones it
        // saves. Profile, autostart and elevated-from stay Program's.
        if (cmd.TryGetValue("name", out var name) && !string.IsNullOrWhiteSpace(name)) settings.DisplayName = name;
        if (cmd.TryGetValue("relay", out var server) && !string.IsNullOrWhiteSpace(server)) (settings.RelayServer, settings.UseRelay) = (server, true);
        if (cmd.TryGetValue("relay-key", out var key)) settings.AgentToken = key;
        if (cmd.TryGetValue("app-info", out var info)) settings.AppInfo = info;
        settings.Save();
        cmd.TryGetValue("customer", out var customer);
        if (cmd.TryGetValue("connect", out var to))
        {
            if (relay != null && settings.UseRelay && !relay.Online && relay.Error == null && ParseTarget(to, out _)?.Id.Length > 0)
            {
                waiting = cmd;
                return;
            }
            cmd.TryGetValue("password", out var pw);
            Connect(to, pw, customer);
            if (said.Text != "") ShowMain();
        }
        else if (cmd.TryGetValue("help-request", out var message))
            OpenHelpRequest(customer, message);
        else if (!cmd.ContainsKey("background"))
            ShowMain();
    }

    public void AskSessionNote(SessionRecord r)
    {
        if (!exiting) new SessionNoteForm(r).Show();
    }

    /// <summary>Every window closes and Application.Run returns, without hiding in the tray, so
    /// that the copy just started takes over.</summary>
    public void ExitForRestart()
    {
        exiting = true;
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != this).ToList())
            try { f.Close(); } catch { }
        Close();
    }

    // ── the agents' open help requests ─────────────────────────────

    private ListViewItem Item(string req) => requests.Items.Cast<ListViewItem>().FirstOrDefault(i => ((HelpRequest)i.Tag).RequestId == req);

    /// <summary>The relay's REQUEST: a customer asks for help (listed newest first).</summary>
    internal void OnHelpReceived(HelpRequest r)
    {
        Item(r.RequestId)?.Remove();
        requests.Items.Insert(0, new ListViewItem(new[]
        {
            r.At.ToString("HH:mm"), (string.IsNullOrEmpty(r.Name) ? "" : r.Name + " • ") + AppSettings.FormatId(r.Id),
            r.Company, r.User, r.Phone, r.Message, "بانتظار من يستلمه",
        }) { Tag = r, ToolTipText = r.Message });
        ShowDevice();
    }

    /// <summary>The relay's TAKEN: an agent took a request. For the customer who asked, it is
    /// kept with the settings; in the agents' list, the request shows who took it.</summary>
    internal void OnHelpTaken(string req, string agent)
    {
        if (!string.IsNullOrEmpty(req) && req == settings.OpenRequestId)
        {
            settings.OpenRequestTakenBy = agent;
            settings.OpenRequestTakenAt = DateTime.Now;
            settings.Save();
        }
        var item = Item(req);
        if (item == null) return;
        ((HelpRequest)item.Tag).TakenBy = agent;
        item.SubItems[6].Text = "استلمه " + agent;
        item.ForeColor = Theme.Muted;
    }

    /// <summary>The relay's GONE: cancelled by the customer, or done.</summary>
    internal void OnHelpGone(string req, string why)
    {
        Item(req)?.Remove();
        if (requests.Items.Count == 0) SayHelp("", Theme.Muted);
        ShowDevice();
    }

    /// <summary>"Take": the relay gives the request to this agent alone and names the device;
    /// the session then opens without the customer being asked.</summary>
    private async void Take()
    {
        if (requests.SelectedItems.Count == 0) { SayHelp("اختر طلباً من القائمة أولاً.", Theme.Red); return; }
        var r = (HelpRequest)requests.SelectedItems[0].Tag;
        SayHelp("جارٍ استلام الطلب…", Theme.Muted);
        try
        {
            var device = await relay.TakeAsync(r.RequestId);
            Item(r.RequestId)?.Remove();
            SayHelp("", Theme.Muted);
            var customer = new[] { r.Company, r.LicenceCustomer, r.User }.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? "";
            var f = new SessionForm(settings, new RecentEntry { Id = device, Name = r.Name, Customer = customer }, "", this)
            {
                AssistRequest = r.RequestId, HelpMessage = r.Message,
            };
            f.FormClosed += (_, _) => relay.Done(r.RequestId);
            f.Show();
        }
        catch (Exception ex) { SayHelp(ex.Message, Theme.Red); }
    }

    private void SayHelp(string text, Color color)
    {
        helpSaid.ForeColor = color;
        helpSaid.Text = text;
    }
}
