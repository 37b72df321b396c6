using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ObvaLix;

/// <summary>How payloads are written on the link: text, JSON, files, and the version rule.</summary>
internal static class Protocol
{
    public static byte[] Text(string s) => Encoding.UTF8.GetBytes(s ?? "");
    public static string Text(byte[] b) => b == null ? "" : Encoding.UTF8.GetString(b);

    public static byte[] Json(object o) => Text(JsonConvert.SerializeObject(o));
    public static T FromJson<T>(byte[] b) => JsonConvert.DeserializeObject<T>(Text(b));

    /// <summary>The name's length, the name in UTF-8, then the file's bytes.</summary>
    public static byte[] FilePayload(string name, byte[] data)
    {
        var n = Text(name);
        return Crypto.Concat(BitConverter.GetBytes(n.Length), n, data);
    }

    public static (string Name, byte[] Data) ReadFile(byte[] p)
    {
        var n = BitConverter.ToInt32(p, 0);
        if (n < 0 || n > p.Length - 4) throw new InvalidDataException("bad file name");
        return (Encoding.UTF8.GetString(p, 4, n), p.Slice(4 + n));
    }

    public static string DownloadsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>Saves a file the other side sent into Downloads, under its own name where that is
    /// free, else "name (2).ext" and so on. Whatever name the sender gave, only its last part is
    /// used, so nothing lands outside the folder.</summary>
    public static string SaveIncomingFile(string name, byte[] data)
    {
        var leaf = (name ?? "").Replace('\\', '/');
        leaf = leaf.Substring(leaf.LastIndexOf('/') + 1);
        leaf = new string(leaf.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' ? '_' : c).ToArray()).Trim(' ', '.');
        if (leaf.Length == 0) leaf = "file";
        Directory.CreateDirectory(DownloadsFolder);
        var stem = Path.GetFileNameWithoutExtension(leaf);
        var ext = Path.GetExtension(leaf);
        for (var i = 1; ; i++)
        {
            var path = Path.Combine(DownloadsFolder, i == 1 ? leaf : stem + " (" + i + ")" + ext);
            try
            {
                using var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                f.Write(data, 0, data.Length);
                return path;
            }
            catch (IOException) when (File.Exists(path)) { }
        }
    }

    /// <summary>The clipboard's text; null when it holds none or is busy.</summary>
    public static string ReadClipboardText()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch { return null; }
    }

    public static void WriteClipboardText(string text)
    {
        try { if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text); }
        catch { }
    }

    /// <summary>Dotted numbers compared as numbers: "1.0.18" is at least "1.0.9". An empty or
    /// unreadable version is not at least anything.</summary>
    public static bool AtLeast(string version, string min)
    {
        if (!TryParts(version, out var v) || !TryParts(min, out var m)) return false;
        for (var i = 0; i < Math.Max(v.Length, m.Length); i++)
        {
            var a = i < v.Length ? v[i] : 0;
            var b = i < m.Length ? m[i] : 0;
            if (a != b) return a > b;
        }
        return true;
    }

    private static bool TryParts(string text, out int[] parts)
    {
        parts = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var p = text.Trim().Split('.');
        parts = new int[p.Length];
        for (var i = 0; i < p.Length; i++)
            if (!int.TryParse(p[i], out parts[i]) || parts[i] < 0) return false;
        return true;
    }
}
