using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ObvaLix.Tests;

/// <summary>The main window as Program starts it: commands, the connect box, the recent list,
/// the agents' help requests, the tray and screenshot mode.</summary>
public class MainTests : IDisposable
{
    private readonly AppSettings settings;
    private readonly MainForm main;

    public MainTests()
    {
        // A fresh profile per test, named with eight hex characters of a new GUID, so what one
        // test saves (recent list, keys, request state) is never loaded by another.
        AppSettings.Profile = "main" + Guid.NewGuid().ToString("N").Substring(0, 8);
        settings = AppSettings.Load();
        // The form is made and shown on the UI thread, because a form's handle belongs to the
        // thread that creates it and every later call must go there.
        main = Ui.Run(() => { var f = new MainForm(settings, null, false); f.Show(); return f; });
    }

    public void Dispose() => Ui.Run(() =>
    {
        // Closes the session windows to this class's targets and the help form the help test
        // opens, so none outlives the test.
        foreach (var f in Sessions("").Cast<Form>().Concat(Application.OpenForms.OfType<HelpRequestForm>()
                     .Where(h => Find<TextBox>(h, t => t.Text == "الطابعة لا تطبع").Any())).ToList())
            f.Close();
        // While KeepRunningInTray is set, Close only hides the window (see the tray test), so it
        // is cleared first for Close to dispose it.
        settings.KeepRunningInTray = false;
        main.Close();
    });

    /// <summary>
    /// Depth-first over the whole control tree; a matching control's own children are searched as
    /// well.
    /// </summary>
    internal static IEnumerable<T> Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t && match(t) ? new[] { t } : new T[0]).Concat(Find(c, match)));

    /// <summary>
    /// Single throws unless exactly one control anywhere under the window has that name.
    /// </summary>
    private T Named<T>(string name) where T : Control => (T)main.Controls.Find(name, true).Single();

    /// <summary>This test's session windows: their titles name the target.</summary>
    private static List<SessionForm> Sessions(string marker) => Application.OpenForms.OfType<SessionForm>()
        .Where(s => s.Text.Contains(marker) && (s.Text.Contains("987 654 321") || s.Text.Contains("127.0.0.1:"))).ToList();

    [Fact]
    public void ConnectCommandOpensASessionToThatIdOrAddress()
    {
        Ui.Run(() => main.HandleCommand(new Dictionary<string, string> { ["connect"] = "987654321", ["customer"] = "شركة النور", ["profile"] = "x" }));
        // The title groups the ID in threes after a left-to-right mark (U+200E), which keeps the
        // digits in order inside right-to-left text.
        Ui.WaitFor(() => Sessions("شركة النور (\u200E987 654 321)").Count == 1, "a session to the ID, named for the customer");
        Ui.Run(() => main.HandleCommand(new Dictionary<string, string> { ["connect"] = "127.0.0.1:1" }));
        Ui.WaitFor(() => Sessions("127.0.0.1:1").Count == 1, "a session to the address");
    }

    [Fact]
    public void ConnectBoxRefusesWhatIsNotAnIdOrAddressOnTheWindow()
    {
        var said = Named<RtlLabel>("said");
        // Blank text, too few digits, a port above 65535, and text with a space: each must leave a
        // message on the window.
        foreach (var text in new[] { "  ", "12345", "host:99999", "two words" })
        {
            Ui.Run(() => { Named<TextBox>("target").Text = text; Named<FlatButton>("connect").PerformClick(); });
            Assert.NotEqual("", Ui.Run(() => said.Text));
        }
        // None of the refused entries may have opened a session.
        Assert.Empty(Ui.Run(() => Sessions("")));
        Ui.Run(() => { Named<TextBox>("target").Text = "987 654 321"; Named<FlatButton>("connect").PerformClick(); });
        Ui.WaitFor(() => Sessions("987 654 321").Count == 1, "a session from the box");
        // A connect that succeeds clears the earlier message.
        Assert.Equal("", Ui.Run(() => said.Text));
        // A host with no port is reached on 7070.
        Ui.Run(() => { Named<TextBox>("target").Text = "127.0.0.1"; Named<FlatButton>("connect").PerformClick(); });
        Ui.WaitFor(() => Sessions("127.0.0.1:7070").Count == 1, "a session to the host on 7070");
    }

    [Fact]
    public void ASecondLaunchsSettingsAreKeptByTheRunningCopy()
    {
        Ui.Run(() => main.HandleCommand(new Dictionary<string, string> { ["name"] = "مكتب المحاسبة", ["relay-key"] = "K2", ["background"] = "" }));
        // Loading afresh shows the values were saved, not only applied to the running form.
        var saved = AppSettings.Load();
        Assert.Equal(("مكتب المحاسبة", "K2"), (saved.DisplayName, saved.AgentToken));
    }

    [Fact]
    public void RememberKeepsOneEntryADeviceNewestFirstAndSaves()
    {
        Ui.Run(() =>
        {
            main.Remember(new RecentEntry { Id = "111111111", Name = "A" });
            main.Remember(new RecentEntry { Host = "pc-2", Port = 7070, Name = "B" });
            main.Remember(new RecentEntry { Id = "111111111", Name = "A2" });
            main.Remember(new RecentEntry { Host = "pc-2", Port = 7071, Name = "C" });
        });
        // A2 replaced A and moved to the top; pc-2 on 7071 counts as a device apart from pc-2 on
        // 7070, so B stays. The saved list and the window's list agree.
        Assert.Equal(new[] { "C", "A2", "B" }, AppSettings.Load().Recent.Select(r => r.Name));
        Assert.Equal("C", Ui.Run(() => Named<ListView>("recent").Items[0].Text));
    }

    [Fact]
    public void HelpRequestCommandOpensTheFormWithTheMessage()
    {
        Ui.Run(() => main.HandleCommand(new Dictionary<string, string> { ["help-request"] = "الطابعة لا تطبع", ["customer"] = "سامي" }));
        Ui.WaitFor(() => Application.OpenForms.OfType<HelpRequestForm>().Any(h => Find<TextBox>(h, t => t.Text == "الطابعة لا تطبع").Any()),
            "the help request form with the message");
    }

    [Fact]
    public void AgentsListShowsRequestsArrivingTakenAndGone()
    {
        var list = Named<ListView>("requests");
        Ui.Run(() =>
        {
            main.OnHelpReceived(new HelpRequest { RequestId = "r1", Id = "222333444", Name = "PC-1", Company = "النور", User = "سامي", Phone = "0599", Message = "لا يعمل" });
            main.OnHelpReceived(new HelpRequest { RequestId = "r2", Id = "555666777", Name = "PC-2", Message = "بطيء" });
        });
        Assert.True(Ui.Run(() => list.Parent.Visible));
        // The newest request is first.
        Assert.Equal(new[] { "r2", "r1" }, Ui.Run(() => list.Items.Cast<ListViewItem>().Select(i => ((HelpRequest)i.Tag).RequestId).ToArray()));
        // Column 0 is skipped; columns 1 to 5 hold the name with the grouped ID, company, user,
        // phone and message.
        Assert.Equal(new[] { "PC-1 • \u200E222 333 444", "النور", "سامي", "0599", "لا يعمل" },
            Ui.Run(() => list.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Take(5).Select(s => s.Text).ToArray()));

        Ui.Run(() => main.OnHelpTaken("r1", "علي"));
        // Column 6 names the agent who took the request.
        Assert.Equal("استلمه علي", Ui.Run(() => list.Items[1].SubItems[6].Text));
        Ui.Run(() => main.OnHelpGone("r2", "cancel"));
        Assert.Equal(new[] { "r1" }, Ui.Run(() => list.Items.Cast<ListViewItem>().Select(i => ((HelpRequest)i.Tag).RequestId).ToArray()));

        // Taking with no relay behind it fails on the window, and no session opens.
        Ui.Run(() => { list.Items[0].Selected = true; Named<FlatButton>("take").PerformClick(); });
        Ui.WaitFor(() => Named<RtlLabel>("helpSaid").Text.Contains("خادم سنبلة"), "the failure said");
        Assert.Empty(Ui.Run(() => Application.OpenForms.OfType<SessionForm>().Where(s => s.Text.Contains("PC-1")).ToList()));
    }

    [Fact]
    public void CustomersRequestTakenIsKeptWithTheSettings()
    {
        // Only the request this copy opened is tracked; taking another one (r8) leaves the
        // taken-by field empty.
        settings.OpenRequestId = "r7";
        Ui.Run(() => main.OnHelpTaken("r8", "سعيد"));
        Assert.Equal("", settings.OpenRequestTakenBy);
        Ui.Run(() => main.OnHelpTaken("r7", "علي"));
        var saved = AppSettings.Load();
        Assert.Equal("علي", saved.OpenRequestTakenBy);
        Assert.True(DateTime.Now - saved.OpenRequestTakenAt < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void TrayKeepsItRunningAndBackgroundStartsHidden()
    {
        Ui.Run(() => { settings.KeepRunningInTray = true; main.Close(); });
        // Closing with the tray setting keeps the form alive, only hidden.
        Assert.False(Ui.Run(() => main.IsDisposed || main.Visible));

        // Started hidden, yet with its handle created, so commands from a later launch can still
        // reach it.
        var hidden = Ui.Run(() => { var f = new MainForm(settings, null, true); f.Show(); return f; });
        Assert.False(Ui.Run(() => hidden.Visible));
        Assert.True(Ui.Run(() => hidden.IsHandleCreated));
        Ui.Run(() => hidden.HandleCommand(new Dictionary<string, string> { ["background"] = "" }));
        Assert.False(Ui.Run(() => hidden.Visible));
        // An empty command shows the window; "background" alone does not.
        Ui.Run(() => hidden.HandleCommand(new Dictionary<string, string>()));
        Assert.True(Ui.Run(() => hidden.Visible));
        Ui.Run(() => { settings.KeepRunningInTray = false; hidden.Close(); });
        Assert.True(Ui.Run(() => hidden.IsDisposed));
    }

    [Fact]
    public void ScreenshotModeWritesThePictureAndClosesByItself()
    {
        var path = Path.Combine(Path.GetTempPath(), "main-" + Guid.NewGuid().ToString("N") + ".png");
        settings.RelayServer = "localhost:7999";
        // The status is read at once, while the form is still connecting to the relay set above.
        var (shot, status) = Ui.Run(() => { var f = new MainForm(settings, path, false); f.Show(); return (f, f.Controls.Find("status", true).Single().Text); });
        Assert.Contains("جارٍ الاتصال بخادم سنبلة", status);
        // The form closes itself after writing the picture, so once it is disposed the file is
        // complete.
        Ui.WaitFor(() => shot.IsDisposed, "the screenshot window to close");
        // The picture holds the window's controls, not just its background: the header is there.
        using (var picture = new System.Drawing.Bitmap(path)) Assert.Equal(Theme.GreenDark.ToArgb(), picture.GetPixel(10, 10).ToArgb());
        File.Delete(path);
    }
}
