using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaLix;

/// <summary>The message types, one byte on the wire.</summary>
public enum Msg : byte
{
    Hello = 1, Accept, Deny, Rights, Frame, FrameAck, Tiles, CursorShape, LocalInput, InputStats,
    Notice, Chat, File, Clipboard, Bye, Key, Mouse, KeepAlive,
}

/// <summary>
/// The encrypted connection between two copies. An X25519 agreement that the host signs with
/// its identity, then one AES-GCM channel each way. A frame is its type, the sealed length
/// (little-endian) and the sealed payload; the type is the channel's associated data.
/// </summary>
public sealed class Link : IDisposable
{
    private readonly Stream stream;
    private readonly TcpClient socket;
    private readonly object sendLock = new object();
    private GcmChannel sendChannel, readChannel;
    private volatile bool closed;
    private long lastHeard = Compat.Tick64;
    private Timer keepAlive;

    public Link(Stream stream, TcpClient socket, string remoteAddress)
    {
        this.stream = stream;
        this.socket = socket;
        RemoteAddress = remoteAddress;
    }

    public string RemoteAddress { get; }
    /// <summary>The help request this relayed session answers (relay.cs).</summary>
    public AssistInfo Assist { get; set; }
    /// <summary>The caller's ID as the relay checked it.</summary>
    public string VerifiedPeerId { get; set; }
    /// <summary>The caller's agent name as the relay checked it.</summary>
    public string VerifiedAgent { get; set; }
    /// <summary>The identity key the relay says the host holds.</summary>
    public byte[] ExpectedHostKey { get; set; }
    /// <summary>Six digits both ends derive from the handshake, to compare on the phone.</summary>
    public string SafetyCode { get; private set; } = "";
    /// <summary>The largest payload Read takes. Small until a session is accepted, so a stranger
    /// cannot make us allocate much.</summary>
    public int MaxFrame { get; set; } = 64 * 1024;
    public bool Closed => closed;

    /// <summary>One line of the relay's text, read a byte at a time so that nothing past its
    /// newline is taken from the stream; null at the end of the stream.</summary>
    public static string ReadLine(Stream s, int max)
    {
        var line = new MemoryStream();
        while (true)
        {
            var b = s.ReadByte();
            if (b < 0) return null;
            if (b == '\n') break;
            if (b == '\r') continue;
            if (line.Length >= max) throw new InvalidDataException("line too long");
            line.WriteByte((byte)b);
        }
        return Encoding.UTF8.GetString(line.ToArray());
    }

    public static void WriteLine(Stream s, string line)
    {
        if (s == null) throw new ObjectDisposedException("stream");
        var b = Encoding.UTF8.GetBytes(line + "\n");
        s.Write(b, 0, b.Length);
        s.Flush();
    }

    /// <summary>A direct connection on the LAN.</summary>
    public static Task<Link> ConnectAsync(string host, int port, int timeoutMs) => Task.Run(() =>
    {
        var client = Compat.Connect(host, port, timeoutMs);
        return new Link(client.GetStream(), client, host + ":" + port);
    });

    private static readonly byte[] label = Protocol.Text("obvalix/link/v1");

    /// <summary>The viewer's side of the handshake: our ephemeral key out; the host's ephemeral
    /// key, identity key and signature in. The signature must hold, then acceptHostKey decides
    /// on the identity key.</summary>
    public bool SecureAsViewer(Func<byte[], bool> acceptHostKey)
    {
        try
        {
            var (mine, minePublic) = Crypto.NewEphemeral();
            stream.Write(minePublic);
            stream.Flush();
            var reply = new byte[32 + 32 + 64];
            WithTimeout(() => stream.ReadExactly(reply));
            var hostEphemeral = reply.Slice(0, 32);
            var hostIdentity = reply.Slice(32, 32);
            var transcript = Crypto.Concat(label, minePublic, hostEphemeral, hostIdentity);
            if (!Crypto.Verify(hostIdentity, transcript, reply.Slice(64, 64))) return false;
            if (!acceptHostKey(hostIdentity)) return false;
            Keys(Crypto.Agree(mine, hostEphemeral), transcript, viewer: true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>The host's side: reads the viewer's ephemeral key and answers with its own, this
    /// device's identity key, and its signature over both.</summary>
    public bool SecureAsHost(byte[] identityPrivate)
    {
        try
        {
            var viewerEphemeral = new byte[32];
            WithTimeout(() => stream.ReadExactly(viewerEphemeral));
            var (mine, minePublic) = Crypto.NewEphemeral();
            var identity = Crypto.PublicOf(identityPrivate);
            var transcript = Crypto.Concat(label, viewerEphemeral, minePublic, identity);
            stream.Write(Crypto.Concat(minePublic, identity, Crypto.Sign(identityPrivate, transcript)));
            stream.Flush();
            Keys(Crypto.Agree(mine, viewerEphemeral), transcript, viewer: false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>A handshake that stalls ends after 15 seconds.</summary>
    private void WithTimeout(Action read)
    {
        using var timer = new Timer(_ => Dispose(), null, 15_000, Timeout.Infinite);
        read();
    }

    private void Keys(byte[] secret, byte[] transcript, bool viewer)
    {
        var salt = Crypto.Sha256(transcript);
        var toHost = new GcmChannel(Crypto.Hkdf(secret, salt, "viewer-to-host", 32), 1);
        var toViewer = new GcmChannel(Crypto.Hkdf(secret, salt, "host-to-viewer", 32), 2);
        (sendChannel, readChannel) = viewer ? (toHost, toViewer) : (toViewer, toHost);
        var code = BitConverter.ToUInt32(Crypto.Sha256(secret, transcript), 0) % 1_000_000;
        SafetyCode = code.ToString("000 000");
    }

    /// <summary>One sealed frame. Safe from several threads; false once the link is closed or
    /// broken.</summary>
    public bool Send(Msg type, byte[] payload = null)
    {
        if (closed || sendChannel == null) return false;
        try
        {
            lock (sendLock)
            {
                var body = sendChannel.Seal(payload ?? new byte[0], (byte)type);
                var frame = new byte[5 + body.Length];
                frame[0] = (byte)type;
                BitConverter.GetBytes(body.Length).CopyTo(frame, 1);
                body.CopyTo(frame, 5);
                stream.Write(frame);
                stream.Flush();
            }
            return true;
        }
        catch { Dispose(); return false; }
    }

    /// <summary>The next frame; null once the link is closed, and for a frame that does not open
    /// or is over MaxFrame, which close it. Keep-alive frames are taken here.</summary>
    public (Msg Type, byte[] Payload)? Read()
    {
        try
        {
            while (!closed && readChannel != null)
            {
                var head = new byte[5];
                stream.ReadExactly(head);
                var length = BitConverter.ToInt32(head, 1);
                if (length < 16 || length - 16 > MaxFrame) break;
                var body = new byte[length];
                stream.ReadExactly(body);
                var plain = readChannel.Open(body, head[0]);
                Interlocked.Exchange(ref lastHeard, Compat.Tick64);
                if (head[0] == (byte)Msg.KeepAlive) continue;
                return ((Msg)head[0], plain);
            }
        }
        catch { }
        Dispose();
        return null;
    }

    /// <summary>A keep-alive frame every interval; with nothing heard for three intervals the link
    /// closes, so that a dropped network is noticed.</summary>
    public void KeepAlive(bool enabled, int intervalMs)
    {
        keepAlive?.Dispose();
        keepAlive = null;
        if (!enabled || closed) return;
        Interlocked.Exchange(ref lastHeard, Compat.Tick64);
        keepAlive = new Timer(_ =>
        {
            if (Compat.Tick64 - Interlocked.Read(ref lastHeard) > 3L * intervalMs) Dispose();
            else Send(Msg.KeepAlive);
        }, null, intervalMs, intervalMs);
    }

    public void Dispose()
    {
        if (closed) return;
        closed = true;
        keepAlive?.Dispose();
        try { stream.Dispose(); } catch { }
        try { socket?.Close(); } catch { }
    }
}
