/*
 * Draws a gold pill-shaped badge with its text centered right to left, and reports a preferred
 * size equal to the measured text plus fixed padding.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObvaLix
{
    internal class HandsBadge : Control
    {
        public HandsBadge()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            RightToLeft = RightToLeft.Yes;
            Font = Theme.F(10.5f, FontStyle.Bold);
            ForeColor = Color.FromArgb(30, 26, 12);
            BackColor = Color.FromArgb(18, 22, 21);
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// The badge draws its own text, so a text change invalidates the control to get the new
        /// text painted.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        public override Size GetPreferredSize(Size proposed)
        {
            Size t = TextRenderer.MeasureText(Text ?? "", Font, Size.Empty, TextFormatFlags.NoPadding);
            // The measured text gets Theme.Sf of 36 added across and 16 down, and the centered
            // drawing below splits this padding evenly on both sides.
            return new Size(t.Width + (int)Theme.Sf(this, 36f), t.Height + (int)Theme.Sf(this, 16f));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset keeps the anti-aliased outline inside the client area, and
            // Height / 2 is passed to Theme.Round as the rounding amount.
            using (GraphicsPath p = Theme.Round(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Height / 2f))
            using (SolidBrush b = new SolidBrush(Theme.Gold)) g.FillPath(b, p);
            TextRenderer.DrawText(g, Text ?? "", Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.RightToLeft |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
