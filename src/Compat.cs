/*
 * Stateless helpers for timing, randomness, streams, byte arrays, sockets and the app icon. The
 * only shared state is one process-wide stopwatch and one random generator, which is guarded by a
 * lock.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ObvaLix;

internal static class Compat
{
    private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Milliseconds since Compat was first used, taken from a monotonic stopwatch, so wall-clock
    /// changes do not affect it.
    /// </summary>
    public static long Tick64 => clock.ElapsedMilliseconds;
    public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
    public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;

    private static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
    /// <summary>
    /// The lock serialises threads that share the single generator.
    /// </summary>
    public static byte[] RandomBytes(int n) { var b = new byte[n]; lock (rng) rng.GetBytes(b); return b; }

    public static int RandomInt(int min, int max)
    {
        uint range = (uint)(max - min);
        // Results are in [min, max). For range 6, limit is 4294967292, a multiple of 6; draws at
        // or above it are retried so that every residue is equally likely.
        uint limit = 0xFFFFFFFFu - 0xFFFFFFFFu % range;   // reject biased tail
        uint r;
        do { r = BitConverter.ToUInt32(RandomBytes(4), 0); } while (r >= limit);
        return (int)(min + r % range);
    }

    public static void ReadExactly(this Stream s, byte[] buffer)
    {
        int off = 0;
        while (off < buffer.Length)
        {
            int n = s.Read(buffer, off, buffer.Length - off);
            // A read of zero means the stream ended before the buffer was filled.
            if (n <= 0) throw new EndOfStreamException();
            off += n;
        }
    }

    public static void Write(this Stream s, byte[] buffer) => s.Write(buffer, 0, buffer.Length);
    public static byte[] Slice(this byte[] a, int start) => a.Slice(start, a.Length - start);
    public static byte[] Slice(this byte[] a, int start, int length)
    {
        var r = new byte[length];
        Buffer.BlockCopy(a, start, r, 0, length);
        return r;
    }

    /// <summary>Connect with a hard deadline (TcpClient.Connect blocks up to the OS timeout).</summary>
    public static TcpClient Connect(string host, int port, int timeoutMs)
    {
        var client = new TcpClient { NoDelay = true };
        var task = client.ConnectAsync(host, port);
        bool done;
        // If the connect fails within the deadline, Wait rethrows the failure (wrapped in
        // AggregateException) after the client is disposed.
        try { done = task.Wait(timeoutMs); }
        catch { client.Dispose(); throw; }
        if (!done) { client.Dispose(); throw new TimeoutException(); }
        return client;
    }

    public static string ExePath => System.Windows.Forms.Application.ExecutablePath;
    public static System.Drawing.Icon AppIcon()
    {
        using var s = typeof(Compat).Assembly.GetManifestResourceStream("obvalix.ico");
        // Falls back to the stock application icon when the resource is absent.
        return s == null ? System.Drawing.SystemIcons.Application : new System.Drawing.Icon(s);
    }

    /// <summary>Compares two strings in time independent of where they differ.</summary>
    public static bool FixedTimeEquals(string a, string b)
    {
        var x = System.Text.Encoding.UTF8.GetBytes(a ?? "");
        var y = System.Text.Encoding.UTF8.GetBytes(b ?? "");
        // Seeding diff with the length difference keeps a prefix from matching; the loop pads the
        // shorter array with zeros, and null counts as empty.
        int diff = x.Length ^ y.Length;
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            diff |= (i < x.Length ? x[i] : 0) ^ (i < y.Length ? y[i] : 0);
        return diff == 0;
    }
}
