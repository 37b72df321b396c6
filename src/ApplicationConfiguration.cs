/*
 * Sets process-wide Windows Forms rendering defaults, which must come before creating any window.
 */
using System.Windows.Forms;

namespace ObvaLix;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
