/*
 * Keeps a history of support sessions as a JSON list in the roaming application-data folder, next
 * to plain data classes for recent connections, help requests and licence details. SessionLog
 * loads the file lazily on the first read of All and keeps one shared list behind a single lock.
 * Begin and Remove change that list, Finish and Update persist changes made to a record, and each
 * of them rewrites the whole file and raises Changed. All returns a copy of the list that holds
 * the same record objects, so a caller edits a record and then calls Update. ExportCsv writes any
 * chosen set of records as CSV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ObvaLix
{
    public class SessionRecord
    {
        /// <summary>
        /// Each new record gets its own key of 32 hex digits with no hyphens. A loaded record keeps
        /// the key stored in the file.
        /// </summary>
        public string Key { get; set; } = Guid.NewGuid().ToString("N");
        public string PeerId { get; set; } = "";
        public string PeerName { get; set; } = "";
        public string Customer { get; set; } = "";
        public bool Outgoing { get; set; }
        public DateTime Start { get; set; } = DateTime.Now;
        public DateTime? End { get; set; }
        public bool ViaServer { get; set; }
        public bool Unattended { get; set; }
        public int FilesSent { get; set; }
        public int FilesReceived { get; set; }
        public string HelpMessage { get; set; } = "";
        public string Note { get; set; } = "";
        public bool Resolved { get; set; }
        public bool Seen { get; set; }
        public List<string> Events { get; set; } = new List<string>();
        /// <summary>
        /// An open session (End null) is measured up to now, so its value grows on each read. It is
        /// not written to JSON.
        /// </summary>
        [JsonIgnore] public TimeSpan Duration { get { return (End ?? DateTime.Now) - Start; } }
        /// <summary>
        /// Keeps only the two largest units. 2 h 3 min 40 s gives "2 س 3 د", 75 s gives "1 د 15 ث"
        /// and 40 s gives "40 ث". Hours come from TotalHours, so 26 hours show as 26.
        /// </summary>
        public static string FormatDuration(TimeSpan d)
        {
            if (d.TotalHours >= 1) return string.Format("{0} س {1} د", (int)d.TotalHours, d.Minutes);
            if (d.TotalMinutes >= 1) return string.Format("{0} د {1} ث", (int)d.TotalMinutes, d.Seconds);
            return string.Format("{0} ث", d.Seconds);
        }
    }

    public static class SessionLog
    {
        /// <summary>
        /// This is set when the file could not be parsed. Save then skips the write but still
        /// raises Changed.
        /// </summary>
        public static bool ReadOnly { get; set; }
        private static readonly object gate = new object();
        private static List<SessionRecord> items;
        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObvaLix", "sessions.json"); }
        }

        public static event Action Changed;
        /// <summary>
        /// Loads the file once, under the lock, and returns a new list holding the same record
        /// objects. Callers may enumerate the copy freely, but any edit to a record changes the
        /// shared data.
        /// </summary>
        public static List<SessionRecord> All
        {
            get
            {
                lock (gate)
                {
                    if (items == null)
                    {
                        // A missing file gives an empty list. A file that cannot be read makes the
                        // log read-only for this run, so no save writes over the history it holds.
                        try { items = File.Exists(FilePath) ? JsonConvert.DeserializeObject<List<SessionRecord>>(File.ReadAllText(FilePath)) : null; } catch { ReadOnly = true; }
                        if (items == null) items = new List<SessionRecord>();
                        // Records still open when the file was last written are closed at their
                        // own start time. This gives them zero duration instead of one that keeps
                        // growing.
                        foreach (SessionRecord r in items.Where(r => r.End == null)) r.End = r.Start;
                    }
                    return items.ToList();
                }
            }
        }

        public static SessionRecord Begin(SessionRecord r)
        {
            { var _ = All; }
            // The newest record goes first. Beyond 5000 entries the oldest ones are dropped from
            // the end.
            lock (gate) { items.Insert(0, r); while (items.Count > 5000) items.RemoveAt(items.Count - 1); }
            Save();
            return r;
        }

        /// <summary>
        /// Only persists. The caller changes the record first, and the change reaches the file only
        /// if that object is in the list.
        /// </summary>
        public static void Update(SessionRecord r)
        {
            Save();
        }

        public static void Finish(SessionRecord r)
        {
            // Only the first call closes a session. Later calls and a null record do nothing, not
            // even a save.
            if (r == null || r.End != null) return;
            r.End = DateTime.Now;
            Save();
        }

        public static void Remove(SessionRecord r)
        {
            { var _ = All; }
            // Removal is by reference, so the record must be one of the objects held in the list,
            // such as one taken from All.
            lock (gate) items.Remove(r);
            Save();
        }

        private static void Save()
        {
            if (!ReadOnly) lock (gate)
            {
                // The whole list is rewritten on every change, and any write failure is silently
                // ignored.
                try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, JsonConvert.SerializeObject(items, Formatting.Indented)); } catch { }
            }
            // Raised outside the lock, on the thread that made the change, even when nothing was
            // written.
            if (Changed != null) Changed();
        }

        public static void ExportCsv(string path, IEnumerable<SessionRecord> records)
        {
            // Builds a text cell. Line breaks become spaces so each record stays on one line. A
            // leading =, +, -, @ or tab gets an apostrophe, so spreadsheets read the cell as text
            // rather than a formula. Inner quotes are doubled inside the surrounding quotes.
            Func<string, string> q = t =>
            {
                t = (t ?? "").Replace("\r", " ").Replace("\n", " ");
                if (t.Length > 0 && "=+-@\t".IndexOf(t[0]) >= 0) t = "'" + t;
                return "\"" + t.Replace("\"", "\"\"") + "\"";
            };
            StringBuilder b = new StringBuilder();
            b.AppendLine("التاريخ,البداية,النهاية,المدة بالدقائق,الاتجاه,العميل,اسم الجهاز,رقم الجهاز,الطريق,وصول غير مراقب,ملفات مرسلة,ملفات مستلمة,طلب المساعدة,ملاحظة الحل,تم الحل");
            foreach (SessionRecord r in records)
                b.AppendLine(string.Join(",", q(r.Start.ToString("yyyy-MM-dd")), q(r.Start.ToString("HH:mm")), q(r.End == null ? "" : r.End.Value.ToString("HH:mm")),
                    (Math.Round(r.Duration.TotalMinutes, 1)).ToString(System.Globalization.CultureInfo.InvariantCulture), q(r.Outgoing ? "دعم صادر" : "اتصال وارد"),
                    q(r.Customer), q(r.PeerName), q(r.PeerId), q(r.ViaServer ? "خادم نوفا" : "مباشر"),
                    q(r.Unattended ? "نعم" : "لا"), r.FilesSent, r.FilesReceived, q(r.HelpMessage), q(r.Note), q(r.Resolved ? "نعم" : "لا")));
            // UTF8Encoding(true) writes a byte-order mark ahead of the Arabic header line.
            File.WriteAllText(path, b.ToString(), new UTF8Encoding(true));
        }
    }

    public class RecentEntry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; } = 7070;
        public string Customer { get; set; } = "";
        public string Alias { get; set; } = "";
        public DateTime LastUsed { get; set; } = DateTime.Now;
        public bool Favorite { get; set; }
        /// <summary>
        /// Uses Name when Alias is empty or only white space.
        /// </summary>
        [JsonIgnore] public string Shown { get { return string.IsNullOrWhiteSpace(Alias) ? Name : Alias; } }
    }

    public class HelpRequest
    {
        public string RequestId { get; set; } = "";
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Message { get; set; } = "";
        public DateTime At { get; set; } = DateTime.Now;
        public string Company { get; set; } = "";
        public string Licence { get; set; } = "";
        public string LicenceCustomer { get; set; } = "";
        public string Version { get; set; } = "";
        public string User { get; set; } = "";
        public string Phone { get; set; } = "";
        public string TakenBy { get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; } = 7070;
    }

    public class SynonexInfo
    {
        public string Company { get; set; } = "";
        public string Licence { get; set; } = "";
        public string LicenceCustomer { get; set; } = "";
        public string Version { get; set; } = "";
        public string User { get; set; } = "";
        public string Phone { get; set; } = "";
    }
}
