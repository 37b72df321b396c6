using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ObvaLix.Tests;

/// <summary>The update offer as MainForm passes it on: the version rule, the wait for sessions,
/// and the package held against its size and hash.</summary>
public class UpdaterTests
{
    public UpdaterTests() => AppSettings.Profile = "upd" + Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>The download connection: what the program writes, and the package to read.</summary>
    private sealed class Download : Stream
    {
        private readonly MemoryStream from;
        public readonly MemoryStream Written = new MemoryStream();
        public Download(byte[] package) => from = new MemoryStream(package);
        public override int Read(byte[] b, int o, int n) => from.Read(b, o, n);
        public override void Write(byte[] b, int o, int n) => Written.Write(b, o, n);
        public override void Flush() { }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }

    /// <summary>
    /// The current version with its third part raised by one, e.g. 1.2.3 gives 1.2.4.
    /// </summary>
    private static string Newer => string.Join(".", Updater.CurrentText.Split('.').Select((p, i) => i == 2 ? (int.Parse(p) + 1).ToString() : p));

    private static string Manifest(string version, long size, string sha) =>
        "{\"Version\":\"" + version + "\",\"Size\":" + size + ",\"Sha256\":\"" + sha + "\"}";

    private bool restarted;

    private Task<bool> Offer(string manifest, Func<Stream> download) =>
        Ui.Run(() => Updater.TakeOffer(manifest, download, () => restarted = true));

    [Fact]
    public void OnlyANewerVersionIsDownloaded()
    {
        var asked = 0;
        // Counts download attempts; the throw ends the offer with nothing installed.
        Stream Count() { asked++; throw new IOException("no relay here"); }
        // The same version, an older one, empty text and text that is no version are all refused
        // before any download.
        foreach (var version in new[] { Updater.CurrentText, "1.0.9", "", "x.y" })
            Assert.False(Offer(Manifest(version, 10, "00"), Count).Result);
        Assert.False(Offer("not json", Count).Result);
        Assert.Equal(0, asked);

        // Only a newer version reaches the download, once; the failed download gives false.
        Assert.False(Offer(Manifest(Newer, 10, "00"), Count).Result);
        Assert.Equal(1, asked);
    }

    [Fact]
    public void APackageWhoseHashOrSizeDiffersIsNotInstalled()
    {
        var zip = new MemoryStream();
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(a.CreateEntry("probe-update.txt").Open())) w.Write("new");
        var package = zip.ToArray();
        var sha = string.Concat(SHA256.Create().ComputeHash(package).Select(b => b.ToString("x2")));
        // Changes the last hex digit, so the hash differs in one character only.
        var wrong = sha.Substring(0, 63) + (sha[63] == '0' ? "1" : "0");

        var d = new Download(package);
        Assert.False(Offer(Manifest(Newer, package.Length, wrong), () => d).Result);
        // The program asks for the package by writing DOWNLOAD, a bar, the version and a newline.
        Assert.Equal("DOWNLOAD|" + Newer + "\n", Encoding.UTF8.GetString(d.Written.ToArray()));
        // The package is shorter than the manifest says.
        Assert.False(Offer(Manifest(Newer, package.Length + 1, sha), () => new Download(package)).Result);

        Assert.False(restarted);
        // This process's folder (the test runner's) is where an install would land.
        var probe = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "probe-update.txt");
        var perUser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaLix");
        var installed = File.Exists(probe);
        // Removed before the assertion so a failing run leaves no file behind.
        File.Delete(probe);
        Assert.False(installed);
        Assert.False(Directory.Exists(perUser) && Directory.GetFiles(perUser, "probe-update.txt", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public void TheDownloadWaitsWhileASessionWindowIsOpen()
    {
        var session = Ui.Run(() =>
        {
            var f = new SessionForm(AppSettings.Load(), new RecentEntry { Host = "127.0.0.1", Port = 1 }, "", null);
            f.Show();
            return f;
        });
        var asked = false;
        var offer = Offer(Manifest(Newer, 10, "00"), () => { asked = true; throw new IOException("no relay here"); });
        // With a session window open for 1.5 seconds, no download may be asked for.
        Task.Delay(1500).Wait();
        Assert.False(asked);
        Ui.Run(() => session.Close());
        // Closing the session lets the waiting offer go on.
        Assert.True(offer.Wait(15_000));
        Assert.True(asked);
    }

    [Fact]
    public void QuoteKeepsSpacesQuotesAndBackslashes()
    {
        Assert.Equal("plain", Updater.Quote("plain"));
        // An empty value is quoted so it stays an argument.
        Assert.Equal("\"\"", Updater.Quote(""));
        Assert.Equal("\"مكتب المحاسبة\"", Updater.Quote("مكتب المحاسبة"));
        Assert.Equal("\"say \\\"hi\\\"\"", Updater.Quote("say \"hi\""));
        // A trailing backslash is doubled so it does not escape the closing quote.
        Assert.Equal("\"C:\\a b\\\\\"", Updater.Quote("C:\\a b\\"));
        Assert.Equal("a\\b", Updater.Quote("a\\b"));
    }
}
