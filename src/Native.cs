using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace ObvaLix;

/// <summary>Win32 calls the app makes: the cursor, input injection, desktops, windows and
/// elevation.</summary>
internal static class Native
{
    /// <summary>The system's standard cursor shapes. A cursor is identified by its shared
    /// handle, so matching against these few names the shape without rendering it.</summary>
    private static readonly int[] standardCursors =
    [
        32512, 32513, 32514, 32515, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650, 32651,
    ];

    /// <summary>
    /// Filled on first use from LoadCursor, mapping each shared handle to its standard id; when two
    /// ids share a handle, the first one in the list keeps it.
    /// </summary>
    private static Dictionary<nint, int>? cursorIds;

    public const int WM_CLIPBOARDUPDATE = 0x031D;

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public nint hCursor;
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    /// <summary>The cursor being shown on the client screen, what it is, and where it is;
    /// hidden when there is none or the client has switched it off.</summary>
    public static (nint Handle, Point Point, int Id, bool Visible) CurrentCursor()
    {
        // cbSize must be set before the call, or GetCursorInfo fails.
        var info = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
        // Flag bit 1 is set while the cursor is showing; with it clear, or with no handle, the
        // cursor is reported as hidden.
        if (!GetCursorInfo(ref info) || (info.flags & 1) == 0 || info.hCursor == IntPtr.Zero)
            return (IntPtr.Zero, Point.Empty, 0, false);
        cursorIds ??= MapStandardCursors();
        // A handle outside the standard set is still reported as visible, under id 32512, the
        // first standard shape in the list.
        return (info.hCursor, new Point(info.x, info.y),
            cursorIds.TryGetValue(info.hCursor, out var id) ? id : 32512, true);
    }

    /// <summary>The system's own shapes - the handles LoadCursor returns; every other cursor is
    /// one some application loaded itself and is only recognisable as a picture.</summary>
    static Dictionary<nint, int> MapStandardCursors()
    {
        var map = new Dictionary<nint, int>();
        foreach (var id in standardCursors)
        {
            var handle = LoadCursor(IntPtr.Zero, id);
            if (handle != IntPtr.Zero && !map.ContainsKey(handle)) map[handle] = id;
        }

        return map;
    }

    [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CURSORINFO ci);
    [DllImport("user32.dll")] static extern bool GetIconInfo(nint icon, out ICONINFO ii);
    [DllImport("user32.dll")] static extern nint LoadCursor(nint instance, nint name);
    [DllImport("user32.dll")] static extern bool DrawIconEx(nint hdc, int x, int y, nint icon, int w, int h, int step, nint brush, int flags);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint o);

    /// <summary>Moves the cursor to the given screen position.</summary>
    [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);

    /// <summary>Draws the cursor with its hot spot at the given point.</summary>
    public static void DrawCursor(Graphics g, nint handle, int x, int y)
    {
        int hotX = 0, hotY = 0;
        // GetIconInfo hands back copies of the mask and colour bitmaps, which the caller must
        // delete or they leak a GDI object on every draw.
        if (GetIconInfo(handle, out var info))
        {
            hotX = info.xHotspot;
            hotY = info.yHotspot;
            if (info.hbmMask != IntPtr.Zero) DeleteObject(info.hbmMask);
            if (info.hbmColor != IntPtr.Zero) DeleteObject(info.hbmColor);
        }

        // The HDC locks the Graphics until it is released, so drawing through g in between would
        // throw.
        var hdc = g.GetHdc();
        try
        {
            // Width and height of 0 draw at the cursor's own size; flags 3 draw both the mask and
            // the image.
            DrawIconEx(hdc, x - hotX, y - hotY, handle, 0, 0, 0, IntPtr.Zero, 3);
        }
        finally
        {
            g.ReleaseHdc(hdc);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    /// <summary>Time since the local user last touched the keyboard or mouse.</summary>
    public static TimeSpan IdleTime()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // Both tick counts wrap after about 49.7 days, and casting the difference to uint keeps it
        // right across a wrap: a tick count of 5 against a last input of 0xFFFFFFFB gives 10 ms.
        return GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds((uint)(Environment.TickCount - (int)info.dwTime))
            : TimeSpan.Zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [DllImport("user32.dll")] static extern nint WindowFromPoint(POINT p);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint hwnd, StringBuilder s, int max);
    [DllImport("kernel32.dll", SetLastError = true)] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll")] static extern bool GetTokenInformation(nint token, int cls, out int value, int size, out int returned);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll")] static extern nint GetCurrentProcess();

    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    const uint TOKEN_QUERY = 8;
    const uint GA_ROOT = 2;
    const int TokenElevation = 20;

    /// <summary>The window the control actually reaches: the foreground window, or the top-level
    /// window under the given screen point, with whether its owner runs elevated and its title.</summary>
    public static (nint Handle, bool Elevated, string Title) TargetWindow(Point? screenPoint)
    {
        var hwnd = screenPoint is Point p
            ? WindowFromPoint(new POINT { X = p.X, Y = p.Y })
            : GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return (IntPtr.Zero, false, "");
        // WindowFromPoint can return a child control; GA_ROOT climbs to its top-level window, so
        // the owner process and title belong to the whole window.
        var top = GetAncestor(hwnd, GA_ROOT);
        if (top != IntPtr.Zero) hwnd = top;
        if (SelfElevated) return (hwnd, false, ""); // an elevated process already reaches everything
        GetWindowThreadProcessId(hwnd, out var pid);
        // Our own windows, and windows whose process cannot be found, are never counted as
        // elevated.
        if (pid == 0 || (int)pid == Process.GetCurrentProcess().Id) return (hwnd, false, "");
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        bool elevated;
        if (process == IntPtr.Zero)
        {
            // Access denied opening the process is itself the answer.
            elevated = Marshal.GetLastWin32Error() == 5;
        }
        else
        {
            // A token that could not be read counts as not elevated here.
            try { elevated = TokenElevated(process) ?? false; }
            finally { CloseHandle(process); }
        }

        var title = new StringBuilder(256);
        // Titles longer than the buffer are cut at 255 characters.
        GetWindowText(hwnd, title, title.Capacity);
        return (hwnd, elevated, title.ToString());
    }
    // winuser.h declares HWND_BOTTOM as ((HWND)1).
    public static readonly nint HWND_BOTTOM = new IntPtr(1);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>Renders the window's own content into a bitmap.</summary>
    [DllImport("user32.dll")]
    public static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    [DllImport("user32.dll")]
    public static extern bool AddClipboardFormatListener(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool RemoveClipboardFormatListener(nint hwnd);

    /// <summary>Whether *this* process is elevated - answered once, since it cannot change.</summary>
    static bool? selfElevated;
    /// <summary>
    /// The first call caches its answer, including false when the token could not be read.
    /// </summary>
    public static bool SelfElevated => selfElevated ??= TokenElevated(GetCurrentProcess()) ?? false;

    /// <summary>True or false for whether a process runs elevated; null when it cannot be asked
    /// at all, which the caller must not mistake for either sense.</summary>
    static bool? TokenElevated(nint process)
    {
        if (!OpenProcessToken(process, TOKEN_QUERY, out var token))
            // A token that cannot even be queried counts as elevated.
            return Marshal.GetLastWin32Error() == 5 ? true : null;
        try
        {
            // TokenElevation returns a 4-byte DWORD, nonzero when elevated.
            return GetTokenInformation(token, TokenElevation, out var elevated, 4, out _)
                ? elevated != 0
                : null;
        }
        finally { CloseHandle(token); }
    }

    // The size passed to SendInput must be the structure's size for the architecture, or
    // SendInput returns 0 and injects nothing.
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        /// <summary>
        /// The union is as large as its largest member, so INPUT has the size SendInput expects on
        /// both 32- and 64-bit.
        /// </summary>
        public INPUTUNION u;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct INPUTUNION
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint extra;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public nint extra;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    /// <summary>The Win32 error of the last SendInput that failed; -1 when it gave none.</summary>
    public static int LastInputError;

    [DllImport("user32.dll", SetLastError = true)] static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SetThreadDesktop(nint desktop);
    [DllImport("user32.dll")] static extern bool CloseDesktop(nint desktop);

    const uint DESKTOP_ALL = 0x01FF;

    /// <summary>Name of whichever desktop is receiving input: "secure" while UAC or the lock
    /// screen owns it.</summary>
    public static string InputDesktop()
    {
        // DESKTOP_READOBJECTS is 1.
        var hDesk = OpenInputDesktop(0, false, 1); // DESKTOP_READOBJECTS - enough to name it
        if (hDesk == IntPtr.Zero) return "secure"; // OpenInputDesktop is denied on the secure desktop
        try
        {
            var name = new StringBuilder(64);
            // The length is given in bytes, so 64 UTF-16 characters need 128.
            return GetUserObjectInformation(hDesk, UOI_NAME, name, name.Capacity * 2, out _) ? name.ToString() : "?";
        }
        finally { CloseDesktop(hDesk); }
    }

    /// <summary>Moves the calling thread onto whichever desktop is currently receiving input.
    /// A thread keeps the desktop it was created on, so after a switch to the lock screen or UAC
    /// it would keep capturing the old desktop and SendInput would be refused. Returns whether
    /// the thread made it.</summary>
    public static bool FollowInputDesktop()
    {
        // DESKTOP_ALL (0x01FF) asks for every desktop right; SetThreadDesktop needs them to be
        // able to send input and capture.
        var hDesk = OpenInputDesktop(0, false, DESKTOP_ALL);
        if (hDesk == IntPtr.Zero) return false;
        // The handle stays open once the switch succeeds, because the thread is now using that
        // desktop; the one it used before is closed.
        if (SetThreadDesktop(hDesk))
        {
            if (followed != 0) CloseDesktop(followed);
            followed = hDesk;
            return true;
        }
        // SetThreadDesktop fails while the thread owns windows or hooks on its current desktop,
        // and the thread then stays where it was.
        CloseDesktop(hDesk);
        return false;
    }
    /// <summary>The desktop handle that FollowInputDesktop last gave this thread.</summary>
    [ThreadStatic] static nint followed;
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetUserObjectInformation(nint obj, int index, StringBuilder info, int length, out int needed);
    const int UOI_NAME = 2;

    /// <summary>Whether the foreground window belongs to an elevated process that this one
    /// cannot reach.</summary>
    public static bool ForegroundAbove() => TargetWindow(null).Elevated;

    const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    const uint LEFTDOWN = 0x0002, LEFTUP = 0x0004, RIGHTDOWN = 0x0008, RIGHTUP = 0x0010,
        MIDDLEDOWN = 0x0020, MIDDLEUP = 0x0040, WHEEL = 0x0800;
    const uint KEYUP = 0x0002, EXTENDED = 0x0001;

    // Keys that need the extended flag - without it a PageUp is a KP_9 and an arrow
    // is a keypad digit.
    static readonly HashSet<int> extendedKeys =
    [
        0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2D, 0x2E, 0x5B, 0x5C, 0x5D,
        0x6F, 0x90, 0xA3, 0xA5,
    ];

    private static bool Send(INPUT i)
    {
        // Marked both before and after, so a local-input check running on either side of the call
        // sees this input as our own.
        LocalInput.MarkOwn();
        var sent = SendInput(1, [i], Marshal.SizeOf<INPUT>()) == 1;
        LocalInput.MarkOwn();
        if (sent) return true;
        // GetLastWin32Error must be read right after SendInput, before any other P/Invoke can
        // overwrite it.
        LastInputError = Marshal.GetLastWin32Error();
        if (LastInputError == 0) LastInputError = -1; // a false return should carry a reason
        return false;
    }

    /// <summary>
    /// The mouse is not moved here; dx and dy stay 0 and no MOVE flag is set.
    /// </summary>
    private static bool Mouse(uint flags, int data = 0) =>
        Send(new() { type = INPUT_MOUSE, u = new() { mi = new() { dwFlags = flags, mouseData = (uint)data } } });

    /// <summary>Button 0 left, 1 right, 2 middle.</summary>
    public static bool MouseButton(int button, bool down) => Send(new()
    {
        type = INPUT_MOUSE,
        u = new()
        {
            mi = new()
            {
                dwFlags = button switch
                {
                    1 => down ? RIGHTDOWN : RIGHTUP,
                    2 => down ? MIDDLEDOWN : MIDDLEUP,
                    _ => down ? LEFTDOWN : LEFTUP,
                },
            },
        },
    });

    /// <summary>
    /// The delta is a signed multiple of 120 per notch; the uint cast keeps its bits, so a negative
    /// value still scrolls down.
    /// </summary>
    public static bool Wheel(int delta) => Mouse(WHEEL, delta);

    /// <summary>By virtual key; navigation keys carry the extended flag.</summary>
    public static bool Key(int vk, bool down)
    {
        var flags = (down ? 0 : KEYUP) | (extendedKeys.Contains(vk) ? EXTENDED : 0);
        return Send(new()
        {
            type = INPUT_KEYBOARD,
            u = new() { ki = new() { wVk = (ushort)vk, dwFlags = flags } },
        });
    }
}
