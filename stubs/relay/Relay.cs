// A stand-in for the product's relay server ("خادم سنبلة"), which is not here: its own code,
// written from the lines src/relay.cs (RelayClient) sends and expects. It checks the Ed25519
// proofs, keeps who is online, passes help requests between customers and agents, keeps each
// agent key's sealed address book, pairs the two ends of a session and copies their bytes, and
// offers an update package. For trying the program and its tests on one machine: it listens
// on 127.0.0.1 only and keeps everything in memory.
//   mono Relay.exe --port 7071 --pfx out/localhost.pfx --pfx-password relay --agent NAME=KEY ...
//       [--update-package FILE.zip --update-version X.Y.Z]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ObvaLix.RelayStub;

public sealed class RelayServer : IDisposable
{
    /// <summary>A registered copy: what its REG said, and its control connection.</summary>
    private sealed class Device
    {
        public string Id, Key, Name, Agent, Proof;    // Agent and Proof are null for a customer
        public Stream Stream;
        public TcpClient Socket;
        public void Send(string line)
        {
            try { lock (this) Link.WriteLine(Stream, line); }
            catch { Close(); }
        }
        public void Close()
        {
            try { Socket.Close(); } catch { }
            try { Stream.Dispose(); } catch { }
        }
    }

    private sealed class Request
    {
        public string Req, FromId, Json, TakerId, TakerName;
    }

    private readonly X509Certificate2 cert;
    private readonly Dictionary<string, string> agentByProof = new();   // a2 proof -> agent's name
    private readonly string package, packageVersion, updateLine;
    private readonly object gate = new();
    private readonly Dictionary<string, Device> known = new();    // ID -> its last registration; an ID keeps its key
    private readonly Dictionary<string, Device> online = new();   // ID -> live control connection
    private readonly Dictionary<string, Request> requests = new();
    private readonly Dictionary<string, DateTime> lastHelp = new();
    private readonly Dictionary<string, (int Rev, string Blob)> books = new();   // by agent key's proof
    private readonly Dictionary<string, TaskCompletionSource<(Stream, TcpClient)>> pending = new();
    private readonly HashSet<TcpClient> open = new();
    private static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
    // Request IDs start at a random number so that an ID a copy kept from before a restart of
    // the stand-in is unlikely to name someone else's request.
    private int lastReq = new Random().Next(1000, 900_000);
    private TcpListener listener;
    private bool disposed;
    private int port;

    public int Port => port;

    /// <param name="agents">Agent name -> agent key (the key an agent's copy has in AgentToken).</param>
    public RelayServer(int port, X509Certificate2 cert, IDictionary<string, string> agents,
                       string updatePackage = null, string updateVersion = null)
    {
        this.port = port;
        this.cert = cert;
        foreach (var a in agents ?? new Dictionary<string, string>())
        {
            var proof = RelayClient.AgentAuth(a.Value);
            if (proof != null && !agentByProof.ContainsKey(proof)) agentByProof[proof] = a.Key;
        }
        if (updatePackage != null && updateVersion != null)
        {
            package = updatePackage;
            packageVersion = updateVersion;
            using var f = File.OpenRead(updatePackage);
            using var sha = SHA256.Create();
            var hex = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
            updateLine = "UPDATE|" + JsonConvert.SerializeObject(
                new { Version = updateVersion, Size = f.Length, Sha256 = hex });
        }
    }

    public void Start()
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        // A restarted stand-in takes its port back at once, past connections still in TIME_WAIT.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() =>
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch { return; }
                new Thread(() => Serve(c)) { IsBackground = true, Name = "relay-conn" }.Start();
            }
        }) { IsBackground = true, Name = "relay-accept" }.Start();
    }

    /// <summary>Stops listening and closes every connection, so the copies see the relay gone.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            foreach (var c in open) try { c.Close(); } catch { }
            open.Clear();
        }
        try { listener?.Stop(); } catch { }
    }

    private static void Log(string s) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + s);

    private void Drop(Stream s, TcpClient c)
    {
        try { c.Close(); } catch { }
        try { s?.Dispose(); } catch { }
        lock (gate) open.Remove(c);
    }

    /// <summary>One connection: TLS, then its first line says what it is.</summary>
    private void Serve(TcpClient c)
    {
        lock (gate)
        {
            if (disposed) { c.Close(); return; }
            open.Add(c);
        }
        SslStream ssl = null;
        var handedOver = false;
        try
        {
            c.NoDelay = true;
            c.ReceiveTimeout = 15_000;
            ssl = new SslStream(c.GetStream(), false);
            ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
            var line = Link.ReadLine(ssl, 16384);
            switch (line?.Split('|')[0])
            {
                case "REG": Register(ssl, c, line); break;
                case "CONNECT": Connect(ssl, c, line); break;
                case "JOIN": handedOver = Join(ssl, c, line); break;
                case "DOWNLOAD": Download(ssl, line); break;
                default: Log("closed: first line " + (line == null ? "missing" : "unknown")); break;
            }
        }
        catch (AuthenticationException ex) { Log("TLS refused: " + ex.Message); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException
                                   or AggregateException) { }    // the other end went away
        catch (Exception ex) { Log("error: " + ex); }
        finally { if (!handedOver) Drop(ssl, c); }
    }

    /// <summary>CHAL, then SIG: an Ed25519 signature by key over "obvalix/PURPOSE/" and the challenge.</summary>
    private static bool Prove(Stream st, string key, string purpose)
    {
        var challenge = new byte[32];
        lock (rng) rng.GetBytes(challenge);
        Link.WriteLine(st, "CHAL|" + Convert.ToBase64String(challenge));
        var line = Link.ReadLine(st, 16384);
        if (key == null || line == null || !line.StartsWith("SIG|")) return false;
        try
        {
            var pub = Convert.FromBase64String(key);
            var sig = Convert.FromBase64String(line.Substring(4));
            if (pub.Length != 32 || sig.Length != 64) return false;
            var message = Encoding.UTF8.GetBytes("obvalix/" + purpose + "/").Concat(challenge).ToArray();
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(pub, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(sig);
        }
        catch { return false; }
    }

    // REG|2|<id>|<key>|<name>[|a2:<proof>]
    private void Register(SslStream st, TcpClient c, string line)
    {
        var f = line.Split('|');
        if (f.Length < 5 || f[1] != "2") { Link.WriteLine(st, "ERR|protocol"); Log("reg refused: protocol"); return; }
        string id = f[2], key = f[3];
        var proof = f.Length > 5 && f[5].StartsWith("a2:") ? f[5].Substring(3) : null;
        if (!Prove(st, key, "reg/" + id)) { Link.WriteLine(st, "ERR|auth"); Log("reg " + id + " refused: auth"); return; }
        string agent = null;
        if (proof != null && !agentByProof.TryGetValue(proof, out agent))
        {
            Link.WriteLine(st, "ERR|agent"); Log("reg " + id + " refused: agent key"); return;
        }
        var dev = new Device { Id = id, Key = key, Name = f[4], Agent = agent, Proof = agent == null ? null : proof, Stream = st, Socket = c };
        lock (gate)
        {
            if (known.TryGetValue(id, out var had) && had.Key != key)
            {
                Link.WriteLine(st, "ERR|taken"); Log("reg " + id + " refused: taken"); return;
            }
            known[id] = dev;
            // A copy that comes back replaces its old control connection.
            if (online.TryGetValue(id, out var old)) old.Close();
            online[id] = dev;
            dev.Send("OK|" + (agent ?? "-"));
            if (updateLine != null) dev.Send(updateLine);
            foreach (var r in requests.Values)
            {
                if (agent != null && r.FromId != id) dev.Send("REQUEST|" + r.Json);
                if (r.TakerName != null && (agent != null || r.FromId == id)) dev.Send("TAKEN|" + r.Req + "|" + r.TakerName);
            }
        }
        Log("reg " + id + " ok" + (agent == null ? "" : ", agent " + agent));
        c.ReceiveTimeout = 90_000;    // the copy sends PING every 25 s; PONG keeps its own read alive
        try
        {
            string l;
            while ((l = Link.ReadLine(st, 1_100_000)) != null) lock (gate) OnLine(dev, l);
        }
        catch { }    // closed, replaced, or silent for 90 s
        bool gone;
        lock (gate) if (gone = online.TryGetValue(id, out var cur) && cur == dev) online.Remove(id);
        Log((gone ? "offline " : "old connection closed: ") + id);
    }

    private List<Device> Agents(string except) =>
        online.Values.Where(d => d.Agent != null && d.Id != except).ToList();

    private void Close(Request r, string why)
    {
        requests.Remove(r.Req);
        foreach (var a in Agents(null)) a.Send("GONE|" + r.Req + "|" + why);
        Log("request " + r.Req + " " + why);
    }

    /// <summary>A line on a control connection; called under the gate.</summary>
    private void OnLine(Device dev, string line)
    {
        var f = line.Split(new[] { '|' }, 3);
        var arg = f.Length > 1 ? f[1] : "";
        requests.TryGetValue(arg, out var r);
        switch (f[0])
        {
            case "PING": dev.Send("PONG"); break;
            case "HELP":
                if (lastHelp.TryGetValue(dev.Id, out var t) && DateTime.UtcNow - t < TimeSpan.FromMinutes(2))
                {
                    dev.Send("HELPFAIL|busy"); break;
                }
                HelpPayload p;
                try { p = JsonConvert.DeserializeObject<HelpPayload>(line.Substring(5)); } catch { p = null; }
                if (p == null) { dev.Send("HELPFAIL|bad"); break; }
                lastHelp[dev.Id] = DateTime.UtcNow;
                // A device has one open request: asking again replaces the one nobody took.
                foreach (var old in requests.Values.Where(x => x.FromId == dev.Id && x.TakerId == null).ToList())
                    Close(old, "replaced");
                var req = (++lastReq).ToString();
                r = requests[req] = new Request
                {
                    Req = req, FromId = dev.Id,
                    Json = JsonConvert.SerializeObject(new
                    {
                        req, fromId = dev.Id, device = dev.Name, at = DateTime.UtcNow, company = p.Company,
                        licence = p.Licence, licenceCustomer = p.LicenceCustomer, version = p.Version,
                        user = p.User, phone = p.Phone, message = p.Message,
                    }),
                };
                var agents = Agents(dev.Id);
                foreach (var a in agents) a.Send("REQUEST|" + r.Json);
                dev.Send("HELPOK|" + req + "|" + agents.Count);
                Log("request " + req + " from " + dev.Id + " to " + agents.Count + " agent(s)");
                break;
            case "CANCEL":
                if (r != null && r.FromId == dev.Id) Close(r, "cancelled");
                break;
            case "TAKE":
                if (dev.Agent == null || r == null) dev.Send("TAKEFAIL|" + arg + "|gone");
                else if (r.TakerId != null && r.TakerId != dev.Id) dev.Send("TAKEFAIL|" + arg + "|" + r.TakerName);
                else
                {
                    var first = r.TakerId == null;
                    r.TakerId = dev.Id;
                    r.TakerName = dev.Agent;
                    dev.Send("TAKEOK|" + arg + "|" + r.FromId);
                    if (!first) break;
                    foreach (var d in online.Values.Where(d => d != dev && (d.Agent != null || d.Id == r.FromId)).ToList())
                        d.Send("TAKEN|" + arg + "|" + dev.Agent);
                    Log("request " + arg + " taken by " + dev.Agent);
                }
                break;
            case "DONE":
                if (r != null && r.TakerId == dev.Id) Close(r, "done");
                break;
            case "BOOKGET":
                if (dev.Agent == null) { dev.Send("BOOKFAIL|agent"); break; }
                books.TryGetValue(dev.Proof, out var book);
                dev.Send("BOOK|" + book.Rev + "|" + (book.Blob ?? "-"));
                break;
            case "BOOKPUT":
                if (dev.Agent == null || f.Length < 3 || !int.TryParse(arg, out var baseRev)) { dev.Send("BOOKFAIL|agent"); break; }
                books.TryGetValue(dev.Proof, out var cur);
                if (baseRev != cur.Rev) { dev.Send("BOOKOLD"); break; }
                books[dev.Proof] = (cur.Rev + 1, f[2]);
                dev.Send("BOOKOK|" + (cur.Rev + 1));
                foreach (var d in online.Values.Where(d => d != dev && d.Proof == dev.Proof).ToList())
                    d.Send("BOOKCHANGED|" + (cur.Rev + 1));
                Log("book of " + dev.Agent + " now " + (cur.Rev + 1));
                break;
            default: Log("? " + f[0] + " from " + dev.Id); break;
        }
    }

    // CONNECT|2|<target>|<caller>|<request or nothing>
    private void Connect(SslStream st, TcpClient c, string line)
    {
        var f = line.Split('|');
        if (f.Length < 4 || f[1] != "2") { Link.WriteLine(st, "ERR|protocol"); return; }
        string target = f[2], callerId = f[3], req = f.Length > 4 && f[4] != "" ? f[4] : null;
        Device caller;
        lock (gate) known.TryGetValue(callerId, out caller);
        if (!Prove(st, caller?.Key, "connect/" + target))
        {
            Link.WriteLine(st, "ERR|auth"); Log("connect " + callerId + " -> " + target + ": auth"); return;
        }
        var join = new TaskCompletionSource<(Stream, TcpClient)>();
        var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('/', '_').Replace('+', '-');
        string err = null, targetKey = null;
        lock (gate)
        {
            Request r = null;
            if (!known.TryGetValue(target, out var t)) err = "unknown";
            else if (!online.TryGetValue(target, out t)) err = "offline";
            else if (req != null && !(requests.TryGetValue(req, out r) && r.TakerId == callerId && r.FromId == target)) err = "agent";
            else
            {
                targetKey = t.Key;
                pending[token] = join;
                t.Send("INCOMING|" + token + "|" + callerId + "|" + caller.Name + "|" + (req ?? "-") + "|" +
                       (r?.TakerName ?? "-") + "|" + (caller.Agent ?? "-"));
            }
        }
        if (err == null && !join.Task.Wait(15_000) && join.TrySetCanceled()) err = "timeout";
        lock (gate) pending.Remove(token);
        if (err != null) { Link.WriteLine(st, "ERR|" + err); Log("connect " + callerId + " -> " + target + ": " + err); return; }

        var (other, otherSocket) = join.Task.Result;
        Link.WriteLine(st, "OK|" + targetKey);
        Log("session " + callerId + " -> " + target + " open");
        c.ReceiveTimeout = 0;
        otherSocket.ReceiveTimeout = 0;
        // Bytes both ways until either end closes; then the other is closed too.
        void Both() { Drop(other, otherSocket); Drop(st, c); }
        new Thread(() => Copy(st, other, Both)) { IsBackground = true, Name = "relay-copy" }.Start();
        Copy(other, st, Both);
        Log("session " + callerId + " -> " + target + " closed");
    }

    private static void Copy(Stream from, Stream to, Action closeBoth)
    {
        var buffer = new byte[16384];
        try
        {
            int n;
            while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, n);
                to.Flush();
            }
        }
        catch { }
        closeBoth();
    }

    // JOIN|<token>: the target's new connection, handed to the waiting CONNECT.
    private bool Join(SslStream st, TcpClient c, string line)
    {
        var token = line.Substring(Math.Min(5, line.Length));
        TaskCompletionSource<(Stream, TcpClient)> join;
        lock (gate) pending.TryGetValue(token, out join);
        if (join != null && join.TrySetResult((st, c))) return true;
        Log("join refused: unknown token");
        return false;
    }

    // DOWNLOAD|<version>: the package's bytes, then the end of the stream.
    private void Download(SslStream st, string line)
    {
        var version = line.Substring(Math.Min(9, line.Length));
        if (package == null || version != packageVersion) { Log("download " + version + ": none"); return; }
        var bytes = File.ReadAllBytes(package);
        st.Write(bytes, 0, bytes.Length);
        st.Flush();
        Log("download " + version + ": " + bytes.Length + " bytes");
    }
}

public static class RelayMain
{
    public static int Main(string[] args)
    {
        int port = 7071;
        string pfx = null, password = "", package = null, version = null;
        var agents = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            var v = args[i + 1];
            switch (args[i])
            {
                case "--port": port = int.Parse(v); break;
                case "--pfx": pfx = v; break;
                case "--pfx-password": password = v; break;
                case "--update-package": package = v; break;
                case "--update-version": version = v; break;
                case "--agent" when v.IndexOf('=') > 0: agents[v.Substring(0, v.IndexOf('='))] = v.Substring(v.IndexOf('=') + 1); break;
                default: return Usage();
            }
        }
        if (pfx == null || args.Length % 2 != 0 || (package == null) != (version == null)) return Usage();
        var server = new RelayServer(port, new X509Certificate2(pfx, password), agents, package, version);
        server.Start();
        Console.WriteLine("relay listening on 127.0.0.1:" + server.Port);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static int Usage()
    {
        Console.Error.WriteLine("usage: mono Relay.exe --port 7071 --pfx FILE.pfx --pfx-password PW --agent NAME=KEY ... " +
                                "[--update-package FILE.zip --update-version X.Y.Z]");
        return 2;
    }
}
