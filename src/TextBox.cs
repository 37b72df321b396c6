/*
 * A TextBox that shows PlaceholderText as a Windows cue banner, sent with EM_SETCUEBANNER. It is
 * sent when the handle is created and on each later change, since the message needs a handle.
 */
using System;
using System.Runtime.InteropServices;

namespace ObvaLix;

/// <summary>
/// TextBox that shows a grey placeholder (cue banner) while it is empty.
/// </summary>
internal class TextBox : System.Windows.Forms.TextBox
{
    private const int EM_SETCUEBANNER = 5377;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    public string PlaceholderText
    {
        get => placeholder;
        set { placeholder = value ?? ""; if (IsHandleCreated) Apply(); }
    }
    private string placeholder = "";

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Apply();
    }
    /// <summary>
    /// A wParam of 1 keeps the banner visible even while the box has focus.
    /// </summary>
    private void Apply() => SendMessage(Handle, EM_SETCUEBANNER, 1, placeholder);
}
