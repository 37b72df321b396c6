using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaLix;

/// <summary>
/// Takes the connections that want to see this screen, from the LAN port and from the relay,
/// and decides who gets in: a resumed session, the agent of our own help request, the
/// unattended password, or the owner's answer in AcceptForm.
/// </summary>
public sealed class HostListener
{
    /// <summary>How long a session whose network dropped can be resumed without asking again.</summary>
    public static TimeSpan ResumeWindow { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>For HostSessionForm, which cancels the help request on the relay.</summary>
    public RelayClient Relay { get; set; }

    private readonly AppSettings settings;
    private readonly Action<Action> ui;
    private TcpListener lan;
    private int lanPort;
    /// <summary>Every session that can still be resumed, live or dropped, by its resume token.</summary>
    internal readonly Dictionary<string, HostSession> sessions = new Dictionary<string, HostSession>();

    public HostListener(AppSettings settings, Action<Action> ui)
    {
        this.settings = settings;
        this.ui = ui;
    }

    /// <summary>Opens or closes the LAN port to match settings.AllowLan and settings.Port.</summary>
    public void FollowSettings()
    {
        lock (sessions)
        {
            if (lan != null && (!settings.AllowLan || lanPort != settings.Port)) StopLan();
            if (lan != null || !settings.AllowLan) return;
            try
            {
                var l = new TcpListener(IPAddress.Any, settings.Port);
                l.Start();
                (lan, lanPort) = (l, settings.Port);
                new Thread(() => AcceptLoop(l)) { IsBackground = true, Name = "lan" }.Start();
            }
            catch { } // the port is taken: LAN stays off until the next change
        }
    }

    private void AcceptLoop(TcpListener l)
    {
        while (true)
        {
            TcpClient c;
            try { c = l.AcceptTcpClient(); }
            catch { return; } // stopped
            c.NoDelay = true;
            var from = (c.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";
            HandleIncoming(new Link(c.GetStream(), c, from));
        }
    }

    private void StopLan()
    {
        try { lan?.Stop(); } catch { }
        lan = null;
    }

    public void Stop()
    {
        lock (sessions)
        {
            StopLan();
            sessions.Clear();
        }
    }

    /// <summary>Runs the whole admission on a thread of its own, so the caller (the LAN loop, the
    /// relay) goes on at once.</summary>
    public void HandleIncoming(Link link) =>
        new Thread(() => Admit(link)) { IsBackground = true, Name = "incoming" }.Start();

    private void Admit(Link link)
    {
        try
        {
            if (!link.SecureAsHost(settings.IdentityPrivate)) { link.Dispose(); return; }
            HelloInfo hello;
            using (new Timer(_ => link.Dispose(), null, 15_000, Timeout.Infinite))
            {
                var m = link.Read();
                if (m?.Type != Msg.Hello) { link.Dispose(); return; }
                hello = Protocol.FromJson<HelloInfo>(m.Value.Payload) ?? new HelloInfo();
            }
            if (!string.IsNullOrEmpty(link.VerifiedPeerId) && hello.Id != link.VerifiedPeerId)
            {
                Deny(link, "عرّف الجهاز المتصل نفسه برقم غير الذي تحقّق منه الخادم، فرُفض الاتصال.");
                return;
            }

            var info = Defaults();
            var resumed = Resume(hello);
            if (resumed != null)
            {
                (info.AllowControl, info.AllowFiles, info.AllowClipboard) = (resumed.AllowControl, resumed.AllowFiles, resumed.AllowClipboard);
                (info.Unattended, info.Assisted) = (resumed.Unattended, resumed.Assisted);
            }
            else if (link.Assist != null && !string.IsNullOrEmpty(settings.OpenRequestId) && link.Assist.RequestId == settings.OpenRequestId)
                info.Assisted = true;
            else if (!string.IsNullOrEmpty(hello.Password))
            {
                if (string.IsNullOrEmpty(settings.UnattendedPassword))
                {
                    Deny(link, "الوصول غير المراقب غير مفعّل على هذا الجهاز، فلا تُقبل كلمة مرور. اتصل دونها ليقبل صاحب الجهاز.");
                    return;
                }
                if (!Compat.FixedTimeEquals(hello.Password, settings.UnattendedPassword))
                {
                    Deny(link, "كلمة مرور الوصول غير المراقب غير صحيحة.");
                    return;
                }
                info.Unattended = true;
            }
            else
            {
                var answer = Ask(hello, link);
                if (answer == null)
                {
                    Deny(link, "لم يقبل صاحب الجهاز الاتصال.");
                    return;
                }
                (info.AllowControl, info.AllowFiles, info.AllowClipboard) = (answer.AllowControl, answer.AllowFiles, answer.AllowClipboard);
            }
            Start(link, hello, info, resumed != null);
        }
        catch { link.Dispose(); }
    }

    private AcceptInfo Defaults() => new AcceptInfo
    {
        AllowControl = settings.AllowControlByDefault,
        AllowFiles = settings.AllowFilesByDefault,
        AllowClipboard = settings.AllowClipboardByDefault,
        Id = settings.Id,
        Name = settings.DisplayName,
        Version = Updater.CurrentText,
        ResumeToken = Convert.ToBase64String(Compat.RandomBytes(18)),
    };

    /// <summary>The session this Hello resumes: the same peer, with its token, dropped less than
    /// ResumeWindow ago (or not yet noticed as dropped here, which it then is).</summary>
    private HostSession Resume(HelloInfo hello)
    {
        if (string.IsNullOrEmpty(hello.Resume)) return null;
        lock (sessions)
        {
            Prune();
            if (!sessions.TryGetValue(hello.Resume, out var old) || old.Peer.Id != hello.Id) return null;
            sessions.Remove(hello.Resume);
            old.Link.Dispose();
            return old;
        }
    }

    private void Prune()
    {
        var now = Compat.Tick64;
        foreach (var k in sessions.Where(p => p.Value.DroppedAt != 0 && now - p.Value.DroppedAt > ResumeWindow.TotalMilliseconds)
                     .Select(p => p.Key).ToList())
            sessions.Remove(k);
    }

    internal void Forget(HostSession s)
    {
        lock (sessions) sessions.Remove(s.Token);
    }

    /// <summary>AcceptForm on the UI thread, waited for here; null when refused or unanswered
    /// (the form closes itself after 60 s).</summary>
    private AcceptInfo Ask(HelloInfo hello, Link link)
    {
        var answer = new TaskCompletionSource<AcceptInfo>();
        ui(() =>
        {
            try
            {
                var f = new AcceptForm(hello, link, settings);
                f.FormClosed += (_, _) => answer.TrySetResult(f.Result);
                f.Show();
            }
            catch { answer.TrySetResult(null); }
        });
        return answer.Task.Wait(TimeSpan.FromSeconds(75)) ? answer.Task.Result : null;
    }

    private static void Deny(Link link, string why)
    {
        link.Send(Msg.Deny, Protocol.Text(why));
        link.Dispose();
    }

    private void Start(Link link, HelloInfo hello, AcceptInfo info, bool resumed)
    {
        var session = new HostSession(this, link, hello, info, settings, resumed);
        lock (sessions) sessions[info.ResumeToken] = session;
        if (!link.Send(Msg.Accept, Protocol.Json(info))) { Forget(session); link.Dispose(); return; }
        link.MaxFrame = 128 * 1024 * 1024;
        // An older viewer sends no keep-alive, and would be cut off as silent.
        link.KeepAlive(Protocol.AtLeast(hello.Version, "1.0.18"), 20000);
        ui(() =>
        {
            try
            {
                new HostSessionForm(session, settings, Relay).Show();
                session.Start();
            }
            catch { session.Stop(); }
        });
    }
}
