/*
 * Keeps a game folder in line with a remote manifest. Fetch reads the manifest from a list of base
 * URLs, moving to the next mirror and toggling proxy use on failure. Run replaces the launcher
 * itself when the manifest announces a newer one; otherwise it creates the listed folders, finds
 * files that are missing or differ by size or SHA-256, and downloads them at once or leaves them
 * in Pending for DownloadPending. Each Download writes a ".part" file, either through several
 * ranged threads with a resumable ".seg" map or as one resumable stream, checks its hash and then
 * swaps it into place. Mirror index, proxy flag and range support are shared by every download of
 * one instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PelraLio
{
    /// <summary>
    /// One instance drives an update pass; DownloadPending relies on Pending and hashCache, which
    /// only Run fills.
    /// </summary>
    public class Updater
    {
        public event Action<string> Status;
        public event Action<long, long> Progress;
        public Manifest Manifest;
        /// <summary>
        /// Set just before the helper script starts, so after Run returns a caller can tell that
        /// game files were left untouched.
        /// </summary>
        public bool SelfUpdatePending;
        /// <summary>
        /// Set when launcher replacement begins; volatile so reads on other threads see the write.
        /// </summary>
        public volatile bool SelfUpdating;
        public bool Downloading;
        /// <summary>
        /// Count of files finished in the current DownloadAll pass, reset to 0 at its start.
        /// </summary>
        public int Downloaded;
        public bool RelaunchAfterSelfUpdate = true;   // false = อัปเดต launcher ค้างไว้, จะย้ายเอง
        public bool AutoDownload = true;              // false = ถามก่อนโหลด
        public List<FileEntry> Pending;               // ไฟล์ที่รอโหลด
        public long PendingBytes;
        /// <summary>
        /// Guards changes to cur, noProxy and mirrorGen.
        /// </summary>
        readonly object mlock = new object();
        /// <summary>
        /// 32L &lt;&lt; 20 = 33,554,432 bytes; files this size or larger take the segmented path.
        /// </summary>
        const long SEG_MIN_FILE = 32L << 20;
        /// <summary>
        /// Upper bound on the number of initial ranges and threads for one file.
        /// </summary>
        const int SEG_COUNT = 4;
        /// <summary>
        /// 1 MiB: a finished thread only splits a range with at least twice this left, and this
        /// many clean bytes after a failure reset that thread's retry count.
        /// </summary>
        const long SEG_MIN_STEAL = 1 << 20;
        /// <summary>
        /// Hashes from Run, kept so DownloadPending need not reread the cache file.
        /// </summary>
        Dictionary<string, string> hashCache;
        readonly string dir;
        readonly List<string> bases;   // ฐาน URL ดาวน์โหลด
        int cur;
        /// <summary>
        /// When true, requests bypass any proxy by setting Proxy to null.
        /// </summary>
        bool noProxy;
        /// <summary>
        /// Raised on every mirror change so segment threads can see whether another thread already
        /// switched.
        /// </summary>
        volatile int mirrorGen;
        /// <summary>
        /// Once set, every later download in this instance uses the single-stream path.
        /// </summary>
        bool noRanges;

        /// <summary>
        /// Wraps one base URL in a list.
        /// </summary>
        public Updater(string dir, string baseUrl) : this(dir, new List<string> { baseUrl }) { }

        public Updater(string dir, List<string> baseUrls)
        {
            this.dir = dir;
            bases = baseUrls;
        }

        void Say(string s) { if (Status != null) Status(s); }
        /// <summary>
        /// Total is clamped to at least 1, so listeners never get a zero divisor.
        /// </summary>
        void Report(long done, long total) { if (Progress != null) Progress(done, Math.Max(total, 1)); }

        /// <summary>
        /// Two lowercase hex digits per byte, e.g. 0x0A becomes "0a"; a SHA-256 digest gives 64
        /// characters.
        /// </summary>
        static string Hex(byte[] h)
        {
            var sb = new StringBuilder();
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
        /// <summary>
        /// Case-sensitive prefix test only.
        /// </summary>
        static bool Absolute(string rel) { return rel.StartsWith("http://") || rel.StartsWith("https://"); }
        /// <summary>
        /// Absolute URLs bypass mirrors; relative paths get backslashes turned into slashes.
        /// </summary>
        string Url(string rel) { return Absolute(rel) ? rel : (bases[cur] + rel.Replace('\\', '/')); }
        void NextMirror()
        {
            lock (mlock)
            {
                // With 3 bases cur goes 0→1→2→0 and the proxy flag flips on each wrap to 0, so
                // every base is tried both ways; with one base every call flips the flag.
                if (bases.Count > 1) { cur = (cur + 1) % bases.Count; if (cur == 0) noProxy = !noProxy; }
                else noProxy = !noProxy;
                mirrorGen++;
            }
        }
        void SwitchMirror(int seenGen)   // เปลี่ยนก็ต่อเมื่อยังไม่มีใครเปลี่ยนไปแล้ว
        {
            // Compare-and-advance: threads that failed under the same generation cause only one
            // switch.
            lock (mlock) { if (seenGen == mirrorGen) NextMirror(); }
        }
        /// <summary>
        /// timeout covers getting the response; stream reads get a fixed 120 s; caching is
        /// disabled.
        /// </summary>
        HttpWebRequest Req(string url, int timeout)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = timeout;
            r.ReadWriteTimeout = 120000;
            r.UserAgent = "MELTATRA/6";
            r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            if (noProxy) r.Proxy = null;
            return r;
        }
        HttpWebRequest Req(string url) { return Req(url, 30000); }

        // ต้องอยู่ในโฟลเดอร์เกมเท่านั้น (กัน path หลุด)
        string SafePath(string rel)
        {
            // Rejects empty, rooted, any ".." substring (even inside a name such as "a..b") and
            // invalid characters; the exception aborts the whole Run.
            if (string.IsNullOrEmpty(rel) || Path.IsPathRooted(rel) || rel.Contains("..")
                || rel.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                throw new Exception("ชื่อไฟล์ใน manifest ไม่ถูกต้อง: " + rel);
            return Path.Combine(dir, rel.Replace('/', '\\'));
        }

        /// <summary>
        /// Each line is "key|hash"; the split uses the last '|' because the key itself holds '|'
        /// separators. An unreadable file yields an empty dictionary, and keys ignore case.
        /// </summary>
        Dictionary<string, string> LoadCache()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string cf = Path.Combine(dir, "launcher.cache");
            try
            {
                if (File.Exists(cf))
                    foreach (string ln in File.ReadAllLines(cf))
                    {
                        int i = ln.LastIndexOf('|');
                        if (i > 0) d[ln.Substring(0, i)] = ln.Substring(i + 1);
                    }
            }
            catch { }
            return d;
        }
        /// <summary>
        /// Write failures are ignored; without a cache, files are just hashed again next time.
        /// </summary>
        void SaveCache(Dictionary<string, string> d)
        {
            var sb = new StringBuilder();
            foreach (var kv in d) sb.AppendLine(kv.Key + "|" + kv.Value);
            try { File.WriteAllText(Path.Combine(dir, "launcher.cache"), sb.ToString()); } catch { }
        }
        /// <summary>
        /// Key is "path|length|ticks", so any change in size or write time misses the cache and
        /// forces a fresh hash. Entries under old keys are never removed.
        /// </summary>
        static string CacheKey(string rel, string path)
        {
            var fi = new FileInfo(path);
            return rel.Replace('/', '\\') + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        }
        /// <summary>
        /// Reads 1 MiB blocks and reports progress at most every 150 ms, offset by doneBefore
        /// against the overall total; ReadWrite sharing lets it read files open elsewhere.
        /// </summary>
        string HashFile(string path, long doneBefore, long total)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
            {
                var buf = new byte[1 << 20];
                int n; long done = 0; var last = DateTime.MinValue;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    if ((DateTime.Now - last).TotalMilliseconds > 150) { Report(doneBefore + done, total); last = DateTime.Now; }
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(sha.Hash);
            }
        }

        public Manifest Fetch()
        {
            Exception last = null;
            // With 2 fresh bases this gives 4 attempts: base0, base1 at 15 s, then the wrap flips
            // the proxy and base0, base1 are retried at 30 s.
            int tries = Math.Max(3, bases.Count * 2);
            for (int attempt = 0; attempt < tries; attempt++)
            {
                if (attempt > 0) Say("เชื่อมต่อไม่ได้ กำลังลองใหม่ (" + (attempt + 1) + "/" + tries + ")...");
                try
                {
                    // The tick query makes each request unique, so caches cannot serve an older
                    // manifest.
                    using (var resp = Req(Url(Program.ManifestName) + "?t=" + DateTime.UtcNow.Ticks, attempt < bases.Count ? 15000 : 30000).GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        var m = Manifest.FromJson(sr.ReadToEnd());
                        // A manifest without a files list counts as a failed attempt and moves to
                        // the next mirror.
                        if (m == null || m.files == null) throw new Exception("manifest ไม่ถูกต้อง");
                        Manifest = m;
                        return m;
                    }
                }
                catch (Exception ex)
                {
                    last = ex;
                    NextMirror();   // ไล่ครบทุกฐานก่อน จนครบค่อยสลับ direct/proxy
                }
            }
            // Only reached after every attempt failed; the last error is rethrown.
            throw last;
        }

        /// <summary>
        /// Removes files moved aside by earlier replacements; only the top folder is searched.
        /// Attributes are reset first because aside files are hidden and a read-only flag would
        /// block deletion.
        /// </summary>
        void CleanupOld()
        {
            try
            {
                foreach (var f in Directory.GetFiles(dir, "*.old-*"))
                    try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Order: clean up, fetch, possibly self-update and stop, then create folders, compare,
        /// hash, and download or stash.
        /// </summary>
        public void Run()
        {
            CleanupOld();
            Say("กำลังตรวจสอบอัปเดต...");
            var m = Fetch();

            // ---------- อัปเดต launcher ตัวเอง ----------
            if (m.launcher != null && m.launcher.version > 6
                && !string.IsNullOrEmpty(m.launcher.url))
            {
                Say("กำลังอัปเดตตัวเปิดเกม...");
                SelfUpdating = true;
                // Path of the running launcher assembly, which the script overwrites.
                string me = Assembly.GetExecutingAssembly().Location;
                string tmp = Path.Combine(dir, "launcher.new.exe");
                // Progress here is measured against the launcher size alone.
                Download(m.launcher.url, tmp, m.launcher.size, m.launcher.sha256, 0, m.launcher.size);
                string cmd = Path.Combine(dir, "launcher_update.cmd");
                // The ping delays the script about two seconds so this process can exit and
                // release its exe before the move; the script deletes itself at the end.
                File.WriteAllText(cmd,
                    "@echo off\r\n" +
                    "ping 127.0.0.1 -n 3 >nul\r\n" +            // รอให้ตัวเก่าปิด
                    "move /y \"" + tmp + "\" \"" + me + "\" >nul\r\n" +
                    (RelaunchAfterSelfUpdate ? "start \"\" \"" + me + "\"\r\n" : "") +
                    "del \"%~f0\"\r\n", Encoding.Default);
                SelfUpdatePending = true;
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"")
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                // Game files wait until the relaunched launcher runs.
                return;
            }

            // ---------- โฟลเดอร์ ----------
            if (m.dirs != null)
                foreach (var d in m.dirs) Directory.CreateDirectory(SafePath(d));

            // ---------- เทียบไฟล์ ----------
            var cache = LoadCache();
            var todo = new List<FileEntry>();
            long total = 0;
            var verify = new List<FileEntry>();   // ไฟล์ที่ cache ใช้ไม่ได้ ต้องฮาชใหม่
            long needHashBytes = 0;
            foreach (var f in m.files)
            {
                string p = SafePath(f.path);
                // A missing file is always fetched, even one marked once.
                if (!File.Exists(p)) { todo.Add(f); total += f.size; continue; }
                if (f.once) continue;   // เกมเขียนทับเอง ความครบ = มีไฟล์นี้พอ
                // A size mismatch is enough, so no hashing is spent on it.
                if (new FileInfo(p).Length != f.size) { todo.Add(f); total += f.size; continue; }
                string h;
                // A cache hit is compared with the manifest hash ignoring case; only misses are
                // hashed.
                if (cache.TryGetValue(CacheKey(f.path, p), out h))
                {
                    if (!string.Equals(h, f.sha256, StringComparison.OrdinalIgnoreCase)) { todo.Add(f); total += f.size; }
                }
                else
                {
                    verify.Add(f);
                    needHashBytes += f.size;
                }
            }

            // ---------- ฮาช SHA256 ไฟล์เกม ----------
            long doneBase = 0;
            // vi numbers files in the status text; doneBase moves progress across files.
            int vi = 0;
            foreach (var f in verify)
            {
                vi++;
                Say("ตรวจไฟล์เกม " + vi + "/" + verify.Count + " : " + f.path);
                string p = SafePath(f.path);
                string h = HashFile(p, doneBase, needHashBytes);
                doneBase += f.size;
                // The actual hash is cached even on mismatch, keyed on the current file state.
                cache[CacheKey(f.path, p)] = h;
                if (!string.Equals(h, f.sha256, StringComparison.OrdinalIgnoreCase)) { todo.Add(f); total += f.size; }
            }
            // Saved before any download so hashing work survives a failed download.
            SaveCache(cache);
            hashCache = cache;
            // Cleared every pass so an old stash is never reused.
            Pending = null; PendingBytes = 0;
            // Stash only when prompting is wanted and there is work; Report(1, 1) shows a full bar
            // meanwhile.
            if (!AutoDownload && todo.Count > 0)
            {
                Pending = todo; PendingBytes = total;
                Say("มีอัปเดตใหม่ " + todo.Count + " ไฟล์ (" + (total / 1048576.0).ToString("0.0") + " MB)");
                Report(1, 1);
                return;
            }
            DownloadAll(todo, total, cache);
        }

        // เรียกหลัง Run(): ยืนยันดาวน์โหลดที่รอไว้
        public void DownloadPending()
        {
            // Does nothing if Run stashed nothing or the stash was already taken.
            if (Pending == null) return;
            var todo = Pending; var total = PendingBytes;
            // Cleared before downloading so a second call cannot repeat the work.
            Pending = null; PendingBytes = 0;
            // Falls back to the cache file when Run has not stored hashCache.
            DownloadAll(todo, total, hashCache ?? LoadCache());
        }

        /// <summary>
        /// Downloads one file at a time; a file's bytes count toward progress only after it
        /// succeeds. Each cache entry is keyed on the moved file's new length and time and saved at
        /// once, so an interruption keeps finished files.
        /// </summary>
        void DownloadAll(List<FileEntry> todo, long total, Dictionary<string, string> cache)
        {
            // ---------- ดาวน์โหลด ----------
            long doneBytes = 0;
            int k = 0;
            Downloaded = 0;
            // True only while files remain.
            Downloading = todo.Count > 0;
            foreach (var f in todo)
            {
                k++;
                Say("ดาวน์โหลด " + k + "/" + todo.Count + " : " + f.path);
                string dest = SafePath(f.path);
                Download(f.url, dest, f.size, f.sha256, doneBytes, total);
                doneBytes += f.size;
                Downloaded++;
                cache[CacheKey(f.path, dest)] = f.sha256.ToLowerInvariant();
                SaveCache(cache);
            }
            Downloading = false;
            Say(todo.Count == 0 ? "ไฟล์เกมเป็นเวอร์ชันล่าสุดแล้ว พร้อมเข้าเกม"
                                : "อัปเดตเสร็จแล้ว (" + todo.Count + " ไฟล์) พร้อมเข้าเกม");
            Report(1, 1);
        }

        // รองรับ resume, ไฟล์ใหญ่แบ่งหลายสาย, ตรวจ SHA256 หลังโหลด, สลับ mirror เมื่อหลุด
        void Download(string rel, string dest, long size, string sha, long doneBefore, long total)
        {
            string part = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // cache-buster กันเซิร์ฟเวอร์/CDN เสิร์ฟไฟล์คนละเวอร์ชัน
            string q = (Absolute(rel) || string.IsNullOrEmpty(sha)) ? ""
                : "?h=" + sha.Substring(0, Math.Min(12, sha.Length)).ToLowerInvariant();
            // E.g. 3 bases give max(8, 7) = 8 attempts, and 5 bases give 11.
            int attempts = Math.Max(8, bases.Count * 2 + 1);   // ไล่ครบ x2 รอบ
            int verifyTry = 1;
            for (;;)
            {
            bool segmented = false;
            // Other exceptions from the segmented path leave Download without a hash check. A
            // NoRangeException drops map and partial data, sets noRanges, and falls through to the
            // single stream in the same round.
            if (size >= SEG_MIN_FILE && !noRanges)
                try { DownloadSegmented(rel, q, part, size, sha, doneBefore, total); segmented = true; }
                catch (NoRangeException) { noRanges = true; DeleteQuiet(part + ".seg"); DeleteQuiet(part + ".seg.tmp"); DeleteQuiet(part); Say("ดาวน์โหลดแบบสายเดียว : " + Path.GetFileName(dest)); }
            if (!segmented)
            {
                // ลองใหม่ก็ห้ามกลับไปเล่นไฟล์นำทางเก่า (บน disk มันเป็น .part ซ้อน แต่ corrupt ถาวร)
                if (File.Exists(part + ".seg") || File.Exists(part + ".seg.tmp")) { DeleteQuiet(part + ".seg"); DeleteQuiet(part + ".seg.tmp"); DeleteQuiet(part); }
                // Retries only network and IO errors, moves to the next mirror on every second
                // failure for relative paths, and waits 3 s; other errors propagate.
                for (int attempt = 1; ; attempt++)
                {
                    try { DownloadOnce(Url(rel) + q, part, size, doneBefore, total); break; }
                    catch (WebException) { if (attempt >= attempts) throw; if (attempt % 2 == 0 && !Absolute(rel)) NextMirror(); Say("การเชื่อมต่อหลุด กำลังลองใหม่ (" + attempt + "/" + (attempts - 1) + ")..."); Thread.Sleep(3000); }
                    catch (IOException) { if (attempt >= attempts) throw; if (attempt % 2 == 0 && !Absolute(rel)) NextMirror(); Say("การเชื่อมต่อหลุด กำลังลองใหม่ (" + attempt + "/" + (attempts - 1) + ")..."); Thread.Sleep(3000); }
                }
            }
            Say("ตรวจสอบไฟล์ " + Path.GetFileName(dest) + " ...");
            // On a match the map files go and the loop ends with a verified part.
            if (string.Equals(HashFile(part, doneBefore, total), sha, StringComparison.OrdinalIgnoreCase)) { DeleteQuiet(part + ".seg"); DeleteQuiet(part + ".seg.tmp"); break; }
            // SHA ไม่ตรง = ไฟล์เสีย → ลบ .part ลองใหม่อย่างจำกัด (ไม่รู้จบ)
            DeleteQuiet(part + ".seg"); DeleteQuiet(part + ".seg.tmp"); File.Delete(part);
            // Absolute URLs get no second round; otherwise max(2, bases) rounds, e.g. 3 bases
            // allow 3 full downloads before this throws.
            if (Absolute(rel) || verifyTry >= Math.Max(2, bases.Count))
                throw new Exception("ไฟล์ " + Path.GetFileName(dest) + " เสียระหว่างดาวน์โหลด กด F5 เพื่อโหลดใหม่");
            NextMirror();
            Say("ไฟล์ " + Path.GetFileName(dest) + " ไม่ตรง กำลังโหลดใหม่...");
            verifyTry++;
            }
            // เขียนทับแบบ rename-aside: ถ้าลบไม่ได้ ย้ายตัวเดิมหนี ตัวใหม่ยืนทันที
            try
            {
                // If the old file cannot be deleted (e.g. locked), it is renamed aside with a tick
                // suffix and hidden, for CleanupOld to remove next Run.
                if (File.Exists(dest)) File.Delete(dest);
            }
            catch (Exception)
            {
                try
                {
                    string aside = dest + ".old-" + DateTime.UtcNow.Ticks;
                    File.Move(dest, aside);
                    try { File.SetAttributes(aside, FileAttributes.Hidden); } catch { }
                }
                catch (Exception)
                {
                    throw new Exception("เขียนทับ " + Path.GetFileName(dest) + " ไม่ได้ กรุณาปิดเกมก่อน แล้วกด F5");
                }
            }
            // File.Move fails on an existing target, which the steps above cleared.
            File.Move(part, dest);
        }
        static void DeleteQuiet(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
        /// <summary>
        /// pos is the next byte to fetch and end is exclusive; req is the live request so abortAll
        /// can cancel it.
        /// </summary>
        sealed class Seg { public long pos, end; public HttpWebRequest req; }
        /// <summary>
        /// Signals that the server ignores ranges, so the whole file switches to the single stream.
        /// </summary>
        sealed class NoRangeException : Exception { }

        // คืน null ถ้าไม่น่าเชื่อถือ (file_size/sha ไม่ตรง / header เพี้ยน / ช่วงเพี้ยน) → โหลดใหม่ทั้งหมด
        static List<Seg> LoadSegs(string segf, long size, string sha)
        {
            try
            {
                // A save interrupted between delete and move leaves only the tmp copy, which is
                // complete.
                if (!File.Exists(segf) && File.Exists(segf + ".tmp")) segf = segf + ".tmp";   // ซากเฟสสลับชื่อ
                if (!File.Exists(segf)) return null;
                string[] ls = File.ReadAllLines(segf);
                if (ls.Length < 1) return null;
                string[] h = ls[0].Split(' ');
                if (h.Length != 3 || h[0] != "K3SEG1" || long.Parse(h[1]) != size || !string.Equals(h[2], sha ?? "", StringComparison.OrdinalIgnoreCase)) return null;
                var segs = new List<Seg>();
                for (int i = 1; i < ls.Length; i++)
                {
                    string[] p = ls[i].Trim().Split(' ');
                    if (p.Length != 3) continue;
                    long pos = long.Parse(p[1]), end = long.Parse(p[2]);
                    if (pos < 0 || end > size || pos > end) return null;
                    if (pos < end) segs.Add(new Seg { pos = pos, end = end });
                }
                return segs;
            }
            catch { return null; }
        }
        /// <summary>
        /// Writes tmp, then replaces, so at any moment the map or its tmp holds a full copy.
        /// </summary>
        static void SaveSegs(string segf, long size, string sha, List<string> lines)
        {
            var sb = new StringBuilder("K3SEG1 " + size + " " + (sha ?? "") + "\r\n");
            foreach (string l in lines) sb.Append(l).Append("\r\n");
            string tmp = segf + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            if (File.Exists(segf)) File.Delete(segf);                  // File.Move ไม่ overwrite
            File.Move(tmp, segf);
        }
        void DownloadSegmented(string rel, string q, string part, long size, string sha, long doneBefore, long total)
        {
            string segf = part + ".seg";
            // The map is only trusted when the part file still exists.
            List<Seg> segs = File.Exists(part) ? LoadSegs(segf, size, sha) : null;
            if (segs == null)
            {
                // Plain resume only when no map exists, i.e. the part came from the single stream
                // and holds a contiguous prefix.
                long resume = File.Exists(part) && !File.Exists(segf) && !File.Exists(segf + ".tmp") ? new FileInfo(part).Length : 0;
                if (resume > size) resume = 0;
                if (resume == 0) DeleteQuiet(part);
                segs = new List<Seg>();
                long remaining = size - resume;
                // E.g. 40 MiB with no resume gives four 10 MiB ranges; under 4 MiB left gives one
                // range. Integer division in the bounds spreads any remainder.
                int n = remaining >= (4L << 20) ? SEG_COUNT : 1;
                for (int i = 0; i < n; i++)
                {
                    long a = resume + remaining * i / n, b = resume + remaining * (i + 1) / n;
                    if (b > a) segs.Add(new Seg { pos = a, end = b });
                }
                var lines = new List<string>();
                foreach (var s in segs) lines.Add(s.pos + " " + s.pos + " " + s.end);
                // The map is saved before any data, so a crash resumes with these ranges.
                SaveSegs(segf, size, sha, lines);
            }
            // Pre-sizing lets each thread write at its own offset through its own shared stream.
            using (var fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) { if (fs.Length != size) fs.SetLength(size); }
            // Nothing left to fetch; the caller goes on to hash the part.
            if (segs.Count == 0) return;
            // sync guards segs, every pos/end, abort, noRange and error; max matches the per-file
            // retry formula in Download.
            var sync = new object(); bool abort = false, noRange = false; Exception error = null; int max = Math.Max(8, bases.Count * 2 + 1);
            int segNo = 0; string label = "ดาวน์โหลด " + Path.GetFileName(part.Substring(0, part.Length - 5)) + " (" + Math.Min(SEG_COUNT, segs.Count) + " สาย)";
            Func<long> rem = () => { long r = 0; lock (sync) foreach (var s in segs) r += s.end - s.pos; return r; };
            // Aborting live requests makes blocked reads return, so threads notice abort quickly.
            Action abortAll = () => { lock (sync) { abort = true; foreach (var s in segs) { try { if (s.req != null) s.req.Abort(); } catch { } } } };
            Action<Seg> run = (seg) =>
            {
                int n; lock (sync) n = ++segNo;
                // tr counts failures since the last clean 1 MiB; sinceBad counts bytes since the
                // last failure.
                var buf = new byte[65536]; int tr = 0; long sinceBad = 0;
                for (;;)
                {
                    lock (sync)
                    {
                        if (abort) break;
                        // A finished thread takes the upper half of the largest range, e.g. [10,
                        // 30) MiB becomes [10, 20) for its owner and [20, 30) here; it stops when
                        // the largest has under 2 MiB.
                        if (seg.pos >= seg.end)
                        {
                            segs.Remove(seg);
                            Seg big = null; foreach (var s in segs) if (big == null || s.end - s.pos > big.end - big.pos) big = s;
                            if (big == null || big.end - big.pos < 2 * SEG_MIN_STEAL) break;
                            long mid = big.pos + (big.end - big.pos) / 2;
                            seg = new Seg { pos = mid, end = big.end }; big.end = mid; segs.Add(seg);
                            // A new range starts with a fresh retry count.
                            tr = 0;
                        }
                    }
                    long sf = seg.pos, se;
                    // AddRange takes an inclusive end, hence end - 1.
                    lock (sync) se = seg.end - 1;
                    // Captured before the request so a later switch by another thread is detected.
                    int seenGen = mirrorGen;
                    try
                    {
                        var r = Req(Url(rel) + q); r.AddRange(sf, se);
                        // Registered under the lock so abortAll can cancel it; rechecking abort
                        // avoids starting after a shutdown.
                        lock (sync) { if (abort) break; seg.req = r; }
                        using (var resp = (HttpWebResponse)r.GetResponse())
                        {
                            // Anything but 206, or a Content-Range not starting at the asked
                            // offset, means ranges are ignored.
                            if (resp.StatusCode != HttpStatusCode.PartialContent) throw new NoRangeException();
                            string cr = resp.Headers["Content-Range"] ?? ""; if (!cr.StartsWith("bytes " + sf + "-")) throw new NoRangeException();
                            using (var sn = resp.GetResponseStream())
                            using (var fsw = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                            {
                                fsw.Position = sf;
                                for (;;)
                                {
                                    // Read under the lock because stealing can lower seg.end
                                    // mid-transfer, and the read stops at the new end.
                                    int want; lock (sync) want = (int)Math.Min(buf.Length, seg.end - seg.pos);
                                    if (want <= 0) break;
                                    int c = sn.Read(buf, 0, want); if (c <= 0) break;
                                    fsw.Write(buf, 0, c);
                                    lock (sync) seg.pos += c;
                                    // After a failure, 1 MiB of clean data resets the retry count
                                    // and restores the normal label.
                                    if (tr > 0) { sinceBad += c; if (sinceBad >= SEG_MIN_STEAL) { tr = 0; sinceBad = 0; Say(label); } }
                                }
                            }
                            // A short stream goes to the retry path and resumes from the current
                            // pos.
                            lock (sync) { if (seg.pos < seg.end && !abort) throw new IOException("ส่วนไฟล์ไม่ครบ"); }
                            // Stealing can leave unread bytes in the response; aborting drops
                            // them.
                            try { r.Abort(); } catch { }
                        }
                    }
                    catch (NoRangeException) { lock (sync) { noRange = true; } abortAll(); break; }
                    catch (Exception ex)
                    {
                        // Errors caused by abortAll itself are not retried.
                        lock (sync) if (abort) break;
                        // Non-network errors are fatal for the whole file.
                        if (!(ex is WebException) && !(ex is IOException)) { lock (sync) { if (error == null) error = ex; } abortAll(); break; }
                        tr++; sinceBad = 0;
                        if (tr >= max) { lock (sync) { if (error == null) error = ex; } abortAll(); break; }
                        // Every second failure moves the mirror, unless another thread already did
                        // since this attempt began.
                        if (tr % 2 == 0) SwitchMirror(seenGen);
                        Say("การเชื่อมต่อหลุด กำลังลองใหม่ (สาย " + n + " : " + tr + "/" + (max - 1) + ")...");
                        // 3 s wait in 100 ms steps so an abort ends the thread promptly.
                        for (int w = 0; w < 30; w++) { lock (sync) if (abort) return; Thread.Sleep(100); }
                    }
                    finally { lock (sync) seg.req = null; }
                }
            };

            Say(label);
            var ts = new List<Thread>();
            // One background thread per initial range; its errors are recorded and stop the
            // others.
            foreach (var s in segs.ToArray()) { var t = new Thread(() => { try { run(s); } catch (Exception ex) { lock (sync) { if (error == null) error = ex; } abortAll(); } }); t.IsBackground = true; t.Start(); ts.Add(t); }
            var lastSave = DateTime.Now;
            // Only unfinished ranges are written to the map.
            Action save = () => { var lines = new List<string>(); lock (sync) foreach (var s in segs) if (s.pos < s.end) lines.Add(s.pos + " " + s.pos + " " + s.end); try { SaveSegs(segf, size, sha, lines); } catch { } };
            // Reports progress every 150 ms and saves the map every second until all threads end.
            for (;;)
            {
                bool a = false; foreach (var t in ts) if (t.IsAlive) { a = true; break; }
                Report(doneBefore + size - rem(), total);
                if ((DateTime.Now - lastSave).TotalMilliseconds >= 1000) { save(); lastSave = DateTime.Now; }
                if (!a) break;
                Thread.Sleep(150);
            }
            save();
            // NoRange is checked first so Download can fall back to the single stream; then
            // recorded errors; then any gap left.
            if (noRange) throw new NoRangeException();
            if (error != null) throw error;
            if (rem() > 0) throw new IOException("ไฟล์ " + Path.GetFileName(part.Substring(0, part.Length - 5)) + " ไม่ครบ");
        }
        void DownloadOnce(string url, string part, long size, long doneBefore, long total)
        {
            long resume = 0;
            // A part longer than the expected size is discarded.
            if (File.Exists(part)) { resume = new FileInfo(part).Length; if (resume > size) { File.Delete(part); resume = 0; } }
            // A part already at full size needs no request; a zero-size file is still requested.
            if (resume == size && size > 0) return;

            var req = Req(url);
            // Asks for the rest from the current length with an open-ended range.
            if (resume > 0) req.AddRange(resume);
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                // A 200 response sends the whole file, so Create truncates and counting restarts
                // at 0.
                bool append = resume > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                if (!append) resume = 0;
                using (var net = resp.GetResponseStream())
                using (var fs = new FileStream(part, append ? FileMode.Append : FileMode.Create,
                                               FileAccess.Write, FileShare.None, 65536))
                {
                    var buf = new byte[65536];
                    long done = resume;
                    int n;
                    var last = DateTime.MinValue;
                    while ((n = net.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        done += n;
                        if ((DateTime.Now - last).TotalMilliseconds > 150)   // ไม่อัปเดต UI ถี่เกิน
                        {
                            Report(doneBefore + done, total);
                            last = DateTime.Now;
                        }
                    }
                    if (done != size)   // HTTP stream อาจจบเงียบๆ ต้องเทียบขนาดทุกครั้ง
                        throw new IOException("ไฟล์ " + Path.GetFileName(part) + " ไม่ครบ (" + done + "/" + size + ")");
                }
            }
        }
    }
}
