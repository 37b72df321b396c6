/*
 * Draws a chat transcript by hand: message bubbles, centred system notes and file cards with
 * action buttons, plus a thumb-only scrollbar in a fixed left gutter. Add and DropOffers change
 * the entries and call Relayout. Relayout measures every entry's height into the running total and
 * then clamps or pins the scroll offset. OnPaint stacks entries from Pad minus scroll and draws
 * only the visible ones. While drawing, it refills rows (bubble rectangles for the copy menu) and
 * hits (button rectangles with their actions), so mouse handling always matches the last paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ObvaLix;

/// <summary>
/// واجهة المحادثة التي يرسمها البرنامج بنفسه، لا عناصر نصية من النظام.
/// فقاعات مرسومة ردّ ردّ، وشريط تمرير مرسوم
/// ويتصرّف كما يتصرّف شريط تمرير حقيقي: يسحب، ويقلّب صفحة بالنقرة، ويكرّ بالدولاب.
/// كل عناصرها تقرأ حجمها من مقياس النافذة فتكبر مع تكبيرها.
/// </summary>
public class ChatView : Control
{
    /// <summary>
    /// Height, BubbleWidth and TextSize are written by MeasureOne and read by the Draw methods, so
    /// they are only meaningful after a Relayout.
    /// </summary>
    public class Entry
    {
        public string Who = "";
        public string Text = "";
        public bool Mine;
        public bool System;
        public bool ShowName;
        public DateTime Time;
        /// <summary>بطاقة ملف، إن كانت رسالة لملف</summary>
        public FileCard? File;
        internal int Height, BubbleWidth;
        internal Size TextSize;
    }

    static readonly Color Mine = Color.FromArgb(220, 243, 229);
    static readonly Color Page = Color.FromArgb(246, 247, 244);
    static readonly Color Pill = Color.FromArgb(234, 237, 232);

    /// <summary>
    /// Used for measuring; the draw calls use matching wrap flags, so text wraps at the same points
    /// it was measured at.
    /// </summary>
    const TextFormatFlags Wrap = TextFormatFlags.NoPrefix | TextFormatFlags.RightToLeft |
                                 TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;

    readonly List<Entry> entries = new();
    /// <summary>
    /// Button rectangles from the last paint, paired with what a click does; OnMouseMove and
    /// OnMouseUp hit-test against these.
    /// </summary>
    readonly List<(Rectangle Rect, Action Do)> hits = new();
    /// <summary>
    /// Rectangles of the entries drawn in the last paint; off-screen entries are absent because
    /// OnPaint skips them.
    /// </summary>
    readonly List<(Rectangle Rect, Entry E)> rows = new();
    readonly Font textFont = Theme.F(10f), nameFont = Theme.F(8.5f, FontStyle.Bold),
                 timeFont = Theme.F(7.5f), noteFont = Theme.F(8.5f), fileFont = Theme.F(9.5f, FontStyle.Bold),
                 extFont = Theme.F(7.5f, FontStyle.Bold), buttonFont = Theme.F(8.5f, FontStyle.Bold);
    /// <summary>
    /// scroll is the pixel offset from the top, kept in 0..MaxScroll; total is the full content
    /// height including top and bottom Pad.
    /// </summary>
    int scroll, total;
    bool dragging, overThumb;
    /// <summary>
    /// Mouse Y and scroll offset captured when a thumb drag starts; each move is applied relative
    /// to these, not cumulatively.
    /// </summary>
    int dragFrom, dragScroll;

    public ChatView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Page;
        RightToLeft = RightToLeft.Yes;
        var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, Font = Theme.F(10f) };
        // For a file card this copies the file name, otherwise the message text; clipboard errors
        // are swallowed.
        menu.Items.Add("نسخ النص", null, (_, _) =>
        {
            if (menuEntry == null) return;
            try { Clipboard.SetText(menuEntry.File?.Name ?? menuEntry.Text); } catch { }
        });
        // Finds the entry under the cursor as the menu opens and cancels it over empty space, so
        // the menu only appears on a bubble or card.
        menu.Opening += (_, e) =>
        {
            var p = PointToClient(Cursor.Position);
            menuEntry = rows.FirstOrDefault(x => x.Rect.Contains(p)).E;
            if (menuEntry == null) e.Cancel = true;
        };
        ContextMenuStrip = menu;
    }
    Entry? menuEntry;

    /// <summary>
    /// The fonts are owned by this control and are released with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            foreach (var f in new Font[] { textFont, nameFont, timeFont, noteFont, fileFont, extFont, buttonFont }) f.Dispose();
        base.Dispose(disposing);
    }

    // قياس الحجم

    /// <summary>مقياس هذه النافذة، كي يكبر ما نرسمه مع تكبيرها</summary>
    int K(float v) => Theme.S(this, v);

    int Gutter => K(10f);            // عمود ثابت على اليسار (خارج الإزاحة) للتمرير
    int Pad => K(12f);
    /// <summary>
    /// Floored at K(120) so very narrow windows still lay out; at scale 1 a 500 px wide control
    /// gives 500 - 10 - 24 = 466.
    /// </summary>
    int ContentWidth => Math.Max(K(120f), ClientSize.Width - Gutter - Pad * 2);
    int MaxScroll => Math.Max(0, total - ClientSize.Height);
    bool Scrollable => total > ClientSize.Height;

    /// <summary>عدد الملفات التي تنتظر الحفظ</summary>
    public int PendingOffers => entries.Count(x => x.File is { State: FileState.Offered, Save: not null });

    /// <summary>ترفض كل ملف لم يُرفض أو يُحفظ بعد (يُستدعى عند انقطاع الجلسة)</summary>
    public void DropOffers()
    {
        // Clearing Save removes the Save/Refuse buttons, which shrinks the card, so heights are
        // re-measured.
        foreach (var x in entries)
            if (x.File is { State: FileState.Offered } f)
            {
                f.Save = null;
                f.State = FileState.Refused;
            }
        Relayout();
    }

    public void Add(Entry e)
    {
        // Being within K(8) of the bottom counts as "at bottom", so new messages keep the view
        // pinned there; otherwise the reader's position is kept.
        var wasBottom = scroll >= MaxScroll - K(8f);
        var last = entries.LastOrDefault();
        // اسم المرسل يُعرض مع أول رسالة في كل مجموعة فقط
        e.ShowName = !e.System && e.File == null && !e.Mine &&
                     (last == null || last.System || last.File != null || last.Mine || last.Who != e.Who);
        entries.Add(e);
        Relayout(wasBottom);
    }

    /// <summary>يعيد قياس كل الرسائل بعرض النافذة الحالي</summary>
    public void Relayout(bool toEnd = false)
    {
        // Measuring needs a Graphics from the handle, so creation is forced here; without a handle
        // nothing is measured.
        if (!IsHandleCreated) CreateControl();
        if (!IsHandleCreated) return;
        // Decided before Measure because MaxScroll changes once total is recomputed.
        var bottom = toEnd || !(scroll < MaxScroll - K(8f));
        using (var g = CreateGraphics()) Measure(g);
        scroll = bottom ? MaxScroll : Math.Min(scroll, MaxScroll);
        Invalidate();
    }

    void Measure(Graphics g)
    {
        var contentW = ContentWidth;
        total = Pad;
        foreach (var e in entries)
        {
            e.Height = MeasureOne(g, e, contentW);
            total += e.Height;
        }
        total += Pad;
    }

    int MeasureOne(Graphics g, Entry e, int contentW)
    {
        // Text height plus K(10) of pill padding plus K(10) of spacing; DrawNote draws the pill
        // TextSize.Height + K(10) tall, K(4) below the slot top.
        if (e.System)
        {
            e.TextSize = TextRenderer.MeasureText(g, e.Text, noteFont,
                new Size((int)(contentW * 0.9) - K(24f), int.MaxValue), Wrap);
            return e.TextSize.Height + K(10f) + K(10f);
        }
        // K(66) header, K(42) button row only when Actions offers buttons, K(10) gap. Actions
        // depends on state and file existence, so a state change needs Relayout for the height to
        // follow.
        if (e.File != null) return K(66f) + (Actions(e.File).Count > 0 ? K(42f) : 0) + K(10f);
        // Bubbles take at most 82% of the content width, minus K(12) inner padding on each side;
        // at scale 1 with contentW 466 that gives 382 and 358.
        var maxBubble = (int)(contentW * 0.82);
        var textMax = maxBubble - K(24f);
        e.TextSize = TextRenderer.MeasureText(g, e.Text, textFont, new Size(textMax, int.MaxValue), Wrap);
        var nameW = e.ShowName ? TextRenderer.MeasureText(g, e.Who, nameFont).Width : 0;
        // Widest of text and name, at least K(54), plus padding, capped; a 100 px text with no
        // name gives max(100, 54) + 24 = 124.
        e.BubbleWidth = Math.Min(maxBubble, Math.Max(Math.Max(e.TextSize.Width, nameW), K(54f)) + K(24f));
        // Inner top pad, optional name line, text, time row and bottom pad, plus an outer margin
        // of K(10) with a name or K(6) without; DrawMessage subtracts the same margin.
        return K(8f) + (e.ShowName ? K(18f) : 0) + e.TextSize.Height + K(16f) + K(6f) + (e.ShowName ? K(10f) : K(6f));
    }

    // الرسم
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A width change alters wrapping, so every height is re-measured.
        if (IsHandleCreated && entries.Count > 0) Relayout();
    }

    protected override void OnPaint(PaintEventArgs pe)
    {
        var g = pe.Graphics;
        g.Clear(Page);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Rebuilt on each paint so clicks and the context menu only see what is currently on
        // screen.
        hits.Clear();
        rows.Clear();
        var contentW = ContentWidth;
        var left = Gutter + Pad;                    // الرسائل المُستلمة من اليمين
        var right = left + contentW;                // ويسارها رسائلي
        var y = Pad - scroll;
        foreach (var e in entries)
        {
            // Entries wholly above or below the view are skipped, but y still advances by their
            // height.
            if (y + e.Height >= 0 && y <= ClientSize.Height)
            {
                if (e.System) DrawNote(g, e, left, contentW, y);
                else if (e.File != null) DrawFile(g, e, left, right, y);
                else DrawMessage(g, e, left, right, y);
            }
            y += e.Height;
        }

        // الشريط ثابت في العمود الخاص به، منفصل عن المنطقة التي تُرسم عليها الرسائل
        var thumb = Thumb();
        // The thumb is more opaque while hovered or dragged.
        if (!thumb.IsEmpty)
            using (var p = Theme.Round(thumb, thumb.Width / 2f))
            using (var b = new SolidBrush(Color.FromArgb(overThumb || dragging ? 120 : 70, 60, 70, 64)))
                g.FillPath(b, p);

        if (entries.Count == 0)
            TextRenderer.DrawText(g, "لا رسائل بعد. اكتب للطرف الآخر من الأسفل.", noteFont,
                new Rectangle(left, K(30f), contentW, K(40f)), Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.RightToLeft | TextFormatFlags.WordBreak);
    }

    void DrawNote(Graphics g, Entry e, int left, int w, int y)
    {
        // Centred pill, as wide as its text plus padding but never wider than the column.
        var nw = Math.Min(w, e.TextSize.Width + K(24f));
        var r = new Rectangle(left + (w - nw) / 2, y + K(4f), nw, e.TextSize.Height + K(10f));
        using (var p = Theme.Round(r, K(10f)))
        using (var b = new SolidBrush(Pill))
            g.FillPath(b, p);
        TextRenderer.DrawText(g, e.Text, noteFont, Rectangle.Inflate(r, -K(12f), -K(5f)),
            Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.RightToLeft |
            TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
        rows.Add((r, e));
    }

    void DrawMessage(Graphics g, Entry e, int left, int right, int y)
    {
        // With a name the extra outer margin goes above the bubble, separating sender groups.
        var top = y + (e.ShowName ? K(6f) : K(2f));
        var h = e.Height - (e.ShowName ? K(10f) : K(6f));
        var w = e.BubbleWidth;
        // My messages sit against the left edge and received ones against the right.
        var r = new Rectangle(e.Mine ? left : right - w, top, w, h);

        using (var p = Theme.Round(r, K(10f)))
        using (var b = new SolidBrush(e.Mine ? Mine : Color.White))
        {
            g.FillPath(b, p);
            // Only the white received bubbles get an outline.
            if (!e.Mine)
                using (var pen = new Pen(Theme.Line))
                    g.DrawPath(pen, p);
        }

        var ty = r.Y + K(8f);
        var flags = TextFormatFlags.RightToLeft | TextFormatFlags.Right |
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        if (e.ShowName)
        {
            TextRenderer.DrawText(g, e.Who, nameFont, new Rectangle(r.X + K(12f), ty, r.Width - K(24f), K(18f)),
                Theme.Green, flags);
            ty += K(18f);
        }
        TextRenderer.DrawText(g, e.Text, textFont, new Rectangle(r.X + K(12f), ty, r.Width - K(24f), e.TextSize.Height),
            Theme.Text, TextFormatFlags.RightToLeft | TextFormatFlags.Right | TextFormatFlags.WordBreak |
            TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, e.Time.ToString("HH:mm"), timeFont,
            new Rectangle(r.X + K(10f), r.Bottom - K(20f), r.Width - K(20f), K(16f)),
            Theme.Muted, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        rows.Add((r, e));
    }

    // بطاقة الملف والإجراءات
    /// <summary>الأزرار الممكنة الآن، مرتّبة كما تُرسم من اليمين</summary>
    List<(string Text, bool Primary, Action Do)> Actions(FileCard c)
    {
        // Buttons come in right-to-left draw order. An offer with a save callback gets Save and
        // Refuse. A saved file that still exists gets Open when openable, and Show in folder,
        // which is primary when there is no Open. A sent file that exists gets Show in folder.
        // Every other case gets no buttons and no button row.
        var result = new List<(string, bool, Action)>();
        var haveFile = !string.IsNullOrEmpty(c.Path) && File.Exists(c.Path);
        switch (c.State)
        {
            case FileState.Offered when c.Save != null:
                result.Add(("حفظ", true, () => SaveFile(c)));
                result.Add(("رفض", false, () => { c.Save = null; c.State = FileState.Refused; Relayout(); }));
                break;
            case FileState.Saved when haveFile:
                if (c.Openable) result.Add(("فتح", true, () => Open(c.Path)));
                result.Add(("إظهار في المجلد", !c.Openable, () => ShowInFolder(c.Path)));
                break;
            case FileState.Sent when haveFile:
                result.Add(("إظهار في المجلد", false, () => ShowInFolder(c.Path)));
                break;
        }
        return result;
    }

    void SaveFile(FileCard c)
    {
        try
        {
            // A null or empty path from the callback, or an exception, marks the card Failed; Save
            // is cleared afterwards so it cannot run twice.
            c.Path = c.Save!() ?? "";
            c.State = c.Path == "" ? FileState.Failed : FileState.Saved;
        }
        catch { c.State = FileState.Failed; }
        c.Save = null;
        Relayout();
    }

    static void Open(string path)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { }
    }

    static void ShowInFolder(string path)
    {
        // Explorer's /select switch opens the containing folder with the file highlighted.
        try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\""); }
        catch { }
    }

    /// <summary>
    /// Saved reads as sent on my own cards; the default arm covers Failed and any other state.
    /// </summary>
    static string Status(FileCard c) => c.State switch
    {
        FileState.Offered => "يريد الطرف الآخر إرساله إليك",
        FileState.Saved => c.Mine ? "أُرسل" : "حُفظ في مجلد التنزيلات",
        FileState.Refused => "رُفض ولم يُحفظ",
        FileState.Sending => "جارٍ الإرسال…",
        FileState.Sent => "أُرسل",
        _ => c.Mine ? "تعذّر الإرسال" : "تعذّر الحفظ",
    };

    void DrawFile(Graphics g, Entry e, int left, int right, int y)
    {
        var c = e.File!;
        var acts = Actions(c);
        // Cards are at most K(300) wide and are anchored like bubbles: mine left, received right.
        var w = Math.Min(right - left, K(300f));
        var r = new Rectangle(c.Mine ? left : right - w, y + K(2f), w, e.Height - K(10f));
        using (var p = Theme.Round(r, K(10f)))
        using (var b = new SolidBrush(c.Mine ? Mine : Color.White))
        {
            g.FillPath(b, p);
            // Pending offers get a thicker gold outline to draw attention.
            using (var pen = new Pen(c.State == FileState.Offered ? Theme.Gold : Theme.Line,
                                     c.State == FileState.Offered ? 1.5f : 1f))
                g.DrawPath(pen, p);
        }

        // Extension badge at the top right; it turns grey when the file was refused or failed.
        var icon = new Rectangle(r.Right - K(12f) - K(42f), r.Y + K(12f), K(42f), K(42f));
        using (var p = Theme.Round(icon, K(8f)))
        using (var brush = new SolidBrush(c.State is FileState.Refused or FileState.Failed
            ? Color.FromArgb(170, 174, 170) : Theme.ColorFor(c.Extension)))
            g.FillPath(brush, p);
        TextRenderer.DrawText(g, c.Extension, extFont, icon, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);

        // Name and status lines fill the space between the left padding and the badge, ending with
        // an ellipsis if too long.
        var textRight = icon.X - K(10f);
        var lf = TextFormatFlags.RightToLeft | TextFormatFlags.Right | TextFormatFlags.NoPrefix |
                 TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        TextRenderer.DrawText(g, c.Name, fileFont, new Rectangle(r.X + K(12f), r.Y + K(13f), textRight - (r.X + K(12f)), K(22f)), Theme.Text, lf);
        var sc = c.State switch
        {
            FileState.Offered => Theme.GoldDark,
            FileState.Refused or FileState.Failed => Theme.Red,
            FileState.Saved or FileState.Sent => Theme.Green,
            _ => Theme.Muted,
        };
        TextRenderer.DrawText(g, $"{FileCard.FormatSize(c.Size)}  •  {Status(c)}", noteFont,
            new Rectangle(r.X + K(12f), r.Y + K(36f), textRight - (r.X + K(12f)), K(18f)), sc, lf);
        // Added before the early return so cards without buttons can still be copied.
        rows.Add((r, e));

        if (acts.Count == 0) return;
        // أزرار تحت البطاقة من اليمين، كلٌّ يلي سابقه
        var line = r.Y + K(66f);
        using (var pen = new Pen(Theme.Line)) g.DrawLine(pen, r.X + K(10f), line - K(1f), r.Right - K(10f), line - K(1f));
        // cx starts at the right inner edge; each button is placed to its left, then cx moves left
        // by its width plus K(8).
        var cx = r.Right - K(12f);
        foreach (var (text, primary, act) in acts)
        {
            var bw = TextRenderer.MeasureText(g, text, buttonFont).Width + K(24f);
            var br = new Rectangle(cx - bw, line + K(7f), bw, K(28f));
            using (var p = Theme.Round(br, K(6f)))
            {
                if (primary)
                    using (var brush = new SolidBrush(Theme.Green)) g.FillPath(brush, p);
                else
                    using (var brush = new SolidBrush(Color.White))
                    using (var pen = new Pen(Theme.Green, 1.2f))
                    {
                        g.FillPath(brush, p);
                        g.DrawPath(pen, p);
                    }
            }
            TextRenderer.DrawText(g, text, buttonFont, br, primary ? Color.White : Theme.Green,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.RightToLeft);
            hits.Add((br, act));
            cx -= bw + K(8f);
        }
    }

    // التمرير

    Rectangle Thumb()
    {
        // Proportional thumb with a K(36) minimum: height 400 and total 1600 give h = 100, and
        // scroll 600 of MaxScroll 1200 gives y = 600 * 300 / 1200 = 150. The long cast keeps the
        // product from overflowing.
        if (!Scrollable) return Rectangle.Empty;
        var track = ClientSize.Height;
        var h = Math.Max(K(36f), track * track / Math.Max(1, total));
        var y = MaxScroll == 0 ? 0 : (int)((long)scroll * (track - h) / MaxScroll);
        // الشريط في العمود الخاص به يسار النافذة، ولا يغطّي الرسائل
        return new Rectangle(K(3f), y, K(overThumb || dragging ? 7 : 5), h);
    }

    void ScrollTo(int v)
    {
        // Clamped to 0..MaxScroll, and repaints only when the offset actually changes.
        v = Math.Max(0, Math.Min(MaxScroll, v));
        if (v == scroll) return;
        scroll = v;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        var t = Thumb();
        // The gutter gets K(4) of slack. A press on the thumb starts a drag with mouse capture, so
        // moves outside the control still arrive.
        if (e.Button == MouseButtons.Left && !t.IsEmpty && e.X <= Gutter + K(4f))
        {
            if (e.Y >= t.Y && e.Y <= t.Bottom)
            {
                dragging = true;
                dragFrom = e.Y;
                dragScroll = scroll;
                Capture = true;
            }
            else
            {
                // A press above or below the thumb pages by 90% of the view, which is 360 px for a
                // 400 px tall control.
                ScrollTo(scroll + (e.Y < t.Y ? -1 : 1) * ClientSize.Height * 9 / 10);
            }
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragging)
        {
            // Thumb travel maps onto MaxScroll; with track 400, thumb 100 and MaxScroll 1200, a 30
            // px drag scrolls 30 * 1200 / 300 = 120.
            var track = Math.Max(1, ClientSize.Height - Thumb().Height);
            ScrollTo(dragScroll + (int)((long)(e.Y - dragFrom) * MaxScroll / track));
            return;
        }
        // Hover is set anywhere in the gutter column, not only over the thumb.
        var over = Scrollable && e.X <= Gutter + K(4f);
        if (over != overThumb) { overThumb = over; Invalidate(); }
        // Shows a hand cursor over any button drawn in the last paint.
        Cursor = hits.Any(h => h.Rect.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (overThumb) { overThumb = false; Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Ending a drag consumes the release, so letting go over a button does not also press it.
        if (dragging) { dragging = false; Capture = false; Invalidate(); return; }
        if (e.Button == MouseButtons.Left)
            hits.FirstOrDefault(h => h.Rect.Contains(e.Location)).Do?.Invoke();
        base.OnMouseUp(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Each notch of 120 scrolls K(60); a touchpad's smaller deltas scroll their share of it.
        ScrollTo(scroll - e.Delta * K(60f) / 120);
        base.OnMouseWheel(e);
    }

    // المرور فوق المحادثة يعطيها التركيز، فيوجّه عجلة الفأرة إليها لا إلى النافذة.
    protected override void OnMouseEnter(EventArgs e)
    {
        // Focus is taken only when the form's active control is not a TextBox, so hovering does
        // not steal focus from typing.
        if (!Focused && Scrollable && FindForm()?.ActiveControl is not TextBox) Focus();
        base.OnMouseEnter(e);
    }
}
