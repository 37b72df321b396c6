/*
 * Keeps a team address book that lives outside memory only as a sealed blob, both in local
 * settings and on the relay server. BookCrypto turns entries into JSON, gzips them, encrypts them
 * with AES-GCM under a key derived from the team token, and prefixes a format byte before base64;
 * Open reverses this and returns null on any failure. AddressBook holds the list under a lock and
 * reseals it into settings after each change. SyncAsync fetches the server blob, merges it by Id
 * with the newest UpdatedUtc winning, and uploads with the fetched version. Deletions travel as
 * flagged entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaLix
{
    /// <summary>محتوى الدفتر قبل التشفير.</summary>
    public class BookData
    {
        public List<BookEntry> Entries { get; set; } = new List<BookEntry>();
    }

    /// <summary>تشفير الدفتر: مفتاح AES-GCM مشتق من سرّ فريق الدعم، فلا يرى الخادم إلا نصاً مشفّراً.</summary>
    public static class BookCrypto
    {
        /// <summary>
        /// The same label serves as GCM associated data and as an input to key derivation, so a
        /// blob only opens when it was sealed with this label.
        /// </summary>
        private static readonly byte[] aad = Protocol.Text("obvalix/book/v1");

        /// <summary>
        /// A null token counts as empty and surrounding whitespace is trimmed, so the same team
        /// token gives the same 32-byte AES-256 key on every device.
        /// </summary>
        public static byte[] KeyFor(string agentToken) =>
            Crypto.Hkdf(Protocol.Text((agentToken ?? "").Trim()), Protocol.Text("obvalix/book/v1"), "address-book", 32);

        public static string Seal(BookData data, byte[] key)
        {
            byte[] plain;
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so ms stays readable after the gzip stream is disposed.
                // Disposal must come before ToArray because it writes the final compressed block.
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                {
                    byte[] json = Protocol.Json(data);
                    gz.Write(json, 0, json.Length);
                }
                plain = ms.ToArray();
            }
            var nonce = new byte[12];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            var gcm = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
            gcm.Init(true, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), 128, nonce, aad));
            var cipher = new byte[gcm.GetOutputSize(plain.Length)];
            int n = gcm.ProcessBytes(plain, 0, plain.Length, cipher, 0);
            gcm.DoFinal(cipher, n);
            // The layout is format byte 1, then the 12-byte nonce, then ciphertext with its
            // 16-byte tag appended. For example, 100 compressed bytes become 1+12+116 = 129 bytes
            // before base64.
            return Convert.ToBase64String(Crypto.Concat(new byte[] { 1 }, nonce, cipher));
        }

        public static BookData Open(string blob, byte[] key)
        {
            try
            {
                byte[] all = Convert.FromBase64String(blob);
                if (all.Length < 1 + 12 + 16 || all[0] != 1) return null;
                byte[] nonce = all.Skip(1).Take(12).ToArray();
                byte[] cipher = all.Skip(13).ToArray();
                var gcm = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
                gcm.Init(false, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                    new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), 128, nonce, aad));
                var plainBuf = new byte[gcm.GetOutputSize(cipher.Length)];
                int n = gcm.ProcessBytes(cipher, 0, cipher.Length, plainBuf, 0);
                // DoFinal verifies the tag, so a wrong key or an altered blob throws here and the
                // catch returns null.
                gcm.DoFinal(plainBuf, n);
                using var gz = new GZipStream(new MemoryStream(plainBuf), CompressionMode.Decompress);
                using var ms = new MemoryStream();
                gz.CopyTo(ms);
                var data = Protocol.FromJson<BookData>(ms.ToArray());
                data.Entries ??= new List<BookEntry>();
                return data;
            }
            catch { return null; }
        }

        /// <summary>دمج سجلّين من دون فقد الحذف: آخر تعديل يفوز والحذف يبقى شاهداً 90 يوماً.</summary>
        public static List<BookEntry> Merge(IEnumerable<BookEntry> a, IEnumerable<BookEntry> b)
        {
            var byId = new Dictionary<string, BookEntry>();
            foreach (var e in a.Concat(b))
            {
                if (e == null || string.IsNullOrEmpty(e.Id)) continue;
                // Only a strictly newer entry wins, so on equal UpdatedUtc the one seen first
                // (from a) is kept. For example, a at 10:00 and b at 10:05 keeps b, while both at
                // 10:00 keeps a. Entries without an Id are dropped.
                if (!byId.TryGetValue(e.Id, out var old) || e.UpdatedUtc > old.UpdatedUtc) byId[e.Id] = e;
            }
            var cutoff = DateTime.UtcNow.AddDays(-90);
            // Live entries are kept whatever their age; a deleted entry is dropped only once its
            // last change is more than 90 days old.
            return byId.Values.Where(e => !e.Deleted || e.UpdatedUtc > cutoff).ToList();
        }

        public static bool Same(IEnumerable<BookEntry> a, IEnumerable<BookEntry> b)
        {
            // Compares only Ids and UpdatedUtc, not field contents, so true means the two lists
            // hold the same Ids at the same timestamps.
            var x = a.ToDictionary(e => e.Id, e => e.UpdatedUtc);
            var lb = b.ToList();
            return x.Count == lb.Count && lb.All(e => x.TryGetValue(e.Id, out var u) && u == e.UpdatedUtc);
        }
    }

    /// <summary>دفتر العناوين الموحّد: يُقرأ ويُكتب على الخادم مشفّراً بسرّ فريق الدعم، فيجده الفريق كلّه على أي جهاز.
    /// بلا سرّ لا يعمل، ويتطوّر بدمج دوري من دون فقد الحذف.</summary>
    public class AddressBook
    {
        private readonly AppSettings settings;
        private readonly RelayClient relay;
        /// <summary>
        /// gate lets only one SyncAsync run at a time, while sync guards entries, which edits,
        /// getters and sync all touch.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly object sync = new object();
        private List<BookEntry> entries = new List<BookEntry>();
        /// <summary>
        /// Records a sync request that arrived while one was running, so the running sync repeats
        /// its loop or restarts when it ends.
        /// </summary>
        private bool again;
        private bool wasOnline;
        private string failure;

        /// <summary>طريقة التنفيذ على خيط الواجهة (تُعيَّن من النافذة الرئيسية قبل التشغيل).</summary>
        public Action<Action> Post { get; set; } = a => a();

        public string Status { get; private set; } = "";
        public event Action Changed;
        public bool Synced { get; private set; }
        /// <summary>
        /// Settings are saved through Post, so once the main form sets it the write runs on the UI
        /// thread; by default it runs inline.
        /// </summary>
        private void Persist() => Post(settings.Save);

        public AddressBook(AppSettings s, RelayClient r)
        {
            settings = s;
            relay = r;
            LoadLocal();
            if (relay != null)
            {
                relay.BookChanged += v => SyncAsync();
                relay.StatusChanged += () =>
                {
                    bool online = relay.Online && !string.IsNullOrEmpty(relay.AgentName);
                    if (online && !wasOnline) SyncAsync();              // استعادة الاتصال تعيد الدمج
                    wasOnline = online;
                };
            }
            Status = Explain();
        }

        /// <summary>مفتاح التشفير المشتق من مفتاح فريق الدعم، أو null إن لم يُضبط.</summary>
        private byte[] Key => string.IsNullOrWhiteSpace(settings.AgentToken) ? null : BookCrypto.KeyFor(settings.AgentToken);
        public bool Available => Key != null;

        private string Explain()
        {
            // The checks run in order: no key, then no connection or agent name, then synced, then
            // the last failure, and otherwise sync in progress.
            if (!Available) return "الدفتر لأجهزة فريق الدعم فقط: أضف «مفتاح فريق الدعم» في الإعدادات.";
            if (relay?.Online != true || string.IsNullOrEmpty(relay.AgentName))
                return "غير متصل بخادم سنبلة: التغييرات محفوظة على هذا الجهاز وتُرفع عند الاتصال.";
            return Synced ? "متزامن مع حسابك (" + relay.AgentName + ") • مشفّر" : failure ?? "جارٍ المزامنة…";
        }

        /// <summary>تغيّر مفتاح فريق الدعم في الإعدادات: الدفتر مشفّر بمفتاح آخر، فيبدأ من جديد من مزامنة الحساب الجديد، ولا يُرفع أبداً بمفتاح لا يعرفه الخادم.</summary>
        public void KeyChanged()
        {
            // The list is cleared first so entries read under the old key never merge into the new
            // team's book. A local blob sealed with the old key then fails to open and is
            // discarded.
            lock (sync) entries = new List<BookEntry>();
            LoadLocal();
            Synced = false;
            Status = Explain();
            Changed?.Invoke();
            SyncAsync();
        }

        private void LoadLocal()
        {
            byte[] key = Key;
            if (key == null || string.IsNullOrEmpty(settings.BookBlob)) return;
            var data = BookCrypto.Open(settings.BookBlob, key);
            if (data != null) entries = data.Entries; else Discard();
        }

        /// <summary>أي بيانات لا يفتحها مفتاح فريق الدعم الحالي تُتجاهل لا تُرفع: بلا سرّ لا مزامنة.</summary>
        private void Discard()
        {
            settings.BookBlob = "";
            settings.BookVersion = 0;
            settings.BookDirty = false;
        }

        private void SaveLocal()
        {
            byte[] key = Key;
            if (key == null) return;
            lock (sync) settings.BookBlob = BookCrypto.Seal(new BookData { Entries = entries.ToList() }, key);
            Persist();
        }

        /// <summary>العرض بترتيب الأسماء: السجلات المحذوفة لا تظهر، فالمزامنة تحملها وحدها.</summary>
        public List<BookEntry> Entries
        {
            get
            {
                // Returns copies, so a caller's edits have no effect until they are passed back to
                // Save.
                lock (sync) return entries.Where(e => !e.Deleted).OrderBy(e => e.Name, StringComparer.CurrentCulture).Select(e => e.Copy()).ToList();
            }
        }

        /// <summary>السجل المرتبط بجهاز معيّن (لربط دفتر العناوين بالجلسات).</summary>
        public BookEntry FindByDevice(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId)) return null;
            lock (sync) return entries.FirstOrDefault(e => !e.Deleted && e.DeviceId == deviceId)?.Copy();
        }

        public void Save(BookEntry e)
        {
            if (!Available) return;
            // Stamping the current UTC time makes this edit win the next Merge against older
            // copies of the same Id.
            e.UpdatedUtc = DateTime.UtcNow;
            lock (sync)
            {
                entries.RemoveAll(x => x.Id == e.Id);
                entries.Add(e.Copy());
            }
            settings.BookDirty = true;
            SaveLocal();
            Synced = false;
            Status = Explain();
            Changed?.Invoke();
            SyncAsync();
        }

        public void Delete(BookEntry e)
        {
            // A deletion is saved as a flagged copy with password, notes and phone blanked, so the
            // entry that syncs to other devices carries none of them.
            var d = e.Copy();
            d.Deleted = true;
            d.Password = "";
            d.Notes = "";
            d.Phone = "";
            Save(d);
        }

        /// <summary>مزامنة: دمج مع النسخة الموجودة على الخادم ثم رفعها، مع إعادة المحاولة عند تعارض التحديثات.</summary>
        public async Task SyncAsync()
        {
            byte[] key = Key;
            if (key == null || relay == null || !relay.Online || string.IsNullOrEmpty(relay.AgentName))
            {
                Synced = false;
                Status = Explain();
                Changed?.Invoke();
                return;
            }
            // WaitAsync(0) does not wait. If a sync is already running, this request is folded
            // into it through again.
            if (!await gate.WaitAsync(0)) { again = true; return; }
            try
            {
                failure = null;
                do
                {
                    again = false;
                    // Runs up to three rounds of fetch, merge and upload; a rejected upload starts
                    // another round from the server's newer version.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        (int v, string blob) = await relay.BookGetAsync();
                        // A remote blob that will not open under the current key ends the sync, so
                        // the team's book on the server is never overwritten.
                        var remote = !string.IsNullOrEmpty(blob) ? BookCrypto.Open(blob, key) ?? throw new InvalidDataException("لا يُفتح دفتر الخادم بمفتاح فريق الدعم في الإعدادات.") : new BookData();
                        // The merged list is copied, so Save and Delete can change entries while it
                        // is compared and sealed.
                        List<BookEntry> merged; lock (sync) merged = (entries = BookCrypto.Merge(entries, remote.Entries)).ToList();
                        settings.BookVersion = v;
                        SaveLocal();
                        // No upload is needed when the server blob exists and already matches the
                        // merge by Ids and timestamps, or when both sides are empty. For example,
                        // a server and a device holding the same three entries with equal
                        // timestamps stop here.
                        if ((BookCrypto.Same(merged, remote.Entries) && !string.IsNullOrEmpty(blob))
                            || (merged.Count == 0 && string.IsNullOrEmpty(blob)))
                        {
                            settings.BookDirty = false;
                            Persist();
                            Synced = true;
                            break;
                        }
                        // A negative result means the server version moved on after v was fetched,
                        // so nothing was stored and the loop retries.
                        int nv = await relay.BookPutAsync(v, BookCrypto.Seal(new BookData { Entries = merged }, key));
                        if (nv >= 0)
                        {
                            settings.BookVersion = nv;
                            settings.BookDirty = false;
                            Persist();
                            Synced = true;
                            break;
                        }
                    }
                    Changed?.Invoke();
                } while (again);
            }
            catch (Exception ex) { Synced = false; failure = "تعذّرت المزامنة: " + ex.Message; }
            finally
            {
                gate.Release();
                // A request that came after the loop's last check runs now.
                if (again) SyncAsync();
                Status = Explain();
                Changed?.Invoke();
            }
        }
    }
}
