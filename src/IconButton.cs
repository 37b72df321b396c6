/*
 * A custom-drawn round button showing one glyph from the Segoe MDL2 Assets font, with a hover fill
 * and an optional 180-degree turn. Mouse enter and leave toggle the hover flag and repaint.
 * OnPaint picks Hover or Fill, draws the circle only when that colour is not fully transparent,
 * then centres the glyph.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ObvaLix;

/// <summary>Circular icon button drawn with Segoe MDL2 glyphs.</summary>
public class IconButton : Control
{
    public string Glyph { get; set; } = "";                         // MDL2 codepoint
    public Color Fill { get; set; } = Color.Transparent;
    public Color Hover { get; set; } = Theme.GreenLight;
    public Color Fore { get; set; } = Theme.Text;
    /// <summary>
    /// Write-only; registers the text with this control's own ToolTip.
    /// </summary>
    public string Tip { set { tip.SetToolTip(this, value); } }
    public bool Flip { get; set; }                                  // draw the glyph rotated by 180 degrees

    private bool hover;
    private readonly ToolTip tip = new ToolTip();

    public IconButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// The ToolTip belongs to this control and is disposed with it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // For a 32x28 control, d=26 and the circle sits at (3,1), leaving a 1-pixel margin on the
        // shorter side.
        int d = Math.Min(Width, Height) - 2;
        Rectangle r = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
        Color fill = hover ? Hover : Fill;
        if (fill.A > 0) using (var fb = new SolidBrush(fill)) g.FillEllipse(fb, r);
        using var f = new Font("Segoe MDL2 Assets", 11f);
        // Saving and restoring keeps the flip transform from affecting later drawing on the same
        // Graphics.
        var st = g.Save();
        if (Flip)
        {                                 // rotate 180 degrees about the centre
            g.TranslateTransform(Width / 2f, Height / 2f);
            g.RotateTransform(180f);
            g.TranslateTransform(-Width / 2f, -Height / 2f);
        }
        using (var b = new SolidBrush(Fore))
        using (var s = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.DrawString(Glyph, f, b, new RectangleF(0, 0, Width, Height), s);
        }
        g.Restore(st);
    }
}
