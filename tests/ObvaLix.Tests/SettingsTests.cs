using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ObvaLix.Tests;

public class SettingsTests
{
    /// <summary>
    /// The executable path is quoted because the base directory may contain spaces; UseShellExecute
    /// must be false for standard error to be redirected.
    /// </summary>
    private static ProcessStartInfo Command(string args) =>
        new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObvaLix.exe") + "\" " + args) { UseShellExecute = false };

    /// <summary>Runs the program as a user would, under Mono, and gives its exit code.</summary>
    internal static int RunProgram(string args)
    {
        var start = Command(args);
        start.RedirectStandardError = true;
        using var p = Process.Start(start);
        // Standard error is read to the end before waiting, since waiting first can hang if the
        // pipe fills.
        var err = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        if (p.ExitCode != 0) Console.WriteLine(err);
        return p.ExitCode;
    }

    [Fact]
    public void WriteIdKeepsOneIdPerProfile()
    {
        var file = Path.GetTempFileName();
        // Each call is a separate run of the program writing its ID to the same file.
        string Id(string profile) { Assert.Equal(0, RunProgram("--profile " + profile + " --write-id " + file)); return File.ReadAllText(file); }
        var first = Id("idA");
        // Nine digits, never starting with zero.
        Assert.Matches("^[1-9][0-9]{8}$", first);
        Assert.Equal(first, Id("idA"));
        Assert.NotEqual(first, Id("idB"));
    }

    [Fact]
    public void NameRelayAndRelayKeyAreStoredForTheProfile()
    {
        var csv = Path.GetTempFileName();
        Assert.Equal(0, RunProgram("--profile keys --name \"مكتب المحاسبة\" --relay localhost:7999 --relay-key K1 --export-log " + csv));
        AppSettings.Profile = "keys";
        var s = AppSettings.Load();
        Assert.Equal("مكتب المحاسبة", s.DisplayName);
        Assert.Equal("localhost:7999", s.RelayServer);
        Assert.Equal("K1", s.AgentToken);
        // An empty key clears the stored one.
        Assert.Equal(0, RunProgram("--profile keys --relay-key \"\" --export-log " + csv));
        Assert.Equal("", AppSettings.Load().AgentToken);
    }

    [Fact]
    public void TrustHostPinsTheFirstKeyAndRefusesAnother()
    {
        AppSettings.Profile = "pins";
        var s = AppSettings.Load();
        // The first key for a name is pinned and saved; a later load accepts the same key and
        // refuses any other.
        Assert.True(s.TrustHost("lan:host:7070", new byte[] { 1, 2 }));
        Assert.True(AppSettings.Load().TrustHost("lan:host:7070", new byte[] { 1, 2 }));
        Assert.False(AppSettings.Load().TrustHost("lan:host:7070", new byte[] { 1, 3 }));
    }

    /// <summary>Starts the program in the tray, as logon does, and ends it once the condition holds.</summary>
    private static void RunInTrayUntil(string args, Func<bool> condition)
    {
        using var p = Process.Start(Command("--background " + args));
        // The tray copy is killed whether or not the condition held, so no run is left behind.
        try { Ui.WaitFor(condition, "the program started with " + args, 60_000); }
        finally { p.Kill(); p.WaitForExit(); }
    }

    [Fact]
    public void AutostartOnAndOffAddAndRemoveTheProfilesRunEntry()
    {
        AppSettings.Profile = "auto";
        string Entry()
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return k?.GetValue("ObvaLix.auto") as string;
        }
        RunInTrayUntil("--profile auto --autostart on", () => Entry() != null);
        // The Run entry starts this profile hidden.
        Assert.EndsWith("--background --profile auto", Entry());
        RunInTrayUntil("--profile auto --autostart off", () => Entry() == null);
    }

    [Fact]
    public void ExportLogWritesOneCustomersSessionsQuoted()
    {
        var customer = "مكتبة " + Guid.NewGuid().ToString("N").Substring(0, 6);
        // The note's quotes and comma test CSV quoting: the field is quoted and inner quotes
        // doubled.
        var mine = SessionLog.Begin(new SessionRecord { Customer = customer, PeerId = "123456789", Note = "الحبر \"الأصلي\", وعمل", End = DateTime.Now });
        var other = SessionLog.Begin(new SessionRecord { Customer = customer + " أخرى", End = DateTime.Now });
        var csv = Path.GetTempFileName();
        try { Assert.Equal(0, RunProgram("--profile export --export-log " + csv + " --customer \"" + customer + "\"")); }
        finally { SessionLog.Remove(mine); SessionLog.Remove(other); }
        var lines = File.ReadAllLines(csv);
        Assert.StartsWith("التاريخ,البداية,", lines[0]);
        // Header plus one line: the other customer's name begins with this one's, yet is not
        // exported.
        Assert.Equal(2, lines.Length);
        Assert.Contains(",\"" + customer + "\",", lines[1]);
        Assert.Contains(",\"الحبر \"\"الأصلي\"\", وعمل\",", lines[1]);
    }

    [Fact]
    public void ALogThatCannotBeReadIsNotWrittenOver()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObvaLix", "sessions.json");
        var kept = File.Exists(file) ? File.ReadAllText(file) : null;
        const string damaged = "[ { \"PeerId\": \"123456789\", \"Note\": \"طابعة";
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, damaged);
        // A fresh start, with the log not yet loaded, in a domain of its own.
        var fresh = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            fresh.DoCallBack(BeginASession);
            // The unreadable log is left byte for byte as it was.
            Assert.Equal(damaged, File.ReadAllText(file));
        }
        finally
        {
            AppDomain.Unload(fresh);
            // Puts back the user's own log, or removes the test's file.
            if (kept != null) File.WriteAllText(file, kept); else File.Delete(file);
        }
    }

    private static void BeginASession() => SessionLog.Begin(new SessionRecord { PeerId = "987654321" });

    [Fact]
    public void ShortcutNamesMatchTheSessionWindowsSwitch()
    {
        Assert.Equal("Ctrl+Alt+C", Shortcuts.Name(Keys.Control | Keys.Alt | Keys.C));
        Assert.Equal("F1", Shortcuts.Name(Keys.F1));
    }
}
