using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace ObvaLix;

/// <summary>
/// Saves a picture of a form's client area as PNG, without putting up a live session.
///
/// PrintWindow renders the window's own pixels rather than what is on screen; DrawToBitmap
/// is the fallback when that fails or comes back blank.
/// </summary>
public static class Screenshot
{
    public static void Save(Form f, string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // A minimised form has a 0×0 client area, which makes the Bitmap constructor throw.
        using var capture = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
        bool ok;
        using (var g = Graphics.FromImage(capture))
        {
            var hdc = g.GetHdc();
            // Flags 3 are PW_CLIENTONLY | PW_RENDERFULLCONTENT.
            try { ok = Native.PrintWindow(f.Handle, hdc, 3); }
            finally { g.ReleaseHdc(hdc); }
        }

        if (!ok || IsBlank(capture))
        {
            // A window that has never been shown returns an error or a blank bitmap depending on
            // the moment. Compose from a hidden paint, translating the window-space rectangle so
            // it lands at the client origin like PrintWindow's client-only output.
            using var window = new Bitmap(f.Width, f.Height);
            f.DrawToBitmap(window, new Rectangle(0, 0, f.Width, f.Height));
            var origin = f.PointToScreen(Point.Empty);
            using var g = Graphics.FromImage(capture);
            // The offset is the border and title size: when the client origin is 8,31 into the
            // window, the bitmap is drawn at -8,-31.
            g.DrawImage(window, -(origin.X - f.Left), -(origin.Y - f.Top));
            // Mono's DrawToBitmap paints the control alone, without its children.
            if (Type.GetType("Mono.Runtime") != null) DrawChildren(f, capture, Point.Empty);
        }

        capture.Save(path, ImageFormat.Png);
    }

    static void DrawChildren(Control parent, Bitmap b, Point origin)
    {
        // The last child is the one at the back, so it is painted first.
        for (var i = parent.Controls.Count - 1; i >= 0; i--)
        {
            var c = parent.Controls[i];
            if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
            var at = new Point(origin.X + c.Left, origin.Y + c.Top);
            c.DrawToBitmap(b, new Rectangle(at, c.Size));
            DrawChildren(c, b, at);
        }
    }

    /// <summary>Sample a coarse grid: a real window is never uniformly one colour once its
    /// frame, title and body are drawn, while an unpainted one is.</summary>
    static bool IsBlank(Bitmap b)
    {
        // Each grid point is compared with the centre pixel, not with its neighbours.
        var first = b.GetPixel(b.Width / 2, b.Height / 2);
        // Steps of 37 and 41 spread the samples without checking every pixel; a bitmap smaller
        // than a step still samples its corner.
        for (var y = 0; y < b.Height; y += 37)
            for (var x = 0; x < b.Width; x += 41)
                if (b.GetPixel(x, y) != first) return false;
        return true;
    }
}
