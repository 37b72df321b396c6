/*
 * Shows a remote screen and turns local mouse, keyboard and file drops into byte payloads raised
 * through Input and FilesDropped. Frames arrive through ApplyFull, which replaces the whole bitmap
 * and its sizes, or ApplyParts, which patches rectangles into the current bitmap. Both work under
 * the sync lock and reach the UI thread only by queuing one PaintPending through BeginInvoke.
 * PaintPending maps the changed frame area into client coordinates and invalidates just that part.
 * OnPaint scales the frame into ImageRect, or draws a spinner or failure mark with Message when
 * there is no frame or Message is set. Held keys and buttons are tracked so their releases can be
 * sent later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;

namespace ObvaLix
{
    internal class RemoteView : Control
    {
        /// <summary>
        /// Guards Frame, frameSize, remoteSize, pending and paintQueued, which the apply methods
        /// and the UI thread both touch.
        /// </summary>
        private readonly object sync = new object();
        private Bitmap Frame;
        private Size frameSize, remoteSize;
        /// <summary>
        /// Union of frame-pixel rectangles changed since the last PaintPending. Empty means nothing
        /// is waiting.
        /// </summary>
        private Rectangle pending = Rectangle.Empty;
        /// <summary>
        /// True while a PaintPending is queued, so a burst of updates collapses into one UI
        /// callback.
        /// </summary>
        private bool paintQueued = false;
        /// <summary>
        /// The TileFlipXY wrap mode makes scaled drawing of a sub-rectangle sample mirrored pixels
        /// past the source edge instead of blending with transparent ones.
        /// </summary>
        private static readonly ImageAttributes edges = MakeEdges();
        private static ImageAttributes MakeEdges()
        {
            ImageAttributes a = new ImageAttributes(); a.SetWrapMode(WrapMode.TileFlipXY); return a;
        }
        private bool controlEnabled = false;
        public Size RemoteSize { get { lock (sync) return remoteSize; } }
        private bool HasFrame { get { lock (sync) return Frame != null; } }

        /// <summary>
        /// The starting id is not listed in Shape, so it shows the default arrow.
        /// </summary>
        private int remoteCursor = 32512;
        public int RemoteCursor { get { return remoteCursor; } set { remoteCursor = value; UpdatePointer(); } }
        private static Cursor Shape(int id)
        {
            switch (id)
            {
                case 32513: return Cursors.IBeam;
                case 32514: return Cursors.WaitCursor;
                case 32515: return Cursors.Cross;
                case 32642: return Cursors.SizeNWSE;
                case 32643: return Cursors.SizeNESW;
                case 32644: return Cursors.SizeWE;
                case 32645: return Cursors.SizeNS;
                case 32646: return Cursors.SizeAll;
                case 32648: return Cursors.No;
                case 32649: return Cursors.Hand;
                case 32650: return Cursors.AppStarting;
                case 32651: return Cursors.Help;
                default: return Cursors.Default;
            }
        }
        private void UpdatePointer()
        {
            // The remote shape shows only while control is on and a frame exists. The comparison
            // avoids reassigning the cursor on every mouse move.
            Cursor want = ControlEnabled && HasFrame ? Shape(remoteCursor) : Cursors.Default;
            if (Cursor != want) Cursor = want;
        }

        public bool ControlEnabled
        {
            get { return controlEnabled; }
            // Switching from on to off first sends releases for every held key and button. Setting
            // the same value again does nothing extra.
            set { if (controlEnabled && !value) ReleaseAll(); controlEnabled = value; }
        }

        /// <summary>
        /// Key codes and button ids (0 left, 1 right, 2 middle) that were sent as pressed and not
        /// yet released.
        /// </summary>
        private readonly HashSet<int> keysDown = new HashSet<int>();
        private readonly HashSet<byte> buttonsDown = new HashSet<byte>();
        public RemoteView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(18, 22, 21); TabStop = true;
            AllowDrop = true;
            // A WinForms timer ticks on the UI thread. It steps spin through 0 to 11 and repaints
            // only while there is no frame and no failure.
            spinner = new Timer { Interval = 60 };
            spinner.Tick += delegate
            {
                if (!HasFrame && !Failed)
                {
                    spin = (spin + 1) % 12;
                    Invalidate();
                }
            };
            spinner.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                spinner.Dispose();
                lock (sync)
                {
                    // The frame is freed under the lock so an apply or paint running at the same
                    // time never uses a disposed bitmap.
                    if (Frame != null) Frame.Dispose();
                    Frame = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// When true, the frame is scaled to fit while keeping its aspect ratio. When false, it is
        /// shown centered at remoteSize.
        /// </summary>
        public bool Fit = true;
        /// <summary>
        /// Takes ownership of decoded and disposes it, so the caller must not use it afterwards.
        /// SourceCopy copies alpha into the premultiplied bitmap instead of blending it. The swap
        /// happens under the lock, the old frame is disposed after the lock is released, and the
        /// whole frame is marked pending.
        /// </summary>
        public void ApplyFull(Bitmap decoded, Size remote)
        {
            Bitmap clean = new Bitmap(decoded.Width, decoded.Height, PixelFormat.Format32bppPArgb);
            using (Graphics h = Graphics.FromImage(clean))
            {
                h.CompositingMode = CompositingMode.SourceCopy;
                h.DrawImage(decoded, 0, 0, decoded.Width, decoded.Height);
            }
            decoded.Dispose();
            Bitmap old;
            lock (sync) { old = Frame; Frame = clean; frameSize = clean.Size; remoteSize = remote; pending = new Rectangle(Point.Empty, frameSize); }
            if (old != null) old.Dispose();
            QueuePaint();
        }

        /// <summary>
        /// All parts are decoded before the lock is taken, so decoding does not hold up painting.
        /// Returns false, with nothing applied, when there is no frame or the sizes differ. A
        /// decode exception propagates, and the finally block still frees the parts already
        /// decoded.
        /// </summary>
        public bool ApplyParts(Size image, List<(Rectangle, byte[])> parts)
        {
            List<(Rectangle, Bitmap)> decoded = new List<(Rectangle, Bitmap)>(parts.Count);
            try
            {
                foreach ((Rectangle, byte[]) p in parts)
                {
                    Rectangle at = p.Item1; byte[] data = p.Item2;
                    Bitmap part = new Bitmap(new MemoryStream(data));
                    decoded.Add((at, part));
                }

                lock (sync)
                {
                    if (Frame == null || frameSize != image) return false;
                    using (Graphics g = Graphics.FromImage(Frame))
                    {
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        foreach ((Rectangle, Bitmap) d in decoded)
                        {
                            Rectangle at = d.Item1; Bitmap part = d.Item2;
                            // Clips to the smaller of part and target, so an oversized part cannot
                            // spill past its rectangle. A 70x50 part drawn into a 64x64 slot
                            // copies 64x50.
                            Rectangle source = new Rectangle(0, 0, Math.Min(part.Width, at.Width), Math.Min(part.Height, at.Height));
                            g.DrawImage(part, new Rectangle(at.Location, source.Size), source, GraphicsUnit.Pixel);
                            // Grows the dirty area to cover every patch. (0,0,10,10) joined with
                            // (50,50,10,10) gives (0,0,60,60).
                            pending = pending.IsEmpty ? at : Rectangle.Union(pending, at);
                        }
                    }
                }
            }
            finally { foreach ((Rectangle, Bitmap) d in decoded) d.Item2.Dispose(); }
            QueuePaint();
            return true;
        }

        private void QueuePaint()
        {
            lock (sync) { if (paintQueued) return; paintQueued = true; }
            try
            {
                // BeginInvoke throws when the handle is not created or is already disposed.
                // Clearing the flag lets a later update try again.
                BeginInvoke(new Action(PaintPending));
            }
            catch
            {
                lock (sync) { paintQueued = false; }
            }
        }

        private void PaintPending()
        {
            Rectangle todo;
            lock (sync) { todo = pending; pending = Rectangle.Empty; paintQueued = false; }
            // In message mode, or with nothing pending, the whole control is repainted.
            if (todo.IsEmpty || Message != null) { Invalidate(); return; }
            Rectangle shown = ImageRect();
            if (shown.IsEmpty || frameSize.Width == 0) { Invalidate(); return; }
            // Scales frame pixels to screen pixels. With a 1920-wide frame shown 960 wide, ratio
            // 0.5 turns Left 100 and Right 300 into 50 and 150 past shown.X. Left and top round
            // down, right and bottom round up, and 2 pixels are added on each side to cover
            // bilinear spread and rounding.
            float ratioX = (float)shown.Width / frameSize.Width, ratioY = (float)shown.Height / frameSize.Height;
            Rectangle area = Rectangle.FromLTRB(
                shown.X + (int)(todo.Left * ratioX) - 2, shown.Y + (int)(todo.Top * ratioY) - 2,
                shown.X + (int)Math.Ceiling(todo.Right * ratioX) + 2, shown.Y + (int)Math.Ceiling(todo.Bottom * ratioY) + 2);
            Invalidate(area);
        }

        public Bitmap Snapshot()
        {
            // Returns an independent copy the caller owns and must dispose, or null before the
            // first frame.
            lock (sync) return Frame == null ? null : new Bitmap(Frame);
        }

        /// <summary>
        /// Returns empty when there is no frame. In fit mode f is the smaller ratio: a 1920x1080
        /// frame in an 800x600 control gives f ≈ 0.4167, so 800x450 at (0,75). Otherwise the image
        /// is placed at remoteSize, centered, with offsets clamped at 0 so a larger image anchors
        /// top-left.
        /// </summary>
        private Rectangle ImageRect()
        {
            Size source, target;
            lock (sync) { if (Frame == null) return Rectangle.Empty; source = frameSize; target = remoteSize; }
            if (!Fit)
            {
                int sx = Math.Max(0, (Width - target.Width) / 2), sy = Math.Max(0, (Height - target.Height) / 2);
                return new Rectangle(sx, sy, target.Width, target.Height);
            }
            float f = Math.Min((float)Width / source.Width, (float)Height / source.Height);
            int w = (int)(source.Width * f), h = (int)(source.Height * f);
            return new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle shown = ImageRect();
            if (!shown.IsEmpty && Message == null)
            {
                // Only the area around the image is filled, so the pixels under the frame are not
                // cleared first and do not flicker.
                using (SolidBrush back = new SolidBrush(BackColor))
                using (Region gap = new Region(ClientRectangle))
                {
                    gap.Exclude(shown);
                    g.FillRegion(back, gap);
                }
                // Only the part of the image inside the clip is drawn. Its source rectangle comes
                // from the inverse of PaintPending's ratios.
                Rectangle paint = Rectangle.Intersect(e.ClipRectangle, shown);
                if (paint.IsEmpty) return;
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                lock (sync)
                {
                    // ImageRect released the lock, so the frame is checked again before drawing.
                    if (Frame == null) return;
                    float ratioX = (float)frameSize.Width / shown.Width, ratioY = (float)frameSize.Height / shown.Height;
                    RectangleF source = new RectangleF((paint.X - shown.X) * ratioX, (paint.Y - shown.Y) * ratioY,
                                                       paint.Width * ratioX, paint.Height * ratioY);
                    g.DrawImage(Frame, paint, source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, edges);
                }
                return;
            }
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = Theme.Sf(this, 1f);
            int cx = Width / 2, cy = MarkY(s);
            if (Failed)
            {
                using (Pen p = new Pen(Color.FromArgb(214, 84, 72), 3.5f * s))
                {
                    g.DrawEllipse(p, cx - 26 * s, cy - 26 * s, 52 * s, 52 * s);
                    using (Font f = Theme.F(20f, FontStyle.Bold))
                    TextRenderer.DrawText(g, "!", f, new Rectangle(cx - (int)(26 * s), cy - (int)(26 * s), (int)(52 * s), (int)(52 * s)), Color.FromArgb(214, 84, 72), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
            else
            {
                for (int i = 0; i < 12; i++)
                {
                    double a = Math.PI * 2 * i / 12;
                    // Brightness runs from 40 to 238 by position relative to spin. With spin 3,
                    // dot 3 gets 40 and dot 2 gets 238, so the brightest dot moves forward as spin
                    // grows.
                    int bright = 40 + ((i - spin + 12) % 12) * 18;
                    using (SolidBrush dot = new SolidBrush(Color.FromArgb(Math.Min(255, bright), Theme.Gold)))
                        g.FillEllipse(dot, cx + (float)Math.Cos(a) * 26 * s - 4 * s, cy + (float)Math.Sin(a) * 26 * s - 4 * s, 8 * s, 8 * s);
                }
            }
            // The message sits 46 scaled units below the mark, with 40 units of margin on each
            // side, wrapping right to left.
            using (Font f2 = Theme.F(12f, FontStyle.Regular))
                TextRenderer.DrawText(g, Message ?? "", f2, new Rectangle((int)(40 * s), cy + (int)(46 * s), Width - (int)(80 * s), (int)(70 * s)), Color.FromArgb(220, 228, 224), TextFormatFlags.HorizontalCenter | TextFormatFlags.RightToLeft | TextFormatFlags.WordBreak);
        }

        public string Message;
        public bool Failed = false;
        private long lastMove = 0;
        private int spin = 0;
        private readonly Timer spinner;
        /// <summary>
        /// The mark is raised 70 times k above center when Failed, otherwise 30, to leave room for
        /// the message beneath it.
        /// </summary>
        public int MarkY(float k) { return Height / 2 - (int)((Failed ? 70 : 30) * k); }
        /// <summary>
        /// The bool is true for keyboard payloads and false for mouse payloads.
        /// </summary>
        public event Action<byte[], bool> Input;
        public event Action<string[]> FilesDropped;

        /// <summary>
        /// Hit test that fails outside the shown image. When it succeeds, nx and ny run from 0 to 1
        /// across it.
        /// </summary>
        private bool Map(Point p, out float nx, out float ny)
        {
            Rectangle r = ImageRect();
            nx = ny = 0;
            if (r.Width == 0 || !r.Contains(p)) return false;
            nx = (float)(p.X - r.X) / r.Width;
            ny = (float)(p.Y - r.Y) / r.Height;
            return true;
        }
        /// <summary>
        /// Builds 14 bytes: action, button, x and y as floats at offsets 2 and 6, and delta as an
        /// int at offset 10, in BitConverter's machine byte order. Coordinates are clamped to 0..1,
        /// so a release outside the image still carries a valid position.
        /// </summary>
        private byte[] MousePayload(byte action, byte button, Point p, int delta = 0)
        {
            Rectangle r = ImageRect();
            float fx = r.Width == 0 ? 0 : Math.Max(0, Math.Min(1, (float)(p.X - r.X) / r.Width));
            float fy = r.Height == 0 ? 0 : Math.Max(0, Math.Min(1, (float)(p.Y - r.Y) / r.Height));
            byte[] b = new byte[14];
            b[0] = action; b[1] = button;
            BitConverter.GetBytes(fx).CopyTo(b, 2); BitConverter.GetBytes(fy).CopyTo(b, 6);
            BitConverter.GetBytes(delta).CopyTo(b, 10);
            return b;
        }
        /// <summary>
        /// Builds 5 bytes: the key code as an int, then 1 for down or 0 for up.
        /// </summary>
        private static byte[] KeyPayload(int vk, bool down)
        {
            byte[] b = new byte[5]; BitConverter.GetBytes(vk).CopyTo(b, 0); b[4] = (byte)(down ? 1 : 0);
            return b;
        }

        /// <summary>
        /// The last point that produced a mouse payload. ReleaseAll reuses it as the position for
        /// button-up payloads.
        /// </summary>
        private Point lastAt;

        private void SendMouse(byte action, MouseButtons button, Point p, int delta = 0)
        {
            // Any button other than middle or right, including None on moves and the wheel,
            // becomes id 0.
            byte id = button == MouseButtons.Middle ? (byte)2 : button == MouseButtons.Right ? (byte)1 : (byte)0;
            if (!ControlEnabled) return;
            // An up is sent only for a button recorded as down, so a press that began outside the
            // image is never released remotely. Every other action needs the point inside the
            // image.
            if (action == 2) { if (!buttonsDown.Remove(id)) return; }
            else { float sx, sy; if (!Map(p, out sx, out sy)) return; }
            if (action == 1) buttonsDown.Add(id);
            lastAt = p;
            if (Input != null) Input(MousePayload(action, id, p, delta), false);
        }

        public void ReleaseAll()
        {
            // Sends key-ups first, then button-ups at lastAt. Clearing both sets makes a second
            // call send nothing.
            foreach (int vk in keysDown) { if (Input != null) Input(KeyPayload(vk, false), true); }
            keysDown.Clear();
            foreach (byte id in buttonsDown) { if (Input != null) Input(MousePayload(2, id, lastAt), false); }
            buttonsDown.Clear();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Moves are sent only once at least 25 units of Compat.Tick64 have passed since the
            // last one. The pointer shape updates on every move.
            long now = Compat.Tick64; if (now - lastMove >= 25) { lastMove = now; SendMouse(0, e.Button, e.Location); }
            UpdatePointer(); base.OnMouseMove(e);
        }
        /// <summary>
        /// Taking focus on press lets the keystrokes that follow reach this control.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); SendMouse(1, e.Button, e.Location); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { SendMouse(2, e.Button, e.Location); base.OnMouseUp(e); }
        protected override void OnMouseWheel(MouseEventArgs e)
        { SendMouse(3, MouseButtons.None, e.Location, e.Delta); base.OnMouseWheel(e); }

        public Func<Keys, bool> Shortcut;
        /// <summary>
        /// Claims every key, so arrows, Tab and similar keys arrive as key events instead of moving
        /// focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { return true; }
        private void SendKey(KeyEventArgs e, bool down)
        {
            if (!ControlEnabled) return;
            int key = (int)e.KeyCode;
            // Auto-repeat downs are still sent each time. An up for a key never recorded as down
            // is swallowed without a payload.
            if (down) keysDown.Add(key); else if (!keysDown.Remove(key)) { e.Handled = true; return; }
            if (Input != null) Input(KeyPayload(key, down), true);
            // SuppressKeyPress stops a KeyPress from following the forwarded key.
            e.Handled = true; e.SuppressKeyPress = true;
        }
        protected override void OnKeyDown(KeyEventArgs e) { SendKey(e, true); base.OnKeyDown(e); }
        protected override void OnKeyUp(KeyEventArgs e) { SendKey(e, false); base.OnKeyUp(e); }
        /// <summary>
        /// Losing focus releases held keys, but mouse buttons stay recorded until their ups or
        /// ReleaseAll.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            foreach (int key in keysDown) { if (Input != null) Input(KeyPayload(key, false), true); }
            keysDown.Clear();
            base.OnLostFocus(e);
        }
        /// <summary>
        /// Shortcut gets the first look at every key. A claimed key is not forwarded, and with
        /// control on a down and an up of code 0xFF are sent instead. Returning false while control
        /// is on and focused passes the key to OnKeyDown instead of command processing.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (Shortcut != null && Shortcut(keyData))
            {
                if (ControlEnabled)
                {
                    if (Input != null) Input(KeyPayload(0xFF, true), true);
                    if (Input != null) Input(KeyPayload(0xFF, false), true);
                }
                return true;
            }
            if (ControlEnabled && Focused) return false;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            // Only file drops are accepted, and only as a copy.
            e.Effect = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            base.OnDragEnter(e);
        }
        protected override void OnDragDrop(DragEventArgs e)
        {
            string[] files = e.Data == null ? null : e.Data.GetData(DataFormats.FileDrop) as string[];
            // The dropped paths are passed on unchanged.
            if (files != null && FilesDropped != null) FilesDropped(files);
            base.OnDragDrop(e);
        }
    }
}
