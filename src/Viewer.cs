using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace ObvaLix;

/// <summary>
/// What the controlled side reports back about the input it was sent.
/// </summary>
public class InputStats
{
    public int Received { get; set; }
    public int Applied { get; set; }
    public int Refused { get; set; }
    public int Failed { get; set; }
    public int Yielded { get; set; }
    public int Error { get; set; }
    public bool Allowed { get; set; }
    public bool FrontAbove { get; set; }
    public string Desktop { get; set; } = "";
}

/// <summary>A message from the controlled side.</summary>
public class NoticeInfo
{
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>
/// The image part of a tiled frame: the screen and image sizes, then the changed parts, each a
/// rectangle and its JPEG.
/// </summary>
public static class TileFrame
{
    public static byte[] Write(Size screen, Size image,
        IReadOnlyList<(Rectangle Rect, byte[] Jpeg)> parts)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write(screen.Width); w.Write(screen.Height);
            w.Write(image.Width); w.Write(image.Height);
            w.Write(parts.Count);
            foreach (var (r, jpeg) in parts)
            {
                w.Write(r.X); w.Write(r.Y); w.Write(r.Width); w.Write(r.Height);
                // Each JPEG carries its length in front, so the reader knows where it ends.
                w.Write(jpeg.Length); w.Write(jpeg);
            }
            // The writer is flushed before ToArray, since the copy is taken while the writer is
            // still open.
            w.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>Untrusted input from someone else's connection, so counts, lengths and
    /// rectangles are checked.</summary>
    public static (Size screen, Size image, List<(Rectangle, byte[])>) Read(byte[] p)
    {
        using var r = new BinaryReader(new MemoryStream(p));
        var screen = new Size(r.ReadInt32(), r.ReadInt32());
        var image = new Size(r.ReadInt32(), r.ReadInt32());
        var n = r.ReadInt32();
        // The cap of 4096 parts stops a forged count from reserving a huge list up front.
        if (n is < 0 or > 4096) throw new InvalidDataException("too many parts");
        var parts = new List<(Rectangle, byte[])>(n);
        for (var i = 0; i < n; i++)
        {
            var rect = new Rectangle(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            var len = r.ReadInt32();
            // A length can never be more than the whole packet; ReadBytes gives back fewer bytes
            // if the data runs out early.
            if (len is < 0 || len > p.Length) throw new InvalidDataException("bad part");
            // Every part must lie inside the image size it declared; the screen size itself is not
            // checked. The ends are summed as long, so a huge width or height cannot wrap around.
            if (rect.X < 0 || rect.Y < 0 || rect.Width <= 0 || rect.Height <= 0
                || (long)rect.X + rect.Width > image.Width || (long)rect.Y + rect.Height > image.Height)
                throw new InvalidDataException("part outside the picture");
            parts.Add((rect, r.ReadBytes(len)));
        }
        return (screen, image, parts);
    }
}

/// <summary>
/// Who is connecting, with the PIN and the protocol features it supports.
/// </summary>
public class HelloInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>The session being resumed, if any.</summary>
    public string Resume { get; set; } = "";
    public bool FrameAcks { get; set; }
    public bool Tiles { get; set; }
}
