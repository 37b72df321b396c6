/*
 * Paints a panel as a filled rounded rectangle with a thin outline, clearing the corners to the
 * parent's background so they blend in.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObvaLix;

/// <summary>بطاقة بحواف مدوّرة وإطار رفيع</summary>
public class RoundPanel : Panel
{
    public Color Fill { get; set; } = Color.FromArgb(244, 246, 243);

    public RoundPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.White;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Color.White);
        // The half-pixel inset keeps the outline inside the bounds. The radius is capped at half
        // the height, so short panels become pills.
        using (var p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f),
                                   Math.Min(Height / 2f, Theme.Sf(this, 18f))))
        {
            using var brush = new SolidBrush(Fill);
            g.FillPath(brush, p);
            using var pen = new Pen(Theme.Line);
            g.DrawPath(pen, p);
        }
    }
}
