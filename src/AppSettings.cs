using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ObvaLix;

/// <summary>
/// The stored settings, this device's ID and identity, and the keys it trusts. They live as
/// JSON beside sessions.json; a profile's in a file of its own.
/// </summary>
public class AppSettings
{
    /// <summary>Set by --profile before anything loads the settings.</summary>
    public static string Profile { get; set; } = "";

    private static string Suffix => string.IsNullOrEmpty(Profile) ? "" : "." + Profile;
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ObvaLix", "settings" + Suffix + ".json");

    public string Id { get; set; } = "";
    public byte[] IdentityPrivate { get; set; }
    public byte[] IdentityPublic { get; set; }
    public string DisplayName { get; set; } = Environment.MachineName;
    public string RelayServer { get; set; } = "";
    public bool UseRelay { get; set; } = true;
    public int Port { get; set; } = 7070;
    public bool AllowLan { get; set; }
    public int Quality { get; set; } = 70;
    public bool AllowControlByDefault { get; set; } = true;
    public bool AllowFilesByDefault { get; set; } = true;
    public bool AllowClipboardByDefault { get; set; } = true;
    public bool AskSessionNote { get; set; } = true;
    public bool KeepRunningInTray { get; set; } = true;
    public string UnattendedPassword { get; set; } = "";
    /// <summary>The support agent's key; empty on customers' devices.</summary>
    public string AgentToken { get; set; } = "";
    public bool AutoStartChosen { get; set; }
    public string OpenRequestId { get; set; } = "";
    public string OpenRequestTakenBy { get; set; } = "";
    public DateTime OpenRequestTakenAt { get; set; }
    public string BookBlob { get; set; } = "";
    public int BookVersion { get; set; }
    public bool BookDirty { get; set; }
    public List<RecentEntry> Recent { get; set; } = new List<RecentEntry>();
    /// <summary>The first key seen for each host, by pin ID, in base64.</summary>
    public Dictionary<string, string> TrustedHosts { get; set; } = new Dictionary<string, string>();

    /// <summary>The accounting program's details, as JSON, from --app-info.</summary>
    public string AppInfo { get => appInfo; set { appInfo = value ?? ""; synonex = null; } }
    private string appInfo = "";
    private SynonexInfo synonex;

    /// <summary>AppInfo read as SynonexInfo; what is changed in it (the phone) is kept by the next
    /// Save.</summary>
    [JsonIgnore]
    public SynonexInfo Synonex
    {
        get
        {
            if (synonex == null)
            {
                try { synonex = JsonConvert.DeserializeObject<SynonexInfo>(AppInfo); } catch { }
                synonex ??= new SynonexInfo();
            }
            return synonex;
        }
    }

    /// <summary>Not stored: set while the settings must not change (--screenshot).</summary>
    [JsonIgnore] public bool ReadOnly { get; set; }

    private static readonly object gate = new object();

    public static AppSettings Load()
    {
        AppSettings s = null;
        try { if (File.Exists(FilePath)) s = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)); }
        catch { }
        s ??= new AppSettings();
        s.Recent ??= new List<RecentEntry>();
        s.TrustedHosts ??= new Dictionary<string, string>();
        if (string.IsNullOrEmpty(s.Id) || s.IdentityPrivate == null || s.IdentityPrivate.Length != 32)
        {
            if (string.IsNullOrEmpty(s.Id)) s.Id = NewId();
            (s.IdentityPrivate, s.IdentityPublic) = Crypto.NewIdentity();
            s.Save();
        }
        return s;
    }

    public void Save()
    {
        if (ReadOnly) return;
        lock (gate)
        {
            if (synonex != null) appInfo = JsonConvert.SerializeObject(synonex);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch { }
        }
    }

    /// <summary>Nine random digits, the first not zero.</summary>
    public static string NewId() => Compat.RandomInt(100_000_000, 1_000_000_000).ToString();

    /// <summary>"123456789" becomes "123 456 789", behind a left-to-right mark so that its groups
    /// keep their order inside right-to-left text; other text comes back as it is.</summary>
    public static string FormatId(string id)
    {
        if (id == null || id.Length != 9 || !long.TryParse(id, out _)) return id;
        return "\u200E" + id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6);
    }

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static string RunName => "ObvaLix" + Suffix;

    /// <summary>The per-user Run entry that starts this executable in the background at logon,
    /// one per profile.</summary>
    public static bool StartWithWindows
    {
        get
        {
            try { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue(RunName) != null; }
            catch { return false; }
        }
        set
        {
            try
            {
                using var k = Registry.CurrentUser.CreateSubKey(RunKey);
                if (!value) { k.DeleteValue(RunName, false); return; }
                var args = "--background" + (string.IsNullOrEmpty(Profile) ? "" : " --profile " + Profile);
                k.SetValue(RunName, "\"" + Compat.ExePath + "\" " + args);
            }
            catch { }
        }
    }

    /// <summary>Pin on first use: the first key seen for a pin ID is kept, the same key again is
    /// trusted, and another key is refused.</summary>
    public bool TrustHost(string pinId, byte[] key)
    {
        var text = Convert.ToBase64String(key);
        lock (gate)
        {
            if (TrustedHosts.TryGetValue(pinId, out var known)) return Compat.FixedTimeEquals(known, text);
            TrustedHosts[pinId] = text;
        }
        Save();
        return true;
    }

    public void StopUnattended()
    {
        UnattendedPassword = "";
        Save();
    }
}
