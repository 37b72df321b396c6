using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ObvaLix.Tests;

public class SettingsTests
{
    /// <summary>Runs the program as a user would, under Mono, and gives its exit code.</summary>
    internal static int RunProgram(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObvaLix.exe") + "\" " + args)
            { UseShellExecute = false, RedirectStandardError = true });
        var err = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        if (p.ExitCode != 0) Console.WriteLine(err);
        return p.ExitCode;
    }

    [Fact]
    public void WriteIdKeepsOneIdPerProfile()
    {
        var file = Path.GetTempFileName();
        string Id(string profile) { Assert.Equal(0, RunProgram("--profile " + profile + " --write-id " + file)); return File.ReadAllText(file); }
        var first = Id("idA");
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
        Assert.Equal(0, RunProgram("--profile keys --relay-key \"\" --export-log " + csv));
        Assert.Equal("", AppSettings.Load().AgentToken);
    }

    [Fact]
    public void TrustHostPinsTheFirstKeyAndRefusesAnother()
    {
        AppSettings.Profile = "pins";
        var s = AppSettings.Load();
        Assert.True(s.TrustHost("lan:host:7070", new byte[] { 1, 2 }));
        Assert.True(AppSettings.Load().TrustHost("lan:host:7070", new byte[] { 1, 2 }));
        Assert.False(AppSettings.Load().TrustHost("lan:host:7070", new byte[] { 1, 3 }));
    }

    [Fact]
    public void AutostartAddsAndRemovesTheProfilesRunEntry()
    {
        AppSettings.Profile = "auto";
        AppSettings.StartWithWindows = true;
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.EndsWith("--background --profile auto", (string)k.GetValue("ObvaLix.auto"));
        Assert.True(AppSettings.StartWithWindows);
        AppSettings.StartWithWindows = false;
        Assert.False(AppSettings.StartWithWindows);
    }

    [Fact]
    public void ShortcutNamesMatchTheSessionWindowsSwitch()
    {
        Assert.Equal("Ctrl+Alt+C", Shortcuts.Name(Keys.Control | Keys.Alt | Keys.C));
        Assert.Equal("Ctrl+Alt+Shift+Q", Shortcuts.Name(Keys.Shift | Keys.Alt | Keys.Control | Keys.Q));
        Assert.Equal("F1", Shortcuts.Name(Keys.F1));
    }
}
