/*
 * Adds a comparison-aware Contains; a null string on either side gives false.
 */
namespace ObvaLix;

internal static class StringCompat
{
    /// <summary>String.Contains(string, StringComparison) for .NET Framework.</summary>
    public static bool Contains(this string s, string value, System.StringComparison comparison)
        => s != null && value != null && s.IndexOf(value, comparison) >= 0;
}
