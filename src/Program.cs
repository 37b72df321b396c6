using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ObvaLix;

internal static class Program
{
    // A second copy started with a different profile keeps its own identity, display name and
    // relay credentials, under its own single-instance mutex and pipe. Empty - the default -
    // keeps the bare names.
    static string Suffix => string.IsNullOrEmpty(AppSettings.Profile) ? "" : "." + AppSettings.Profile;
    /// <summary>
    /// Pipe and mutex names carry the same suffix, so each profile only ever talks to its own
    /// running copy.
    /// </summary>
    static string PipeName => "ObvaLix.Commands" + Suffix;

    /// <summary>The one executable is both the sharing client and the controlling console.
    /// A second instance hands its command to the running one instead of starting a second.</summary>
    [STAThread]
    static int Main(string[] args)
    {
        var cmd = Parse(args);

        // The profile is taken before anything else looks at the settings.
        if (cmd.TryGetValue("profile", out var pf) && pf.Length is > 0 and <= 32
            && pf.All(char.IsLetterOrDigit))
            AppSettings.Profile = pf;

        // A newer installed copy takes over - but only when this copy's own folder cannot be
        // written by this user.
        var newerCopy = string.IsNullOrEmpty(AppSettings.Profile) ? Updater.NewerInstalledCopy() : null;
        if (newerCopy is not null && Updater.OwnFolderReadOnly())
        {
            try
            {
                // The arguments are quoted again so that values with spaces reach the other copy
                // unchanged.
                var quotedArgs = string.Join(" ", args.Select(Updater.Quote));
                using var other = Process.Start(new ProcessStartInfo(newerCopy, quotedArgs) { UseShellExecute = false });
                if (cmd.ContainsKey("write-id") || cmd.ContainsKey("export-log"))
                {
                    // The caller reads the result once this process exits, so wait for the copy
                    // that writes it.
                    other!.WaitForExit(30_000);
                    // After 30 seconds, or if the copy is still running, this gives 1 as a
                    // failure.
                    return other.HasExited ? other.ExitCode : 1;
                }
                return 0;
            }
            catch { /* fall back to running in place */ }
        }

        // Must run before any form is built.
        ApplicationConfiguration.Initialize();
        Updater.CleanUp();

        if (cmd.TryGetValue("screenshot", out var shot))
        {
            // Taking a screenshot must not change the settings or the connection log.
            var quietSettings = AppSettings.Load();
            quietSettings.ReadOnly = true;
            SessionLog.ReadOnly = true;
            // The form gets an absolute path, because the working directory may change.
            shot = Path.GetFullPath(shot);
            Application.Run(new MainForm(quietSettings, shot, false));
            // The result is judged only by whether the file exists afterwards.
            return File.Exists(shot) ? 0 : 1;
        }

        // --write-id; headless so the installer can read this machine's ID after an elevated
        // install without relying on another instance or the window.
        var settings = AppSettings.Load();
        if (cmd.TryGetValue("write-id", out var idFile))
        {
            // The ID is written without a newline, so a reader gets exactly the ID.
            try { File.WriteAllText(idFile, settings.Id); return 0; }
            catch { return 1; }
        }

        // --name / --relay / --relay-key ride along on any of the actions below.
        if (cmd.TryGetValue("name", out var n) && !string.IsNullOrWhiteSpace(n))
        {
            settings.DisplayName = n;
            settings.Save();
        }

        if (cmd.TryGetValue("relay", out var relay) && !string.IsNullOrWhiteSpace(relay))
        {
            settings.RelayServer = relay;
            settings.UseRelay = true;
            settings.Save();
        }

        // An empty value is accepted here, which clears the key.
        if (cmd.TryGetValue("relay-key", out var relayKey))
        {
            settings.AgentToken = relayKey;
            settings.Save();
        }

        // --export-log writes the connection log as CSV and exits; anything else goes to the window.
        if (cmd.TryGetValue("export-log", out var exportPath))
        {
            // --customer limits the export to one customer's connections.
            cmd.TryGetValue("customer", out var only);
            // With no --customer, or an empty one, every row is exported.
            var rows = SessionLog.All.Where(r => string.IsNullOrEmpty(only) || r.Customer == only);
            try { SessionLog.ExportCsv(exportPath, rows); return 0; }
            catch { return 1; }
        }

        if (cmd.TryGetValue("app-info", out var info))
        {
            settings.AppInfo = info;
            settings.Save();
        }

        if (cmd.TryGetValue("autostart", out var auto))
        {
            // "off" opts out; anything else turns starting with Windows on.
            AppSettings.StartWithWindows = !auto.Equals("off", StringComparison.OrdinalIgnoreCase);
            // The first launch with no --autostart turns autostart on just once; after that the
            // stored choice stands even if the user changed it.
            settings.AutoStartChosen = true; // an administrator's word, not the default being inherited
            settings.Save();
        }
        else if (!settings.AutoStartChosen)
        {
            AppSettings.StartWithWindows = true;
            settings.AutoStartChosen = true;
            settings.Save();
        }

        // Re-launched after the one-time elevation: the instance that asked has already exited -
        // wait for it before taking the single-instance lock, so two copies are never in the
        // tray at once.
        if (cmd.TryGetValue("elevated-from", out var pid) && int.TryParse(pid, out var parentPid))
        {
            try { using var parent = Process.GetProcessById(parentPid); parent.WaitForExit(15_000); }
            catch { /* already gone */ }
        }

        Mutex? mutex;
        bool first;
        try
        {
            // The first argument asks for initial ownership; first says whether this call created
            // the mutex and so owns it.
            mutex = new Mutex(true, "ObvaLix.SingleInstance" + Suffix, out first);
        }
        catch (UnauthorizedAccessException)
        {
            // The mutex exists but may not be opened here: treat it as held by a running copy,
            // and own nothing to release afterwards.
            mutex = null;
            // Unlike the earlier fallback, this hands the command to the running copy rather than
            // starting in place.
            first = false;
        }

        // Disposing releases ownership when Main returns; the mutex must live as long as the
        // message loop does.
        using var ownedMutex = mutex;
        if (!first)
        {
            // A second copy hands over what it was asked to do and exits.
            SendToRunning(cmd);
            return 0;
        }

        // --background is what logon autostart passes: no window to pop up in front of whatever
        // the user logged on to do - stay in the tray.
        var background = cmd.ContainsKey("background")
            && !cmd.ContainsKey("connect") && !cmd.ContainsKey("help-request");

        var form = new MainForm(settings, null, background);
        // The command runs once the window is shown, when its handle and connection exist.
        form.Shown += (_, _) => { if (cmd.Count > 0) form.HandleCommand(cmd); };
        StartPipeServer(form);
        Application.Run(form);
        return 0;
    }

    /// <summary>Parses "--key value" pairs; a key followed by another key, or by nothing, gets
    /// an empty value.</summary>
    public static Dictionary<string, string> Parse(string[] args)
    {
        var cmd = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            // Bare words that no key claimed are skipped.
            if (!args[i].StartsWith("--")) continue;
            var key = args[i].Substring(2);
            // A value is never taken if it starts with "--", so "--name --x" gives name an empty
            // value.
            var value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
            cmd[key] = value;
        }

        return cmd;
    }

    /// <summary>Starts this executable again, elevated, in the background and with the same
    /// profile. False if it could not be started, as when the user declines the UAC prompt.</summary>
    public static bool RestartElevated()
    {
        try
        {
            var args = "--background --elevated-from " + Process.GetCurrentProcess().Id;
            if (!string.IsNullOrEmpty(AppSettings.Profile)) args += " --profile " + AppSettings.Profile;
            using var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, args)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            // Process.Start returns null when the shell reuses an existing process, which also
            // counts as failure.
            return p is not null;
        }
        catch { return false; /* declined the elevation prompt */ }
    }

    private static void SendToRunning(Dictionary<string, string> cmd)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(3000);
            // Newlines in values become spaces, because the server splits records on '\n'.
            var text = string.Join("\n", cmd.Select(kv => kv.Key + "=" + kv.Value.Replace("\n", " ")));
            var bytes = Encoding.UTF8.GetBytes(text);
            // Closing the client is the end-of-message mark; the server reads until end of stream.
            Compat.Write(pipe, bytes);
        }
        catch { /* running copy may not have an endpoint yet */ }
    }

    private static PipeSecurity PipeAccess()
    {
        // The pipe accepts "drive the UI" requests, so only this user and SYSTEM may connect.
        // The medium integrity label with no-write-up keeps lower-integrity processes of the
        // same user out.
        var user = WindowsIdentity.GetCurrent().User!.Value;
        var p = new PipeSecurity();
        try
        {
            // GA is full access; SY is LocalSystem; ML;;NW;;;ME is a mandatory label of medium
            // integrity with no-write-up.
            p.SetSecurityDescriptorSddlForm("D:(A;;GA;;;" + user + ")(A;;GA;;;SY)S:(ML;;NW;;;ME)");
        }
        catch
        {
            // Setting the label can be refused; fall back to the access list alone.
            p.SetSecurityDescriptorSddlForm("D:(A;;GA;;;" + user + ")(A;;GA;;;SY)");
        }
        return p;
    }

    private static void StartPipeServer(MainForm form)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    NamedPipeServerStream pipe;
                    try
                    {
                        // With one instance at a time, a second client waits until the pipe is
                        // created again for the next loop.
                        pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                            PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096, PipeAccess());
                    }
                    catch (Exception e) when (e is UnauthorizedAccessException or IOException or InvalidOperationException)
                    {
                        // The custom access could not be set (namespace policy, restricted
                        // session, ...): fall back to the pipe's default access.
                        pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    }

                    using (pipe)
                    {
                        pipe.WaitForConnection();
                        using var reader = new StreamReader(pipe, Encoding.UTF8);
                        var msg = reader.ReadToEnd();
                        var cmd = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var line in msg.Split('\n'))
                        {
                            var eq = line.IndexOf('=');
                            // Only the first '=' splits a line, so values may contain '='; lines
                            // with no key are ignored.
                            if (eq > 0) cmd[line.Substring(0, eq)] = line.Substring(eq + 1);
                        }

                        // The command runs on the UI thread; a form whose handle is not ready
                        // drops it.
                        if (form.IsHandleCreated) form.BeginInvoke(new Action(() => form.HandleCommand(cmd)));
                    }
                }
                catch
                {
                    // This pause keeps a failing create or connect from spinning the thread.
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "commands" }.Start();
    }
}
