using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObvaLix.Tests;

/// <summary>Alone: these tests open session windows and set AppSettings.Profile, which other
/// classes' tests look at.</summary>
[CollectionDefinition("host", DisableParallelization = true)]
public class HostCollection { }

/// <summary>The host's jobs, through HostListener.HandleIncoming with a viewer link that does
/// what SessionForm does: secure, Hello, read and ack.</summary>
[Collection("host")]
public class HostTests : IDisposable
{
    private readonly AppSettings settings;
    private readonly HostListener host;

    public HostTests()
    {
        // A fresh profile for each test, so settings one test sets do not reach the next.
        AppSettings.Profile = "host-" + Guid.NewGuid().ToString("N");
        settings = AppSettings.Load();
        // As MainForm's BeginInvoke: later, on the UI thread. A thread of its own keeps the thread
        // pool, which the tests of other classes block on, out of it.
        host = new HostListener(settings, a => new Thread(() => Ui.Run(a)).Start());
    }

    public void Dispose()
    {
        host.Stop();
        // Only the host's own windows and those tagged "host-test" are closed, so forms that other
        // test classes opened stay up.
        Ui.Run(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f is HostSessionForm or AcceptForm || f.Tag as string == "host-test").ToList()) f.Close(); });
    }

    private static HelloInfo Hello(string password = "", string resume = "", string id = "111222333") => new HelloInfo
    {
        Id = id, Name = "جهاز الفني", Password = password, Resume = resume,
        Version = Updater.CurrentText, FrameAcks = true, Tiles = true,
    };

    private Link Connect(HelloInfo hello, Action<Link> asRelay = null)
    {
        // Port 0 lets the system pick a free port. The listener is stopped once it has taken its
        // one connection.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, Port(listener));
        var socket = listener.AcceptTcpClient();
        listener.Stop();
        var (viewer, incoming) = (new Link(client.GetStream(), client, "127.0.0.1"), new Link(socket.GetStream(), socket, "127.0.0.1"));
        // The relay's marks (Assist, VerifiedPeerId, VerifiedAgent) are set before HandleIncoming,
        // so they are in place when the host reads them.
        asRelay?.Invoke(incoming);
        host.HandleIncoming(incoming);
        // The viewer takes any host key; key checks are covered in LinkTests.
        Assert.True(viewer.SecureAsViewer(_ => true));
        viewer.Send(Msg.Hello, Protocol.Json(hello));
        return viewer;
    }

    private static int Port(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;

    /// <summary>The next message of one of the types, acking pictures as SessionForm does.</summary>
    private static (Msg Type, byte[] Payload) Next(Link viewer, params Msg[] types)
    {
        // After 15 seconds the link is disposed, which ends Read with null. A message that never
        // comes then fails the test instead of hanging it.
        using var limit = new System.Threading.Timer(_ => viewer.Dispose(), null, 15_000, Timeout.Infinite);
        while (viewer.Read() is { } m)
        {
            // Every picture is acked, even one the caller is not waiting for, as a viewer that
            // sent FrameAcks in its Hello would do.
            if (m.Type is Msg.Frame or Msg.Tiles) viewer.Send(Msg.FrameAck);
            if (types.Contains(m.Type)) return m;
        }
        throw new Xunit.Sdk.XunitException("the link closed while waiting for " + string.Join(", ", types));
    }

    private static AcceptInfo Accepted(Link viewer) => Protocol.FromJson<AcceptInfo>(Answer(viewer, Msg.Accept));
    private static string Denied(Link viewer) => Protocol.Text(Answer(viewer, Msg.Deny));

    private static byte[] Answer(Link viewer, Msg expected)
    {
        var m = Next(viewer, Msg.Accept, Msg.Deny);
        // On a wrong answer the failure shows the payload text, such as a denial's reason.
        Assert.True(m.Type == expected, m.Type + ": " + Protocol.Text(m.Payload));
        return m.Payload;
    }

    private static T Open<T>() where T : Form
    {
        Ui.WaitFor(() => Application.OpenForms.OfType<T>().Any(), typeof(T).Name);
        return Ui.Run(() => Application.OpenForms.OfType<T>().First());
    }

    private static void WaitClosed<T>() where T : Form => Ui.WaitFor(() => !Application.OpenForms.OfType<T>().Any(), typeof(T).Name + " to close");

    private HostSession Live()
    {
        Open<HostSessionForm>();
        // Closed sessions may still be listed, so exactly one open link is expected.
        lock (host.sessions) return host.sessions.Values.Single(s => !s.Link.Closed);
    }

    private (Link Viewer, AcceptInfo Accept) Unattended()
    {
        settings.UnattendedPassword = "pw-123";
        var viewer = Connect(Hello("pw-123"));
        return (viewer, Accepted(viewer));
    }

    /// <summary>The owner closes AcceptForm (as the 60-second countdown does): the viewer is denied.</summary>
    private static string Refuse(Link viewer)
    {
        var f = Open<AcceptForm>();
        Ui.Run(() => f.Close());
        return Denied(viewer);
    }

    [Fact]
    public void UnattendedPasswordOpensTheSessionAndTheScreenFollows()
    {
        var (viewer, accept) = Unattended();
        Assert.True(accept.Unattended);
        Assert.Equal(settings.Id, accept.Id);
        Assert.NotEmpty(accept.ResumeToken);
        Assert.True(Live().Unattended);
        Assert.Empty(Ui.Run(() => Application.OpenForms.OfType<AcceptForm>().ToList()));

        var frame = Next(viewer, Msg.Frame).Payload;
        var bounds = Ui.Run(() => Screen.PrimaryScreen.Bounds);
        // The frame starts with width and height as two Int32 values, then the image. For a
        // 1920×1080 screen, bytes 0–3 hold 1920 and bytes 4–7 hold 1080.
        Assert.Equal(bounds.Size, new Size(BitConverter.ToInt32(frame, 0), BitConverter.ToInt32(frame, 4)));
        using (var picture = new Bitmap(new MemoryStream(frame, 8, frame.Length - 8))) Assert.Equal(bounds.Size, picture.Size);

        // A change on the screen comes as the tiles that changed.
        Ui.Run(() => new Form { Tag = "host-test", BackColor = Color.Magenta, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(0, 0, 300, 300) }.Show());
        var (screen, image, parts) = TileFrame.Read(Next(viewer, Msg.Tiles).Payload);
        Assert.Equal(bounds.Size, image);
        Assert.NotEmpty(parts);
        // Only changed tiles are sent, so their area together is less than the whole screen.
        Assert.True(parts.Sum(p => p.Item1.Width * p.Item1.Height) < bounds.Width * bounds.Height);
        // A part whose width runs past the integer range is outside the picture too.
        Assert.Throws<InvalidDataException>(() => TileFrame.Read(TileFrame.Write(bounds.Size, image, [(new Rectangle(8, 0, int.MaxValue, 8), new byte[1])])));

        // The agent ends it: the host's window closes.
        viewer.Send(Msg.Bye);
        WaitClosed<HostSessionForm>();
    }

    [Fact]
    public void OwnHelpRequestGetsInAndWrongPasswordsAndForeignIdsAreDenied()
    {
        settings.OpenRequestId = "req-7";
        var assisted = Connect(Hello(), l => l.Assist = new AssistInfo { RequestId = "req-7", AgentName = "سارة" });
        Assert.True(Accepted(assisted).Assisted);
        assisted.Send(Msg.Bye);
        WaitClosed<HostSessionForm>();

        // A password while unattended access is off, a wrong one, and a Hello that names
        // another ID than the relay checked: each denied with a reason, nobody is asked.
        Assert.NotEmpty(Denied(Connect(Hello("guess"))));
        settings.UnattendedPassword = "right-one";
        Assert.NotEmpty(Denied(Connect(Hello("right-on"))));
        // The Hello names 999888777, but the relay verified 111222333.
        Assert.NotEmpty(Denied(Connect(Hello("right-one", id: "999888777"), l => l.VerifiedPeerId = "111222333")));
        Assert.Empty(Ui.Run(() => Application.OpenForms.OfType<AcceptForm>().ToList()));
    }

    [Fact]
    public void OwnerAnswersInAcceptFormAndEndingForgetsTheSession()
    {
        // A plain Hello with no password or token goes to the owner through AcceptForm.
        Assert.NotEmpty(Refuse(Connect(Hello())));

        // A caller the relay verified may be accepted at once; the rights are the form's.
        settings.AllowFilesByDefault = false;
        var viewer = Connect(Hello(), l => l.VerifiedAgent = "سارة");
        var f = Open<AcceptForm>();
        Ui.Run(() => f.Controls.OfType<FlatButton>().Single(b => b.Text == "قبول").PerformClick());
        var accept = Accepted(viewer);
        // Control comes on by default; files follow AllowFilesByDefault, set off above.
        Assert.Equal((true, false), (accept.AllowControl, accept.AllowFiles));
        Assert.True(Live().VerifiedAgent);

        // The owner ends it: Bye, and its token resumes nothing.
        Ui.Run(() => Application.OpenForms.OfType<HostSessionForm>().Single().Close());
        Next(viewer, Msg.Bye);
        // A token resumes nothing after the owner ends the session, so the owner is asked again.
        Assert.NotEmpty(Refuse(Connect(Hello(resume: accept.ResumeToken))));
    }

    [Fact]
    public void DroppedSessionResumesWithoutAskingOnlyForItsPeerWithinTheWindow()
    {
        var (first, before) = Unattended();
        var token = before.ResumeToken;
        Live().AllowFiles = false;
        // Dispose without Bye looks to the host like a dropped network.
        first.Dispose(); // the network drops: no Bye
        WaitClosed<HostSessionForm>();

        var again = Connect(Hello(resume: token));
        var accept = Accepted(again);
        // The resumed session keeps the old one's rights, including the AllowFiles the owner
        // turned off.
        Assert.Equal((true, false), (accept.Unattended, accept.AllowFiles));
        // Each resume hands out a new token.
        Assert.NotEqual(token, accept.ResumeToken);
        Assert.True(Live().Resumed);
        again.Dispose();
        WaitClosed<HostSessionForm>();

        // Another device with the token is asked about; so is the same one after the window.
        Assert.NotEmpty(Refuse(Connect(Hello(resume: accept.ResumeToken, id: "444555666"))));
        // ResumeWindow is static. It is shrunk here and put back in finally, or later tests would
        // run with 200 ms. The collection runs alone, so no other test sees the change.
        var window = HostListener.ResumeWindow;
        HostListener.ResumeWindow = TimeSpan.FromMilliseconds(200);
        try
        {
            // 500 ms is well past the 200 ms window.
            Thread.Sleep(500);
            Assert.NotEmpty(Refuse(Connect(Hello(resume: accept.ResumeToken))));
        }
        finally { HostListener.ResumeWindow = window; }
    }

    /// <summary>
    /// 14 bytes: the action, a zero byte, x and y as floats, then an Int32 0.
    /// </summary>
    private static byte[] Mouse(byte action, float x, float y) => Crypto.Concat(new[] { action, (byte)0 }, BitConverter.GetBytes(x), BitConverter.GetBytes(y), BitConverter.GetBytes(0));

    /// <summary>
    /// 5 bytes: the virtual key as an Int32, then 1 for down or 0 for up.
    /// </summary>
    private static byte[] Key(int vk, bool down) => Crypto.Concat(BitConverter.GetBytes(vk), new[] { (byte)(down ? 1 : 0) });

    private static InputStats Stats(Link viewer, int received)
    {
        InputStats st;
        // A stats message may be sent before every input is counted, so reading goes on until
        // Received reaches the count.
        do st = Protocol.FromJson<InputStats>(Next(viewer, Msg.InputStats).Payload); while (st.Received < received);
        return st;
    }

    [Fact]
    public void ControlIsAppliedAndCountedThenRefusedOnceUnticked()
    {
        var (viewer, _) = Unattended();
        var session = Live();
        viewer.Send(Msg.Mouse, Mouse(1, 0.5f, 0.5f));
        viewer.Send(Msg.Mouse, Mouse(2, 0.5f, 0.5f));
        viewer.Send(Msg.Key, Key(0x41, true));
        viewer.Send(Msg.Key, Key(0x41, false));
        viewer.Send(Msg.Key, Key(0xFF, true)); // the viewer's own shortcut: arrives, is not applied
        var st = Stats(viewer, 5);
        // 0xFF arrives but is neither applied nor refused: 5 received, 4 applied.
        Assert.Equal((5, 4, 0, 0, 0), (st.Received, st.Applied, st.Refused, st.Failed, st.Yielded));
        Assert.True(st.Allowed);
        Assert.True(session.AgentPointerActive);

        var form = Open<HostSessionForm>();
        Ui.Run(() => form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<CheckBox>()).Single(c => c.Text == "السماح بالتحكم").Checked = false);
        // Unticking the box sends Rights to the viewer before any more input is judged.
        Assert.False(Protocol.FromJson<AcceptInfo>(Next(viewer, Msg.Rights).Payload).AllowControl);
        viewer.Send(Msg.Mouse, Mouse(0, 0.1f, 0.1f));
        st = Stats(viewer, 6);
        Assert.Equal((6, 4, 1), (st.Received, st.Applied, st.Refused));
        Assert.False(st.Allowed);
    }

    [Fact]
    public void ChatFilesAndClipboardGoBothWaysOnlyWhileAllowed()
    {
        var (viewer, _) = Unattended();
        var s = Live();
        var got = new BlockingCollection<string>();
        s.ChatReceived += t => got.Add("chat:" + t);
        s.FileReceived += p => got.Add("file:" + p);
        s.ClipboardReceived += t => got.Add("clip:" + t);
        string Got() => got.TryTake(out var t, 10_000) ? t : "nothing";

        viewer.Send(Msg.Chat, Protocol.Text("مرحبا"));
        Assert.Equal("chat:مرحبا", Got());
        var data = new byte[] { 1, 2, 3, 250 };
        viewer.Send(Msg.File, Protocol.FilePayload("../تقرير.bin", data));
        // Drops the "file:" prefix.
        var saved = Got().Substring(5);
        // The "../" is dropped, so the file lands directly in the downloads folder.
        Assert.Equal(Path.Combine(Protocol.DownloadsFolder, "تقرير.bin"), saved);
        Assert.Equal(data, File.ReadAllBytes(saved));
        // The same name again, sent with backslashes: saved beside it, the first kept.
        viewer.Send(Msg.File, Protocol.FilePayload(@"..\تقرير.bin", new byte[] { 9 }));
        // A name that is taken gets " (2)" before the extension.
        Assert.Equal("file:" + Path.Combine(Protocol.DownloadsFolder, "تقرير (2).bin"), Got());
        Assert.Equal(data, File.ReadAllBytes(saved));
        viewer.Send(Msg.Clipboard, Protocol.Text("نص منسوخ"));
        Assert.Equal("clip:نص منسوخ", Got());

        s.Chat("أهلاً");
        Assert.Equal("أهلاً", Protocol.Text(Next(viewer, Msg.Chat).Payload));
        s.SendFile(saved);
        var (name, sent) = Protocol.ReadFile(Next(viewer, Msg.File).Payload);
        Assert.Equal("تقرير.bin", name);
        Assert.Equal(data, sent);
        s.SendClipboard("من العميل");
        Assert.Equal("من العميل", Protocol.Text(Next(viewer, Msg.Clipboard).Payload));

        // With files and clipboard off, neither comes in and no file goes out; chat still does.
        s.AllowFiles = s.AllowClipboard = false;
        Assert.Throws<InvalidOperationException>(() => s.SendFile(saved));
        viewer.Send(Msg.File, Protocol.FilePayload("b.bin", data));
        viewer.Send(Msg.Clipboard, Protocol.Text("لا"));
        // The link keeps order, so the next thing received being this chat shows that the file and
        // the clipboard before it raised nothing.
        viewer.Send(Msg.Chat, Protocol.Text("بعد"));
        Assert.Equal("chat:بعد", Got());

        // A long chat scrolls by a touchpad's wheel steps, smaller than a notch.
        var form = Open<HostSessionForm>();
        var (before, after) = Ui.Run(() =>
        {
            var panel = MainTests.Find<ChatPanel>(form, _ => true).Single();
            var chat = MainTests.Find<ChatView>(panel, _ => true).Single();
            // Twenty lines make the chat taller than its view, so it has room to scroll.
            for (var i = 0; i < 20; i++) panel.AddMessage("الفني", "سطر " + i, false);
            string Picture()
            {
                using var b = new Bitmap(chat.Width, chat.Height);
                chat.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size));
                using var png = new MemoryStream();
                b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(png.ToArray());
            }
            var first = Picture();
            // OnMouseWheel is protected and is called through reflection. A delta of 40 is a third
            // of a 120 notch.
            typeof(Control).GetMethod("OnMouseWheel", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(chat, [new MouseEventArgs(MouseButtons.None, 0, 0, 0, 40)]);
            return (first, Picture());
        });
        Assert.NotEqual(before, after);
    }

    [Fact]
    public void LanPortFollowsTheSetting()
    {
        // A free port is found and then released, so the host can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = Port(probe);
        probe.Stop();
        (settings.AllowLan, settings.Port, settings.UnattendedPassword) = (true, port, "pw-123");
        host.FollowSettings();
        var viewer = Link.ConnectAsync("127.0.0.1", port, 5000).Result;
        Assert.True(viewer.SecureAsViewer(_ => true));
        viewer.Send(Msg.Hello, Protocol.Json(Hello("pw-123")));
        Accepted(viewer);
        viewer.Send(Msg.Bye);
        WaitClosed<HostSessionForm>();

        settings.AllowLan = false;
        host.FollowSettings();
        // With LAN off, the host no longer listens on the port, so connecting fails.
        Assert.ThrowsAny<Exception>(() => Link.ConnectAsync("127.0.0.1", port, 3000).Result);
    }
}
