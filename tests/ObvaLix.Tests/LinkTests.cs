using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace ObvaLix.Tests;

public class LinkTests
{
    /// <summary>A viewer link and a host link over a loopback socket, as SessionForm and the host
    /// side open them.</summary>
    internal static (Link Viewer, Link Host) Pair()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The accept is started before the connect, whose Result blocks.
        var accept = listener.AcceptTcpClientAsync();
        var viewer = Link.ConnectAsync("127.0.0.1", port, 5000).Result;
        var socket = accept.Result;
        listener.Stop();
        return (viewer, new Link(socket.GetStream(), socket, socket.Client.RemoteEndPoint.ToString()));
    }

    private static (bool Viewer, bool Host) Secure(Link viewer, Link host, byte[] identity, Func<byte[], bool> accept)
    {
        // Both handshakes must run at once, or each side would wait on the other; the host's runs
        // on another task.
        var h = Task.Run(() => host.SecureAsHost(identity));
        var v = viewer.SecureAsViewer(accept);
        return (v, h.Result);
    }

    [Fact]
    public void SecuredLinksShareTheSafetyCodeAndCarryFramesBothWays()
    {
        var (priv, pub) = Crypto.NewIdentity();
        var (viewer, host) = Pair();
        byte[] seen = null;
        Assert.Equal((true, true), Secure(viewer, host, priv, k => { seen = k; return true; }));
        // The viewer is shown the public half of the host's identity.
        Assert.Equal(pub, seen);
        // Two groups of three digits, the same on both ends.
        Assert.Matches("^[0-9]{3} [0-9]{3}$", viewer.SafetyCode);
        Assert.Equal(viewer.SafetyCode, host.SafetyCode);

        Assert.True(viewer.Send(Msg.Chat, Protocol.Text("مرحبا")));
        Assert.True(host.Send(Msg.Frame));
        var toHost = host.Read();
        Assert.Equal(Msg.Chat, toHost.Value.Type);
        Assert.Equal("مرحبا", Protocol.Text(toHost.Value.Payload));
        Assert.Equal(Msg.Frame, viewer.Read().Value.Type);

        host.Send(Msg.Bye);
        Assert.Equal(Msg.Bye, viewer.Read().Value.Type);
        viewer.Dispose();
        // Send on a disposed link returns false, and the peer's Read ends with null.
        Assert.False(viewer.Send(Msg.Chat));
        Assert.Null(host.Read());
    }

    [Fact]
    public void ViewerThatRefusesTheHostKeyGetsFalse()
    {
        var (viewer, host) = Pair();
        Assert.False(Secure(viewer, host, Crypto.NewIdentity().priv, _ => false).Viewer);
    }

    [Fact]
    public void ChangedSealedByteOrOversizedFrameClosesTheLink()
    {
        // A relay in the middle that flips one byte of the sealed payload.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accept = listener.AcceptTcpClientAsync();
        var raw = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        var socket = accept.Result;
        var host = new Link(socket.GetStream(), socket, "x");
        var tap = new MemoryStream();
        // The tap records the viewer's sealed bytes as they are written.
        var viewer = new Link(new TeeStream(raw.GetStream(), tap), raw, "x");
        Assert.Equal((true, true), Secure(viewer, host, Crypto.NewIdentity().priv, _ => true));

        var frame = SealedFrame(viewer, tap, Msg.Chat, Protocol.Text("hello"));
        frame[frame.Length - 1] ^= 1;
        // Written to the raw socket stream, past the Link, so the changed frame reaches the host
        // as if a relay had altered it.
        raw.GetStream().Write(frame, 0, frame.Length);
        Assert.Null(host.Read());
        Assert.True(host.Closed);

        var (v2, h2) = Pair();
        Secure(v2, h2, Crypto.NewIdentity().priv, _ => true);
        // The viewer sends an oversized frame without complaint; the host closes the link on
        // reading it.
        Assert.True(v2.Send(Msg.File, new byte[h2.MaxFrame + 1]));
        Assert.Null(h2.Read());
        Assert.True(h2.Closed);
    }

    /// <summary>What the viewer's Send writes, taken from the tap instead of the wire.</summary>
    private static byte[] SealedFrame(Link viewer, MemoryStream tap, Msg type, byte[] payload)
    {
        tap.SetLength(0);
        // While Silent, the frame goes only to the tap, so the host never gets the untouched copy.
        TeeStream.Silent = true;
        viewer.Send(type, payload);
        TeeStream.Silent = false;
        return tap.ToArray();
    }

}

/// <summary>Copies what is written to a tap; while Silent, writes go to the tap alone.</summary>
internal sealed class TeeStream(Stream inner, Stream tap) : Stream
{
    /// <summary>
    /// ThreadStatic: only writes from the thread that set Silent are held back.
    /// </summary>
    [ThreadStatic] public static bool Silent;
    public override void Write(byte[] b, int o, int n) { tap.Write(b, o, n); if (!Silent) inner.Write(b, o, n); }
    public override int Read(byte[] b, int o, int n) => inner.Read(b, o, n);
    public override void Flush() => inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
    public override void SetLength(long v) => throw new NotSupportedException();
    /// <summary>
    /// Disposing passes on to the inner stream, not to the tap.
    /// </summary>
    protected override void Dispose(bool d) { if (d) inner.Dispose(); base.Dispose(d); }
}
