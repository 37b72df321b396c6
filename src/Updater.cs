using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ObvaLix;

/// <summary>This build's version, and the self-update that the relay offers: a zip of the
/// program's folder, held against the manifest's size and SHA-256, installed over this copy's
/// folder where this user can write it, else into a per-user folder.</summary>
internal static class Updater
{
    /// <summary>The relay's UPDATE line carries this as JSON; the stand-in writes the same.</summary>
    internal class Manifest
    {
        public string Version { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>"1.0.18": the assembly's Major.Minor.Build.</summary>
    public static string CurrentText { get; } = Text(typeof(Updater).Assembly.GetName().Version);

    private static string Text(Version v) => v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);

    private static string OwnFolder => Path.GetDirectoryName(Path.GetFullPath(Compat.ExePath));
    private static string ExeName => Path.GetFileName(Compat.ExePath);
    /// <summary>Where copies go when this copy's folder cannot be written: one folder a version.</summary>
    private static string UserCopies => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaLix");

    private static bool busy;

    /// <summary>An argument as the other copy's command line must see it (the rules of
    /// CommandLineToArgvW: quotes around, inner quotes and the backslashes before them escaped).</summary>
    public static string Quote(string a)
    {
        a ??= "";
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '\n', '"' }) < 0) return a;
        var b = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in a)
        {
            if (c == '\\') { slashes++; continue; }
            b.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            b.Append(c);
        }
        // Backslashes before the closing quote are doubled so that they do not escape it.
        return b.Append('\\', slashes * 2).Append('"').ToString();
    }

    public static bool OwnFolderReadOnly() => !Writable(OwnFolder);

    private static bool Writable(string folder)
    {
        try
        {
            using (File.Create(Path.Combine(folder, ".w" + Guid.NewGuid().ToString("N")), 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch { return false; }
    }

    /// <summary>The version of the program in a folder, read from its executable; null if none.</summary>
    private static string VersionIn(string folder)
    {
        try { return Text(AssemblyName.GetAssemblyName(Path.Combine(folder, ExeName)).Version); }
        catch { return null; }
    }

    private static bool Newer(string version) =>
        Protocol.AtLeast(version, CurrentText) && !Protocol.AtLeast(CurrentText, version);

    private static bool Same(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    /// <summary>The executable of the newest per-user copy above this version, or null.</summary>
    public static string NewerInstalledCopy()
    {
        try
        {
            if (!Directory.Exists(UserCopies)) return null;
            return Directory.GetDirectories(UserCopies, "app-*")
                .Select(d => (Dir: d, Version: VersionIn(d)))
                .Where(c => c.Version != null && Newer(c.Version))
                .OrderByDescending(c => c.Version, Comparer<string>.Create((x, y) => x == y ? 0 : Protocol.AtLeast(x, y) ? 1 : -1))
                .Select(c => Path.Combine(c.Dir, ExeName))
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>Removes the files an update renamed aside and the per-user copies not newer than
    /// this one (never the folder this copy runs from). A file still in use stays until the next
    /// start.</summary>
    public static void CleanUp()
    {
        try
        {
            // Only the names Install gives ("name.<8 hex>.old"), so that no other file goes.
            foreach (var old in Directory.GetFiles(OwnFolder, "*.old", SearchOption.AllDirectories)
                         .Where(f => Regex.IsMatch(f, @"\.[0-9a-f]{8}\.old$")))
                try { File.Delete(old); } catch { }
        }
        catch { }
        try
        {
            if (!Directory.Exists(UserCopies)) return;
            foreach (var dir in Directory.GetDirectories(UserCopies, "app-*"))
            {
                if (Same(dir, OwnFolder)) continue;
                var v = VersionIn(dir);
                if (v == null || !Newer(v))
                    try { Directory.Delete(dir, true); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// An UPDATE offer, as MainForm passes it on (on the UI thread): passed over unless newer than
    /// this build; waits while a session window is open; downloads Size bytes after a
    /// "DOWNLOAD|version" line; refuses a package whose size or hash differs; installs it, starts
    /// the new copy in the background and calls restart. True once the new copy is started.
    /// </summary>
    internal static async Task<bool> TakeOffer(string manifestText, Func<Stream> download, Action restart)
    {
        Manifest m;
        try { m = JsonConvert.DeserializeObject<Manifest>(manifestText); }
        catch { return false; }
        if (m == null || !Newer(m.Version) || m.Size <= 0 || m.Size > int.MaxValue || busy) return false;
        busy = true;
        try
        {
            // The session's viewer or host would be cut off by the restart.
            while (Application.OpenForms.OfType<Form>().Any(f => f is SessionForm or HostSessionForm))
                await Task.Delay(5000);

            var package = await Task.Run(() =>
            {
                using var st = download();
                Link.WriteLine(st, "DOWNLOAD|" + m.Version);
                var data = new byte[m.Size];
                st.ReadExactly(data);
                return data;
            });
            var hash = string.Concat(Crypto.Sha256(package).Select(b => b.ToString("x2")));
            if (!string.Equals(hash, (m.Sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return false;

            var folder = Writable(OwnFolder) ? OwnFolder : Path.Combine(UserCopies, "app-" + m.Version);
            var exe = await Task.Run(() => Install(package, folder));
            if (!File.Exists(exe)) return false;

            var args = "--background --elevated-from " + Process.GetCurrentProcess().Id;
            if (!string.IsNullOrEmpty(AppSettings.Profile)) args += " --profile " + Quote(AppSettings.Profile);
            using (Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = folder })) { }
            restart();
            return true;
        }
        catch { return false; }
        finally { busy = false; }
    }

    /// <summary>Writes the zip's files into the folder. A file already there is renamed aside
    /// first ("name.*.old", removed by CleanUp), as Windows cannot overwrite a running .exe but
    /// can rename it. Returns the path of the executable in the folder.</summary>
    private static string Install(byte[] package, string folder)
    {
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            var path = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
            // Nothing is written outside the folder.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) { Directory.CreateDirectory(path); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A name of its own each time, as an earlier one may still be held by a running copy.
            if (File.Exists(path)) File.Move(path, path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".old");
            using var from = entry.Open();
            using var to = File.Create(path);
            from.CopyTo(to);
        }
        return Path.Combine(folder, ExeName);
    }
}
