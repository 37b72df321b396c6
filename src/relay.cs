/*
 * Keeps a persistent TLS line to a relay server so this machine stays registered and reachable. A
 * background thread connects, registers and proves its identity, then reads pipe-delimited lines
 * and turns them into events or into answers for pending requests. The request methods send a line
 * through the shared control stream and wait on a TaskCompletionSource that the reader thread
 * completes, with a timeout. Each connection drop resets status, releases waiters with null, and
 * retries with growing delay. Static helpers open separate relay connections for joining sessions,
 * connecting to another device, and downloading.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaLix
{
    /// اتصال دائم بخادم سنبلة ليكون هذا الجهاز موجوداً فيه
    /// يتلقى الإشارات على خيطٍ مستقلّ لئلّا يجمّد الواجهة
    public sealed class RelayClient
    {
        private readonly AppSettings settings;
        private readonly HostListener host;
        /// <summary>
        /// Volatile because Stop writes it from the caller's thread while the relay thread and the
        /// read loop test it.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// The current control stream; it is replaced on each reconnect and read by Send from other
        /// threads, such as the ping timer and UI callers.
        /// </summary>
        private Stream control;
        private IDisposable controlSocket;      // مقبس TCP تحت طبقة TLS
        /// <summary>
        /// Only one pending help request can be awaited at a time; a newer call replaces the slot
        /// and a late reply goes to whoever holds it.
        /// </summary>
        private TaskCompletionSource<string> helpReply;   // انتظار جواب خادم سنبلة لطلب «من هنا»
        private TaskCompletionSource<string> takeReply; // جواب خادم سنبلة بعد «لبّيت»
        private TaskCompletionSource<string> bookReply;    // طلبات الدفتر واحدٌ في كل مرة
        /// <summary>
        /// Serialises book requests because they share the single bookReply slot; without it a
        /// second request would overwrite the first one's completion source.
        /// </summary>
        private readonly SemaphoreSlim bookGate = new SemaphoreSlim(1, 1);

        public event Action<int> BookChanged;   // الدفتر تغيّر عند خادم سنبلة فحدِّثه من عندنا

        public bool Online { get; private set; }
        public string Error { get; private set; }
        /// اسم الموظف كما أعاده خادم سنبلة عند التسجيل
        public string AgentName { get; private set; }           // null إن لم يُحدَّد اسم
        public event Action StatusChanged;

        public event Action<HelpRequest> HelpReceived;        // من يقدّم الدعم: طلب «من هنا»
        public event Action<string, string> HelpGone;        // أُلغي الطلب
        public event Action<string, string> HelpTaken;       // استلم الطلبَ أحدُ الفريق
        public event Action<string> UpdateOffered;           // بيان تحديث من الخادم

        public RelayClient(AppSettings s, HostListener h) { settings = s; host = h; }

        /// <summary>
        /// The relay thread is a background thread, so it does not keep the process alive on exit.
        /// </summary>
        public void Start()
        {
            running = true;
            new Thread(Loop) { IsBackground = true, Name = "relay" }.Start();
        }

        public void Stop()
        {
            // Clearing the flag before closing makes the blocked read fail and the loop exit
            // instead of reconnecting.
            running = false;
            CloseControl();
        }
        /// يغلق الاتصال الحالي فتعيد الحلقة فتحه
        public void Reconnect()
        {
            // Only the connection is dropped; running stays true, so Loop closes down the attempt
            // and connects again after its delay.
            CloseControl();
        }
        private void CloseControl()
        {
            try { control?.Dispose(); } catch { }
            try { controlSocket?.Dispose(); } catch { }
        }

        private void SetStatus(bool online, string error)
        {
            // StatusChanged fires only on a real change, so repeated failures with the same
            // message do not flood listeners.
            if (Online == online && Error == error) return;
            Online = online;
            Error = error;
            StatusChanged?.Invoke();
        }

        /// <summary>
        /// Splits at the last colon when a number follows it: "relay.example:9000" gives host
        /// "relay.example" and port 9000, while "relay.example" keeps the default 7071. A colon at
        /// position 0 is not treated as a separator. Returns false for null, blank or empty-host
        /// input.
        /// </summary>
        public static bool ParseServer(string text, out string host, out int port)
        {
            host = (text ?? "").Trim();
            port = 7071;
            if (host.Length == 0) return false;
            int i = host.LastIndexOf(':');
            if (i > 0 && int.TryParse(host.Substring(i + 1), out int p)) { port = p; host = host.Substring(0, i); }
            return host.Length > 0;
        }

        /// اتصال TLS بالخادم مع مهلة؛ يُرفض الاتصال إن لم تصحّ شهادة الخادم
        private static (Stream, TcpClient) Open(string host, int port, int timeoutMs)
        {
            TcpClient client;
            try { client = Compat.Connect(host, port, timeoutMs); }
            catch (TimeoutException) { throw new TimeoutException("لا يستجيب خادم سنبلة"); }
            // Nagle is turned off so short command lines are sent at once.
            client.NoDelay = true;
            try
            {
                var ssl = new SslStream(client.GetStream(), false);
                var done = ssl.AuthenticateAsClientAsync(host, null,
                    SslProtocols.Tls12, false);
                // The handshake is awaited synchronously with the same timeout; on expiry the
                // TimeoutException reaches the last catch, which disposes the socket and rethrows
                // it.
                if (!done.Wait(timeoutMs))
                    throw new TimeoutException("لا يستجيب خادم سنبلة");
                return (ssl, client);
            }
            catch (AggregateException ex) when (ex.InnerException is AuthenticationException)
            {
                // رسالة مفهومة للمستخدم بدل التفاصيل التقنية
                client.Dispose();
                throw new InvalidOperationException(
                    "شهادة خادم سنبلة غير صالحة، فلم يتم الاتصال (قد يكون تاريخ الجهاز غير صحيح).");
            }
            catch { client.Dispose(); throw; }
        }

        /// <summary>
        /// Answers the server's challenge when one arrives: it reads a line and, if it starts with
        /// "CHAL|", signs the base64 challenge and sends "SIG|…", then returns the next line. Any
        /// other first line, including null on close, is returned unchanged as the reply.
        /// </summary>
        private static string Prove(Stream st, AppSettings s, string purpose)
        {
            string ch = Link.ReadLine(st, 16384);
            if (ch == null || !ch.StartsWith("CHAL|")) return ch;
            byte[] challenge = Convert.FromBase64String(ch.Substring(5));
            // The signed text starts with "obvalix/" and the purpose, so a signature made for
            // registration cannot be reused to connect, and the other way round.
            byte[] sig = Crypto.Sign(s.IdentityPrivate,
                Crypto.Concat(Protocol.Text("obvalix/" + purpose + "/"), challenge));
            Link.WriteLine(st, "SIG|" + Convert.ToBase64String(sig));
            return Link.ReadLine(st, 16384);
        }

        private void Loop()
        {
            // Retry delay in milliseconds: it doubles after each attempt up to 30000, for example
            // 2000, 4000, 8000, 16000, 30000, and goes back to 2000 after a successful
            // registration.
            int delay = 2000;
            while (running)
            {
                // Settings are read again on every pass, so switching the relay on or fixing the
                // address takes effect within about two seconds.
                if (!settings.UseRelay || !ParseServer(settings.RelayServer, out var host, out var port))
                {
                    SetStatus(false, settings.UseRelay ? "لم يُحدَّد عنوان خادم سنبلة" : null);
                    Thread.Sleep(2000);
                    continue;
                }
                try
                {
                    var (st, client) = Open(host, port, 10_000);
                    control = st; controlSocket = client;
                    // A short receive timeout applies during registration so a silent server
                    // cannot stall the handshake.
                    client.ReceiveTimeout = 15_000;

                    var tok = AgentAuth(settings.AgentToken);
                    // Registration line: REG|2|id|public key|display name, plus "|a2:" and the
                    // derived agent value when an agent token is set; the name is cleaned so it
                    // cannot add fields or lines.
                    Link.WriteLine(st, "REG|2|" + settings.Id + "|" +
                        Convert.ToBase64String(settings.IdentityPublic) + "|" + Clean(settings.DisplayName)
                        + (tok == null ? "" : "|a2:" + tok));
                    string reply = Prove(st, settings, "reg/" + settings.Id);
                    // الرقم محجوز لجهاز آخر: نأخذ رقماً جديداً
                    if (reply == "ERR|taken")
                    {
                        // A fresh id is saved first, so the next pass registers under it; delay
                        // 500 makes that retry quick.
                        settings.Id = AppSettings.NewId();
                        settings.Save();
                        SetStatus(false, "أُعطي هذا الجهاز رقماً جديداً");
                        delay = 500;
                    }
                    else if (reply == null || !reply.StartsWith("OK|"))
                    {
                        SetStatus(false, Explain(reply));
                    }
                    else
                    {
                        string gotAgent = reply.Substring(3);
                        // The server sends "-" when no agent name applies.
                        AgentName = gotAgent == "-" ? null : gotAgent;

                        SetStatus(true, null);
                        delay = 2000;
                        // Once online, reads may wait up to 90 seconds; the 25-second PING keeps
                        // traffic flowing, so a longer silence means the link is dead and the read
                        // fails into the catch below.
                        client.ReceiveTimeout = 90_000;
                        var ping = new Timer(_ => Send("PING"), null, 25_000, 25_000);
                        try
                        {
                            while (running)
                            {
                                // Lines may be up to 1100000 characters, large enough for REQUEST
                                // and BOOK payloads.
                                string line = Link.ReadLine(st, 1100000);
                                if (line == null) break;
                                OnLine(line, host, port);
                            }
                        }
                        finally { ping.Dispose(); }
                        SetStatus(false, "انقطع الاتصال بخادم سنبلة");
                    }
                }
                catch (Exception ex)
                {
                    // Open throws TimeoutException or InvalidOperationException with text meant
                    // for the user, so those messages are shown as they are; any other failure,
                    // including a read timeout, gets the generic unreachable message.
                    SetStatus(false, ex is TimeoutException or InvalidOperationException
                        ? ex.Message
                        : "تعذّر الوصول إلى خادم سنبلة");
                }
                CloseControl(); control = null;
                // Completing pending waits with null lets SendHelpAsync, TakeAsync and BookAsk
                // fail at once instead of waiting out their timeouts.
                helpReply?.TrySetResult(null);
                takeReply?.TrySetResult(null);
                bookReply?.TrySetResult(null);
                if (!running) break;
                Thread.Sleep(delay);
                delay = Math.Min(delay * 2, 30_000);
            }
        }

        /// الرمز نفسه لا يصل إلى خادم الدعم، بل مشتقٌّ منه فقط
        public static string AgentAuth(string token)
        {
            // A blank token yields null, and the registration line then carries no agent field.
            if (string.IsNullOrWhiteSpace(token)) return null;
            // The token is trimmed before derivation, so surrounding whitespace gives the same
            // 32-byte value; fixed salt and label strings tie it to this one use.
            return Convert.ToBase64String(Crypto.Hkdf(Protocol.Text(token.Trim()),
                Protocol.Text("obvalix/agent-auth/v1"), "agent-auth", 32));
        }

        private void OnLine(string line, string host, int port)
        {
            var f = line.Split('|');
            switch (f[0])
            {
                case "INCOMING":
                    // INCOMING|الرمز|الطالب|…|الطلب|الموظف
                    if (f.Length < 6) break;
                    // Field 4 is a request id or "-"; the optional seventh field names a verified
                    // agent, and "-" or empty means none.
                    var assist = f[4] == "-" ? null : new AssistInfo { RequestId = f[4], AgentName = f[5] };
                    string reqToken = f[1], fromId = f[2];
                    string agent = f.Length >= 7 && f[6] != "-" && f[6] != "" ? f[6] : null;
                    // Joining opens a new connection, so it runs off the reader thread to keep the
                    // control line being read.
                    Task.Run(() => Join(host, port, reqToken, fromId, assist, agent));
                    break;
                case "REQUEST":
                    // Eight characters is the length of "REQUEST|", so only the JSON after it is
                    // parsed; malformed JSON is ignored.
                    if (line.Length <= 8) break;
                    try {
                        var r = Protocol.FromJson<RelayRequest>(Protocol.Text(line.Substring(8)));
                        HelpReceived?.Invoke(r.ToHelp());
                    } catch { }
                    break;
                case "GONE":
                    // أُلغي الطلب
                    if (f.Length >= 3) HelpGone?.Invoke(f[1], f[2]);
                    break;
                case "TAKEN":
                    // استلم أحد الفريق الطلب
                    if (f.Length >= 3) HelpTaken?.Invoke(f[1], f[2]);
                    break;
                case "UPDATE":
                    // بيان تحديث من الخادم
                    if (line.Length > 7) UpdateOffered?.Invoke(line.Substring(7));
                    break;
                case "HELPFAIL":
                case "HELPOK":
                    // Replies are matched by type only, not by request id, and go to whichever
                    // waiter currently holds the slot.
                    helpReply?.TrySetResult(line);
                    break;
                case "TAKEFAIL":
                case "TAKEOK":
                    takeReply?.TrySetResult(line);
                    break;
                case "BOOKFAIL":
                case "BOOKOLD":
                case "BOOK":
                case "BOOKOK":
                    bookReply?.TrySetResult(line);
                    break;
                case "BOOKCHANGED":
                    if (f.Length >= 2 && int.TryParse(f[1], out var rev)) BookChanged?.Invoke(rev);
                    break;
            }
        }

        private readonly object sendLock = new object();

        private bool Send(string line)
        {
            // The lock keeps lines from the ping timer and from callers from interleaving; any
            // failure, including no connection, reports false instead of throwing.
            try { lock (sendLock) Link.WriteLine(control, line); return true; }
            catch { return false; }
        }

        /// نفتح اتصالاً جديداً بالخادم وننضمّ منه إلى الجلسة
        private void Join(string h, int port, string token, string fromId, AssistInfo assist, string agent)
        {
            try
            {
                var (st, client) = Open(h, port, 10_000);
                Link.WriteLine(st, "JOIN|" + token);
                // The peer id and agent come from the server's INCOMING line and are handed to the
                // session as already verified; any failure here silently drops the join.
                host.HandleIncoming(new Link(st, client, "عبر خادم سنبلة")
                {
                    Assist = assist, VerifiedPeerId = fromId, VerifiedAgent = agent,
                });
            }
            catch { }
        }

        /// يرسل طلب الدعم إلى خادم سنبلة ويعود برقمه وعدد الموظفين المتصلين
        public async Task<(string RequestId, int AgentsOnline)> SendHelpAsync(HelpPayload help)
        {
            if (!Online)
                throw new InvalidOperationException("لا يوجد اتصال بخادم سنبلة الآن. تأكد من الإنترنت ثم حاول مرة أخرى.");
            var tcs = helpReply = new TaskCompletionSource<string>();
            if (!Send("HELP|" + Protocol.Text(Protocol.Json(help))))
                throw new InvalidOperationException("انقطع الاتصال بخادم سنبلة.");
            // Waits up to 15 seconds; a timeout or a connection drop both leave reply null and
            // lead to the generic failure message.
            string reply = await Task.WhenAny(tcs.Task, Task.Delay(15_000)) == tcs.Task
                ? tcs.Task.Result : null;
            if (reply != null && reply.StartsWith("HELPOK|"))
            {
                var f = reply.Split('|');    // HELPOK|رقم الطلب|عدد الموظفين المتصلين
                // A count that fails to parse becomes 0.
                return (f[1], int.TryParse(f[2], out var agentsOnline) ? agentsOnline : 0);
            }
            throw new InvalidOperationException(
                reply == "HELPFAIL|busy"
                    ? "أُرسل طلب قبل قليل. انتظر دقيقتين ثم أعد المحاولة."
                    : "لم يصل الطلب إلى خادم سنبلة. حاول مرة أخرى.");
        }
        public void CancelHelp(string req) => Send("CANCEL|" + req);

        /// «لبّيت»: يستلم الطلب موظفٌ واحد من الفريق، ويعود بما أعاده خادم سنبلة
        public async Task<string> TakeAsync(string req)
        {
            var tcs = takeReply = new TaskCompletionSource<string>();
            if (!Send("TAKE|" + req)) throw new InvalidOperationException("لا يوجد اتصال بخادم سنبلة الآن.");
            string r = (await Task.WhenAny(tcs.Task, Task.Delay(15_000))) == tcs.Task
                ? tcs.Task.Result : null;
            var f = (r ?? "").Split('|');
            // TAKEOK|req|value returns the third field; TAKEFAIL's third field is either "gone" or
            // the name of whoever took the request first.
            if (f[0] == "TAKEOK" && f.Length >= 3) return f[2];
            if (f[0] == "TAKEFAIL" && f.Length >= 3)
                throw new InvalidOperationException(f[2] == "gone"
                    ? "لم يعد هذا الطلب مفتوحاً."
                    : "استلم هذا الطلب " + f[2] + " قبلك.");
            throw new InvalidOperationException("لم يرد خادم سنبلة. حاول مرة أخرى.");
        }
        public void Done(string req) => Send("DONE|" + req);

        /// طلبٌ إلى خادم سنبلة وجوابه – أو مهلة أو إغلاق إن انقطع الاتصال
        private async Task<string> BookAsk(string line)
        {
            await bookGate.WaitAsync();    // طلب واحد في كل مرة
            try
            {
                // Continuations run asynchronously so that TrySetResult on the relay thread does
                // not run the caller's code inline and block the read loop.
                var tcs = bookReply = new TaskCompletionSource<string>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                if (!Online || !Send(line))
                    throw new InvalidOperationException("لا يوجد اتصال بخادم سنبلة الآن.");
                string r = (await Task.WhenAny(tcs.Task, Task.Delay(20_000))) == tcs.Task
                    ? tcs.Task.Result : null;
                if (r == null) throw new InvalidOperationException("لم يرد خادم سنبلة. حاول مرة أخرى.");
                return r;
            }
            finally { bookReply = null; bookGate.Release(); }
        }

        public async Task<(int Rev, string Blob)> BookGetAsync()
        {
            // BOOK|المراجعة|الدفتر-أو-إشارة-لا-شيء
            var f = (await BookAsk("BOOKGET")).Split('|');
            if (f[0] != "BOOK" || f.Length < 3 || !int.TryParse(f[1], out var rev))
                throw new InvalidOperationException("ردّ غير متوقع من خادم سنبلة.");
            // "-" in the third field means the server holds no book yet and maps to null.
            return (rev, f[2] == "-" ? null : f[2]);
        }
        public async Task<int> BookPutAsync(int baseVersion, string blob)
        {
            var f = (await BookAsk($"BOOKPUT|{baseVersion}|{blob}")).Split('|');
            if (f[0] == "BOOKOK" && f.Length >= 2 && int.TryParse(f[1], out var rev)) return rev;
            // -1 signals that the base version is stale; the caller should fetch the current book
            // instead of overwriting it.
            if (f[0] == "BOOKOLD") return -1;               // تغيَّر الدفتر عندهم: اعرضه
            throw new InvalidOperationException(f.Length >= 2 && f[1] == "busy"
                ? "حُفظ الدفتر مرات كثيرة الآن. انتظر قليلاً." : "رفض خادم سنبلة حفظ الدفتر.");
        }

        /// الاتصال بجهاز آخر عبر خادم سنبلة
        public static async Task<Link> ConnectAsync(AppSettings s, string id,
                                                    string assistReq = null)
        {
            if (!ParseServer(s.RelayServer, out var host, out var port))
                throw new InvalidOperationException("لم يُحدَّد عنوان خادم سنبلة في الإعدادات.");
            // Opening and the handshake block, so they run on a pool thread.
            return await Task.Run(() =>
            {
                Stream st;
                TcpClient client;
                try
                {
                    (st, client) = Open(host, port, 10_000);
                }
                catch (InvalidOperationException) { throw; }
                catch { throw new InvalidOperationException("تعذّر الوصول إلى خادم سنبلة."); }
                try
                {
                    client.ReceiveTimeout = 30_000;
                    // CONNECT|2|target id|own id|assist request; a null assistReq adds nothing
                    // after the final separator.
                    Link.WriteLine(st, "CONNECT|2|" + id + "|" + s.Id + "|" + assistReq);
                    string reply = Prove(st, s, "connect/" + id);     // نثبت هويتنا لخادم سنبلة
                    if (reply == null || !reply.StartsWith("OK|"))
                        throw new InvalidOperationException(Explain(reply));
                    // The 30-second limit covers only the handshake; zero removes the limit for
                    // the live session.
                    client.ReceiveTimeout = 0;
                    // The text after "OK|" is the target's base64 key, which the link later
                    // expects the host to present.
                    return new Link(st, client, "عبر خادم سنبلة") { ExpectedHostKey = Convert.FromBase64String(reply.Substring(3)) };
                }
                catch (IOException) { st.Dispose(); client.Dispose(); throw new InvalidOperationException("لم يرد خادم سنبلة في الوقت المحدد."); }
                catch { st.Dispose(); client.Dispose(); throw; }
            });
        }

        /// يفتح اتصالاً بالخادم للتنزيل
        public static Stream OpenDownload(AppSettings s)
        {
            if (!ParseServer(s.RelayServer, out var host, out var port)) throw new InvalidOperationException("no relay");
            // Only the stream is returned; the TcpClient is not kept, and the caller owns the
            // stream.
            var (st, client) = Open(host, port, 15_000);
            client.ReceiveTimeout = 30_000;
            return st;
        }

        /// <summary>
        /// Pipes and line breaks would split fields or lines in the protocol, so they become
        /// spaces.
        /// </summary>
        private static string Clean(string t)
            => (t ?? "").Replace('|', ' ').Replace('\n', ' ').Replace('\r', ' ');

        /// <summary>
        /// Turns server error codes into user messages; null means the server closed without
        /// replying, and unknown replies are shown as they are.
        /// </summary>
        private static string Explain(string reply) => reply switch
        {
            "ERR|offline" => "الجهاز غير متصل الآن. تأكد أن برنامج «دعم سنبلة» يعمل عليه.",
            "ERR|unknown" => "لا يوجد جهاز بهذا الرقم. تأكد من الرقم كما يظهر في «دعم سنبلة» على الجهاز الآخر.",
            "ERR|agent" => "مفتاح فريق الدعم غير صحيح (راجع الإعدادات).",
            "ERR|auth" => "لم يتعرّف خادم سنبلة على هذا الجهاز. أعد تشغيل البرنامج ثم حاول مرة أخرى.",
            "ERR|timeout" => "لم يستجب الجهاز الآخر عبر خادم سنبلة.",
            "ERR|busy" => "محاولات كثيرة، انتظر دقيقة ثم حاول مرة أخرى.",
            "ERR|bad" => "رفض خادم سنبلة بيانات هذا الجهاز.",
            "ERR|protocol" => "نسخة البرنامج قديمة. حدّث «دعم سنبلة».",
            null => "أغلق خادم سنبلة الاتصال",
            _ => "رد غير متوقع من خادم سنبلة: " + reply,
        };
    }

    public class HelpPayload
    {
        public string Company { get; set; } = "";
        public string Licence { get; set; } = "";
        public string LicenceCustomer { get; set; } = "";
        public string Version { get; set; } = "";
        public string User { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// الطلب كما يرسله خادم سنبلة، بأسماء حقوله في JSON
    internal class RelayRequest
    {
        public string req { get; set; }
        public string fromId { get; set; }
        public string device { get; set; }
        public DateTime at { get; set; }
        public string company { get; set; }
        public string licence { get; set; }
        public string licenceCustomer { get; set; }
        public string version { get; set; }
        public string user { get; set; }
        public string phone { get; set; }
        public string message { get; set; }

        /// <summary>
        /// Null strings become empty and the timestamp is converted to local time for display.
        /// </summary>
        public HelpRequest ToHelp() => new HelpRequest
        {
            RequestId = req, Id = fromId, Name = device, At = at.ToLocalTime(),
            Message = message ?? "", Company = company ?? "", Licence = licence ?? "",
            LicenceCustomer = licenceCustomer ?? "",
            Version = version ?? "", User = user ?? "", Phone = phone ?? "",
        };
    }
}
