using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using ObvaLix.RelayStub;
using Xunit;

namespace ObvaLix.Tests;

/// <summary>The jobs that run through the relay (its stand-in, in this process, with the test
/// certificate that tests/run.sh makes): connecting by ID, help requests, the shared address
/// book. Each copy is joined as MainForm joins it: its settings, a HostListener and a RelayClient.</summary>
[Collection("host")]
public class RelayJobsTests : IDisposable
{
    private const string AgentKey = "team-key-1";
    private readonly RelayServer server;
    private readonly List<Action> cleanup = new List<Action>();

    public RelayJobsTests()
    {
        // Climbs five folders from the test output to the certificate the run script makes; its
        // password is "relay".
        var pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/relay/out/localhost.pfx");
        // Port 0 lets the system choose a free port, read back as server.Port. Only holders of
        // AgentKey count as agents.
        server = new RelayServer(0, new X509Certificate2(pfx, "relay"), new Dictionary<string, string> { ["سارة"] = AgentKey });
        server.Start();
    }

    public void Dispose()
    {
        foreach (var c in cleanup) c();
        // Closes the windows of either side of any session, and accept prompts, so the next test
        // starts without them.
        Ui.Run(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f is SessionForm or HostSessionForm or AcceptForm).ToList()) f.Close(); });
        server.Dispose();
    }

    private AppSettings Settings(string profile, string agentKey = "")
    {
        // Six random hex characters give each copy its own profile, and so its own ID.
        AppSettings.Profile = profile + Guid.NewGuid().ToString("N").Substring(0, 6);
        var s = AppSettings.Load();
        (s.RelayServer, s.UseRelay, s.AgentToken, s.AskSessionNote) = ("localhost:" + server.Port, true, agentKey, false);
        return s;
    }

    /// <summary>A copy online at the relay, as MainForm starts it.</summary>
    private RelayClient Online(AppSettings s, out HostListener host)
    {
        // Each UI job gets its own thread that waits on the UI thread, so the listener's thread is
        // never held by Ui.Run.
        var h = host = new HostListener(s, a => new Thread(() => Ui.Run(a)).Start());
        var relay = new RelayClient(s, h);
        // Listener and relay client refer to each other, so the link is set after both exist and
        // before Start.
        h.Relay = relay;
        relay.Start();
        // Stopped in Dispose, whatever the test's outcome.
        cleanup.Add(() => { relay.Stop(); h.Stop(); });
        Ui.WaitFor(() => relay.Online, "the copy online at the relay");
        return relay;
    }

    [Fact]
    public void ConnectByIdOpensTheSessionThroughTheRelay()
    {
        var hostSettings = Settings("rhost");
        hostSettings.UnattendedPassword = "secret-123";
        Online(hostSettings, out _);
        // --connect given before the relay client has answered (here, before it starts) waits
        // until the relay knows this copy.
        var viewerSettings = Settings("rview");
        var (main, openAtOnce) = Ui.Run(() =>
        {
            var f = new MainForm(viewerSettings, null, false);
            f.HandleCommand(new Dictionary<string, string> { ["connect"] = hostSettings.Id, ["password"] = "secret-123" });
            // Checked before Show: the session must not open until the relay knows this copy.
            var opened = Application.OpenForms.OfType<SessionForm>().Any();
            f.Show();
            return (f, opened);
        });
        cleanup.Add(() => Ui.Run(() => { viewerSettings.KeepRunningInTray = false; main.Close(); }));
        Assert.False(openAtOnce);
        Ui.WaitFor(() => Application.OpenForms.OfType<HostSessionForm>().Any(), "the host's session window");
        // Unattended because the password came with the command.
        Ui.WaitFor(() => SessionLog.All.Any(r => r.Outgoing && r.PeerId == hostSettings.Id && r.ViaServer && r.Unattended), "the viewer's log record, via the relay");
        Ui.WaitFor(() => SessionLog.All.Any(r => !r.Outgoing && r.PeerId == viewerSettings.Id && r.ViaServer), "the host's log record, via the relay");

        // No copy holds this ID; the relay's refusal surfaces as an InvalidOperationException
        // carrying its message.
        var error = Assert.ThrowsAny<InvalidOperationException>(() => RelayClient.ConnectAsync(viewerSettings, "100000001").GetAwaiter().GetResult());
        Assert.Contains("لا يوجد جهاز بهذا الرقم", error.Message);
    }

    [Fact]
    public void AgentTakesACustomersHelpRequestAndTheSessionOpensUnasked()
    {
        var customer = Settings("rcust");
        var customerRelay = Online(customer, out _);
        var agent = Settings("ragent", AgentKey);
        var main = Ui.Run(() => { var f = new MainForm(agent, null, false); f.Show(); return f; });
        cleanup.Add(() => Ui.Run(() => { agent.KeepRunningInTray = false; main.Close(); }));
        var requests = (ListView)Ui.Run(() => main.Controls.Find("requests", true).Single());

        var (req, online) = customerRelay.SendHelpAsync(new HelpPayload { User = "أحمد", Message = "الطابعة لا تطبع" }).GetAwaiter().GetResult();
        // The customer records the request it opened.
        customer.OpenRequestId = req;
        Ui.WaitFor(() => requests.Items.Count == 1, "the request in the agent's list");
        Assert.Equal("الطابعة لا تطبع", Ui.Run(() => ((HelpRequest)requests.Items[0].Tag).Message));

        Ui.Run(() => { requests.Items[0].Selected = true; ((FlatButton)main.Controls.Find("take", true).Single()).PerformClick(); });
        Ui.WaitFor(() => Application.OpenForms.OfType<HostSessionForm>().Any(), "the customer's session window");
        // No accept prompt: taking a request opens the session unasked.
        Assert.Empty(Ui.Run(() => Application.OpenForms.OfType<AcceptForm>().ToList()));
        Ui.WaitFor(() => SessionLog.All.Any(r => r.Outgoing && r.PeerId == customer.Id && r.HelpMessage == "الطابعة لا تطبع"), "the agent's record of the assisted session");
    }

    [Fact]
    public void AgentsOfOneKeySeeEachOthersAddressBookChanges()
    {
        var first = Settings("rbook1", AgentKey);
        var firstRelay = Online(first, out _);
        var firstBook = new AddressBook(first, firstRelay);
        var second = Settings("rbook2", AgentKey);
        var secondBook = new AddressBook(second, Online(second, out _));

        firstBook.Save(new BookEntry { Name = "مكتبة الرازي", DeviceId = "123456789", Password = "pw" });
        Ui.WaitFor(() => secondBook.Entries.Any(e => e.Name == "مكتبة الرازي" && e.Password == "pw"), "the entry at the second agent");
        secondBook.Delete(secondBook.Entries.Single());
        Ui.WaitFor(() => firstBook.Entries.Count == 0, "the deletion at the first agent");

        // A server book that this key does not open is never written over; the status says so.
        var (rev, _) = firstRelay.BookGetAsync().GetAwaiter().GetResult();
        // Sealed with another team's key, so AgentKey cannot open it.
        var foreign = BookCrypto.Seal(new BookData { Entries = { new BookEntry { Name = "عميل آخر" } } }, BookCrypto.KeyFor("team-key-2"));
        // A put at the current revision is accepted and raises the revision.
        Assert.True(firstRelay.BookPutAsync(rev, foreign).GetAwaiter().GetResult() > rev);
        secondBook.Save(new BookEntry { Name = "مكتبة ابن سينا", DeviceId = "987654321" });
        Ui.WaitFor(() => secondBook.Status.StartsWith("تعذّرت المزامنة"), "the sync refused at the second agent");
        // The foreign blob is still the one the server holds.
        Assert.Equal(foreign, firstRelay.BookGetAsync().GetAwaiter().GetResult().Blob);
    }
}
