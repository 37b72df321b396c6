using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ObvaLix;

/// <summary>
/// One accepted session at the host: this screen goes out, the agent's input, chat, files and
/// clipboard come in. Three threads: the link's reader, the screen, and the input (which follows
/// the input desktop and reports on the input to the agent).
/// </summary>
public sealed class HostSession
{
    private const int Tile = 128;
    private readonly HostListener listener;
    private readonly AppSettings settings;
    private readonly AcceptInfo info;
    private readonly BlockingCollection<(Msg Type, byte[] Payload)> input = new BlockingCollection<(Msg, byte[])>();
    private readonly AutoResetEvent acked = new AutoResetEvent(false);
    private readonly InputStats stats = new InputStats();
    private volatile bool stopped, ownerEnded, bye;
    private long lastPointer = -10_000, droppedAt;
    private Rectangle screen;
    private nint elevatedShown;

    internal HostSession(HostListener listener, Link link, HelloInfo peer, AcceptInfo info, AppSettings settings, bool resumed)
    {
        this.listener = listener;
        this.settings = settings;
        this.info = info;
        Link = link;
        Peer = peer;
        Resumed = resumed;
        VerifiedAgent = !string.IsNullOrEmpty(link.VerifiedAgent);
    }

    public HelloInfo Peer { get; }
    public Link Link { get; }
    public bool Assisted => info.Assisted;
    public bool VerifiedAgent { get; }
    public bool Unattended => info.Unattended;
    public bool Resumed { get; }
    public bool AllowControl { get => info.AllowControl; set => info.AllowControl = value; }
    public bool AllowFiles { get => info.AllowFiles; set => info.AllowFiles = value; }
    public bool AllowClipboard { get => info.AllowClipboard; set => info.AllowClipboard = value; }
    /// <summary>True for a moment after the agent's last mouse input (the pointer badge).</summary>
    public bool AgentPointerActive => Compat.Tick64 - Interlocked.Read(ref lastPointer) < 1500;
    internal string Token => info.ResumeToken;
    /// <summary>When the link dropped without Bye (Compat.Tick64); 0 while it is live.</summary>
    internal long DroppedAt => Interlocked.Read(ref droppedAt);

    public event Action<string> ChatReceived;
    public event Action<string> FileReceived;
    public event Action<string> ClipboardReceived;
    public event Action<string> ElevatedBlocked;
    public event Action Ended;

    internal void Start()
    {
        screen = Screen.PrimaryScreen.Bounds;
        new Thread(ReadLoop) { IsBackground = true, Name = "host-read" }.Start();
        new Thread(CaptureLoop) { IsBackground = true, Name = "host-screen" }.Start();
        new Thread(InputLoop) { IsBackground = true, Name = "host-input" }.Start();
    }

    public void SendRights() => Link.Send(Msg.Rights, Protocol.Json(info));
    public void Chat(string text) => Link.Send(Msg.Chat, Protocol.Text(text));

    public void SendClipboard(string text) => Link.Send(Msg.Clipboard, Protocol.Text(text));

    /// <summary>Throws when files are not allowed, the file is over what the viewer takes, or the
    /// link is gone; HostSessionForm then marks the card failed.</summary>
    public void SendFile(string path)
    {
        if (!AllowFiles) throw new InvalidOperationException("files are not allowed");
        if (new FileInfo(path).Length > 128 * 1024 * 1024 - 1024) throw new IOException("file too large");
        if (!Link.Send(Msg.File, Protocol.FilePayload(Path.GetFileName(path), File.ReadAllBytes(path))))
            throw new IOException("the link is closed");
    }

    public void SendRestarting() => Link.Send(Msg.Notice, Protocol.Json(new NoticeInfo
    {
        Kind = "restarting",
        Text = "يُعاد تشغيل «دعم سنبلة» على الجهاز الآخر بصلاحيات المسؤول، ويعود الاتصال بعد لحظات.",
    }));

    /// <summary>The window closed. While the link is open the owner ended it: Bye, and it cannot
    /// be resumed. After a drop the session stays resumable for ResumeWindow.</summary>
    public void Stop()
    {
        if (!Link.Closed)
        {
            ownerEnded = true;
            Link.Send(Msg.Bye);
            listener.Forget(this);
            Link.Dispose();
        }
        stopped = true;
        acked.Set();
    }

    private void ReadLoop()
    {
        while (Link.Read() is { } m)
        {
            try
            {
                switch (m.Type)
                {
                    case Msg.FrameAck: acked.Set(); break;
                    case Msg.Mouse:
                    case Msg.Key: input.Add(m); break;
                    case Msg.Chat: ChatReceived?.Invoke(Protocol.Text(m.Payload)); break;
                    case Msg.Clipboard:
                        if (AllowClipboard) ClipboardReceived?.Invoke(Protocol.Text(m.Payload));
                        break;
                    case Msg.File:
                        if (!AllowFiles) break;
                        var (name, data) = Protocol.ReadFile(m.Payload);
                        FileReceived?.Invoke(Protocol.SaveIncomingFile(name, data));
                        break;
                    case Msg.Bye: bye = true; Link.Dispose(); break;
                }
            }
            catch { }
        }
        stopped = true;
        acked.Set();
        if (bye || ownerEnded) listener.Forget(this);
        else Interlocked.Exchange(ref droppedAt, Math.Max(1, Compat.Tick64));
        if (!ownerEnded) Ended?.Invoke();
    }

    // ---- the screen ----

    private void CaptureLoop()
    {
        int[] last = null;
        var lastSize = Size.Empty;
        var cursorId = 0;
        while (!stopped)
        {
            try
            {
                var b = Screen.PrimaryScreen.Bounds;
                screen = b;
                using var bmp = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppRgb);
                var cursor = Native.CurrentCursor();
                using (var g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                    if (cursor.Visible) Native.DrawCursor(g, cursor.Handle, cursor.Point.X - b.X, cursor.Point.Y - b.Y);
                }
                if (cursor.Visible && cursor.Id != cursorId)
                {
                    cursorId = cursor.Id;
                    Link.Send(Msg.CursorShape, BitConverter.GetBytes(cursorId));
                }
                var pixels = Pixels(bmp);
                var parts = lastSize == b.Size ? Changed(last, pixels, b.Size) : null;
                (last, lastSize) = (pixels, b.Size);
                if (parts is { Count: 0 }) { Thread.Sleep(80); continue; }

                acked.Reset();
                if (parts == null || !Peer.Tiles)
                    Link.Send(Msg.Frame, Crypto.Concat(BitConverter.GetBytes(b.Width), BitConverter.GetBytes(b.Height), Jpeg(bmp)));
                else
                    Link.Send(Msg.Tiles, TileFrame.Write(b.Size, b.Size, parts.Select(r =>
                    {
                        using var part = bmp.Clone(r, PixelFormat.Format24bppRgb);
                        return (r, Jpeg(part));
                    }).ToList()));
                // One picture at a time; the timeout keeps a lost ack from stopping the screen.
                if (Peer.FrameAcks) acked.WaitOne(3000);
                Thread.Sleep(40);
            }
            catch { Thread.Sleep(500); } // e.g. the secure desktop, which cannot be copied
        }
    }

    private static int[] Pixels(Bitmap bmp)
    {
        var d = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            var a = new int[bmp.Width * bmp.Height];
            for (var y = 0; y < bmp.Height; y++)
                Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), a, y * bmp.Width, bmp.Width);
            return a;
        }
        finally { bmp.UnlockBits(d); }
    }

    /// <summary>The changed tiles of a 128-pixel grid, neighbours in a row joined into one rectangle.</summary>
    private static List<Rectangle> Changed(int[] was, int[] now, Size size)
    {
        var rects = new List<Rectangle>();
        for (var ty = 0; ty < size.Height; ty += Tile)
        {
            var h = Math.Min(Tile, size.Height - ty);
            var run = -1;
            for (var tx = 0; ; tx += Tile)
            {
                var changed = tx < size.Width && Differs(was, now, size.Width, tx, ty, Math.Min(Tile, size.Width - tx), h);
                if (changed && run < 0) run = tx;
                if (!changed && run >= 0)
                {
                    rects.Add(new Rectangle(run, ty, Math.Min(tx, size.Width) - run, h));
                    run = -1;
                }
                if (tx >= size.Width) break;
            }
        }
        return rects;
    }

    private static bool Differs(int[] a, int[] b, int stride, int x, int y, int w, int h)
    {
        for (var row = y; row < y + h; row++)
            for (int i = row * stride + x, end = i + w; i < end; i++)
                if (((a[i] ^ b[i]) & 0xFFFFFF) != 0) return true;
        return false;
    }

    private static readonly ImageCodecInfo jpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    private byte[] Jpeg(Image image)
    {
        using var ms = new MemoryStream();
        using var p = new EncoderParameters(1);
        p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Compat.Clamp(settings.Quality, 1, 100));
        image.Save(ms, jpegCodec, p);
        return ms.ToArray();
    }

    // ---- input ----

    private void InputLoop()
    {
        var desktop = Native.InputDesktop();
        Native.FollowInputDesktop();
        byte hands = 0;
        int version = 0, sent = 0;
        long sentAt = 0;
        while (!stopped)
        {
            if (input.TryTake(out var m, 100))
            {
                version++;
                Apply(m, ref desktop);
            }
            var h = LocalInput.Hands();
            if (h != hands)
            {
                hands = h;
                Link.Send(Msg.LocalInput, new[] { h });
            }
            // While input arrives, at most four reports a second.
            if (version != sent && Compat.Tick64 - sentAt >= 250)
            {
                (sent, sentAt) = (version, Compat.Tick64);
                stats.Allowed = AllowControl;
                stats.Desktop = desktop;
                stats.FrontAbove = Native.ForegroundAbove();
                Link.Send(Msg.InputStats, Protocol.Json(stats));
            }
        }
    }

    /// <summary>A Mouse payload is the action (0 move, 1 down, 2 up, 3 wheel), the button, the
    /// pointer as fractions of the picture and the wheel's delta; a Key payload the virtual key
    /// and 1 for down.</summary>
    private void Apply((Msg Type, byte[] Payload) m, ref string desktop)
    {
        var p = m.Payload;
        stats.Received++;
        if (m.Type == Msg.Key ? p.Length < 5 || BitConverter.ToInt32(p, 0) == 0xFF : p.Length < 14) return; // 0xFF: the viewer's own shortcut
        if (!AllowControl) { stats.Refused++; return; }
        if (LocalInput.Hands() != 0) { stats.Yielded++; return; } // the customer has the mouse or keyboard
        var now = Native.InputDesktop();
        if (now != desktop && Native.FollowInputDesktop()) desktop = now;
        Native.LastInputError = 0;
        bool ok;
        if (m.Type == Msg.Key) ok = Native.Key(BitConverter.ToInt32(p, 0), p[4] != 0);
        else
        {
            var b = screen;
            var at = new Point(b.X + (int)Math.Round(Compat.Clamp(BitConverter.ToSingle(p, 2), 0f, 1f) * (b.Width - 1)),
                b.Y + (int)Math.Round(Compat.Clamp(BitConverter.ToSingle(p, 6), 0f, 1f) * (b.Height - 1)));
            Interlocked.Exchange(ref lastPointer, Compat.Tick64);
            ok = Native.SetCursorPos(at.X, at.Y);
            LocalInput.MarkOwn();
            if (p[0] == 1) Elevated(at);
            ok &= p[0] switch
            {
                1 => Native.MouseButton(p[1], true),
                2 => Native.MouseButton(p[1], false),
                3 => Native.Wheel(BitConverter.ToInt32(p, 10)),
                _ => true,
            };
        }
        if (ok) stats.Applied++;
        else
        {
            stats.Failed++;
            stats.Error = Native.LastInputError != 0 ? Native.LastInputError : -1;
        }
    }

    /// <summary>Windows keeps input from an unelevated program out of an elevated window: the
    /// owner is told, once a window.</summary>
    private void Elevated(Point at)
    {
        var w = Native.TargetWindow(at);
        if (!w.Elevated || w.Handle == elevatedShown) return;
        elevatedShown = w.Handle;
        ElevatedBlocked?.Invoke(string.IsNullOrEmpty(w.Title) ? "نافذة" : "«" + w.Title + "»");
    }
}

/// <summary>
/// Tells input at this machine that was not ours: the customer holding the mouse (1: the cursor
/// moved from where our own input left it) or the keyboard (2: the system saw input well after
/// ours), until about a second after their last touch. Asked from the session's input thread,
/// which is also where Native.Send marks our own input.
/// </summary>
internal static class LocalInput
{
    private static readonly object gate = new object();
    private static int ownAt = Environment.TickCount, foreignAt = ownAt - 10_000;
    private static Point seen = Native.CurrentCursor().Point;
    private static byte hands;

    public static void MarkOwn()
    {
        var p = Native.CurrentCursor().Point;
        lock (gate) (ownAt, seen) = (Environment.TickCount, p);
    }

    public static byte Hands()
    {
        var now = Environment.TickCount;
        var lastInput = now - (int)Native.IdleTime().TotalMilliseconds;
        var point = Native.CurrentCursor().Point;
        lock (gate)
        {
            if (point != seen)
            {
                (seen, foreignAt, hands) = (point, now, (byte)1);
            }
            else if (lastInput - ownAt > 200 && lastInput - foreignAt > 0)
            {
                foreignAt = lastInput;
                if (hands == 0) hands = 2;
            }
            if (now - foreignAt > 1000) hands = 0;
            return hands;
        }
    }
}
