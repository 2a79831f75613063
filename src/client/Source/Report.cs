/*
 * Collects a problem report from the player and sends it to the relay. Show asks for an issue
 * type, game ID and note, then runs Send on a background thread while a waiting dialog stays open.
 * Send reads the tail of three logs with Tail and passes them to Probe. Probe times TCP connects
 * to the game ports and status requests to the site, and turns those results and log patterns into
 * diagnosis codes. Send then builds the JSON by hand with Js, gzips it and posts it to each relay
 * URL in turn until one answers with an ID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PelraLio
{
    // "Report a problem": the player picks what went wrong, the launcher probes its own connection
    // and ships the latest log tails to the relay, which answers with a short ID. Lines that mention
    // a password, token or secret are replaced before anything is sent.
    internal static class Report
    {
        /// <summary>
        /// Upper bound on the bytes Tail reads from each log, 262,144, so three logs contribute at
        /// most 786,432 raw bytes before escaping.
        /// </summary>
        private const int TAIL = 256 * 1024;
        /// <summary>
        /// Each entry pairs the letter sent as "issue" with the label shown in the combo box. The
        /// box index maps straight onto this order, so reordering entries changes which letter a
        /// label sends.
        /// </summary>
        private static readonly string[][] ISSUES =
        {
            new[] { "L", "ล็อกอินช้า / เข้าเกมไม่ได้" },
            new[] { "W", "วาร์ปแล้วค้าง / เชื่อมต่อหลุด" },
            new[] { "D", "หลุดระหว่างเล่น" },
            new[] { "C", "เกมเด้ง" },
            new[] { "O", "อื่น ๆ" },
        };
        /// <summary>
        /// Used only by Probe's TCP checks outside harness mode.
        /// </summary>
        private static string HOST { get { return Program.DefaultHost; } }

        /// <summary>
        /// Send tries these URLs in order, one per site root. A non-empty K3REPORT_URL replaces all
        /// of them with that single URL.
        /// </summary>
        private static string[] Urls()
        {
            string test = Environment.GetEnvironmentVariable("K3REPORT_URL");
            if (!String.IsNullOrEmpty(test))
            {
                return new[] { test };
            }
            var list = new List<string>();
            foreach (string root in Program.SiteRoots(true))
            {
                list.Add(root + "api/report.php?srv=yaksa");
            }
            return list.ToArray();
        }

        // A crashed game can leave a very long log; keep only the tail and hide lines that
        // mention a password, token or secret.
        public static string Tail(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return "";
                }
                // Sharing ReadWrite and Delete lets the log be read while the game or tunnel still
                // holds it open for writing.
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // For a 1,000,000-byte log, len is 262,144 and reading starts at offset
                    // 737,856. A 10 KB log is read whole.
                    long len = Math.Min(f.Length, TAIL);
                    f.Seek(-len, SeekOrigin.End);
                    var buf = new byte[len];
                    int got = 0, r;
                    // Read may return fewer bytes than asked, so this loops. It stops early if the
                    // file shrinks, and got then holds the real count.
                    while (got < len && (r = f.Read(buf, got, (int)len - got)) > 0)
                    {
                        got += r;
                    }
                    // The log may be written in the system code page rather than UTF-8: decode as
                    // UTF-8 only when the bytes are strictly valid, otherwise with the ANSI code page.
                    bool utf8 = true;
                    try { new UTF8Encoding(false, true).GetString(buf, 0, got); } catch { utf8 = false; }
                    string text = (utf8 ? Encoding.UTF8 : Encoding.Default).GetString(buf, 0, got);
                    // Case-insensitive and per line: any line containing one of these substrings
                    // is replaced whole, so "Password=x" and even "compass ok" both become the
                    // placeholder.
                    return Regex.Replace(text, @"(?im)^.*(pass|pwd|รหัสผ่าน|token|secret).*$", "[ซ่อนบรรทัด]");
                }
            }
            catch (Exception e)
            {
                // Failure yields a bracketed note rather than an exception, so Send and Probe
                // always get a string for each log.
                return "[read failed: " + e.GetType().Name + "]";
            }
        }

        /// <summary>
        /// Returns elapsed milliseconds on success, -1 if the connect did not finish within
        /// timeout, and -2 on any exception such as a refusal or a failed lookup. Probe treats any
        /// negative value as down.
        /// </summary>
        private static int TcpMs(string host, int port, int timeout)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using (var c = new TcpClient())
                {
                    IAsyncResult r = c.BeginConnect(host, port, null, null);
                    // BeginConnect has no timeout of its own; this wait is what bounds it.
                    if (!r.AsyncWaitHandle.WaitOne(timeout))
                    {
                        return -1;
                    }
                    // Throws when the connect failed, which lands in the catch and yields -2.
                    c.EndConnect(r);
                    return (int)sw.ElapsedMilliseconds;
                }
            }
            catch
            {
                return -2;
            }
        }

        // An HTTP error still yields its status code; a failure without a response yields the
        // WebException status instead.
        private static string Web(string url, out int ms)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var r = (HttpWebRequest)WebRequest.Create(url);
                // The result is "200" or another status number, a WebExceptionStatus name such as
                // "Timeout", or an exception type name. Probe counts only "200" as the site being
                // up.
                r.Timeout = 12000;
                r.UserAgent = "K3Y/6";
                using (var res = (HttpWebResponse)r.GetResponse())
                {
                    ms = (int)sw.ElapsedMilliseconds;
                    return ((int)res.StatusCode).ToString();
                }
            }
            catch (WebException e)
            {
                ms = (int)sw.ElapsedMilliseconds;
                var res = e.Response as HttpWebResponse;
                return res != null ? ((int)res.StatusCode).ToString() : e.Status.ToString();
            }
            catch (Exception e)
            {
                ms = (int)sw.ElapsedMilliseconds;
                return e.GetType().Name;
            }
        }

        // Probes the game ports and the site, and derives the diagnosis codes from the results
        // and the logs; U00 when nothing stands out.
        public static string Probe(string gm, string tunnel, out List<string> codes)
        {
            codes = new List<string>();
            var sb = new StringBuilder();
            // The loop always overwrites this, because ports contains LOGIN_PORT.
            int lp = -9;
            var dead = new List<int>();
            bool slow = false;
            // Harness mode probes loopback with 500 ms timeouts and skips the web checks.
            bool harness = Environment.GetEnvironmentVariable("K3REPORT_URL") != null;
            string host = harness ? "127.0.0.1" : HOST;
            int[] ports = { Yaksa.LOGIN_PORT, 34014, 34015, 34016 };
            foreach (int port in ports)
            {
                int l = TcpMs(host, port, harness ? 500 : 6000);
                // A port gets a retry only when its first attempt failed, and the retry decides
                // the result. For example, a timeout (-1) followed by a 120 ms connect counts the
                // port as up and logs the second try.
                int l2 = l >= 0 ? l : TcpMs(host, port, harness ? 500 : 6000);
                sb.AppendFormat("direct {0}: {1}\r\n", port, l >= 0 ? l + " ms" : (l == -1 ? "timeout" : "refused or error"));
                if (l < 0 && l2 >= 0)
                {
                    sb.AppendFormat("  second try {0} ms\r\n", l2);
                }
                // The login port result goes to lp. Each of the other three ports is added to dead
                // when both attempts failed.
                if (port == Yaksa.LOGIN_PORT)
                {
                    lp = l2;
                }
                else if (l2 < 0)
                {
                    dead.Add(port);
                }
                // This includes the login port. With the 500 ms harness timeout it can only trip
                // outside harness mode.
                if (l2 > 3000)
                {
                    slow = true;
                }
            }

            int ms;
            // With no roots in harness mode, web stays false, so a dead login port there yields
            // N02.
            IEnumerable<string> roots = harness ? new List<string>() : Program.SiteRoots(true);
            bool web = false;
            foreach (string root in roots)
            {
                string rc = Web(root + "yaksa/api/status.php", out ms);
                sb.AppendFormat("web {0}: {1} in {2} ms\r\n", root.StartsWith("https") ? "https" : "http", rc, ms);
                if (rc == "200")
                {
                    web = true;
                }
            }

            // Codes are appended in a fixed order (C01, N01/N02, N03, N04, N05, M01); Send uses
            // the first one as "diag".
            if (Regex.IsMatch(gm, @"(?m)CRASH:"))
            {
                codes.Add("C01");
            }
            // N01 means the login port is unreachable while the site answered 200; N02 means
            // neither responded.
            if (lp < 0)
            {
                codes.Add(web ? "N01" : "N02");
            }
            if (slow)
            {
                codes.Add("N03");
            }
            // A matching line is any containing a failure word, except lines with "listen <n>
            // failed". So "listen 34014 failed" is ignored, while "connect timed out" adds N04.
            if (Regex.IsMatch(tunnel, @"(?im)^(?!.*\blisten\s+\d+\s+failed).*(failed|error|cannot|no path|timed out)"))
            {
                codes.Add("N04");
            }
            // N05 means login was reachable but at least one of 34014 to 34016 failed both
            // attempts.
            if (lp >= 0 && dead.Count > 0)
            {
                codes.Add("N05");
            }
            // Only the last report in the log counts: if the final line says "largest free block
            // 48 MB", 48 < 64 adds M01.
            var mb = Regex.Matches(gm, @"largest free block (\d+) MB");
            if (mb.Count > 0 && int.Parse(mb[mb.Count - 1].Groups[1].Value) < 64)
            {
                codes.Add("M01");
            }
            if (codes.Count == 0)
            {
                codes.Add("U00");
            }
            return sb.ToString();
        }

        // Quoted and escaped JSON string.
        private static string Js(string s)
        {
            var sb = new StringBuilder("\"");
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                if (ch == '"' || ch == '\\')
                {
                    sb.Append('\\').Append(ch);
                }
                else if (ch < 0x20)
                {
                    sb.AppendFormat("\\u{0:x4}", (int)ch);
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.Append('"').ToString();
        }

        // Returns the report ID, or null on failure.
        public static string Send(string issue, string account, string note, out string error)
        {
            // A missing log gives "", and an unreadable one gives the bracketed note from Tail.
            string gm = Tail(Path.Combine(Program.Dir, "3kgm.log"));
            string tun = Tail(Path.Combine(Program.Dir, "k3tunnel.log"));
            string lau = Tail(Path.Combine(Program.Dir, "launcher.log"));
            List<string> codes;
            string probes = Probe(gm, tun, out codes);
            // A crash marker should not lead when the player chose another issue, so C01 moves to
            // the end. [C01, N03] with issue "D" becomes [N03, C01], and [C01] alone becomes [U00,
            // C01].
            if (issue != "C" && codes.Remove("C01"))
            {
                if (codes.Count == 0)
                {
                    codes.Add("U00");
                }
                codes.Add("C01");
            }
            var sb = new StringBuilder("{");
            // "diag" is the leading code, and "diags" holds every code joined by spaces, for
            // example "N03 C01".
            sb.Append("\"server\":\"yaksa\",\"issue\":").Append(Js(issue))
              .Append(",\"diag\":").Append(Js(codes[0]))
              .Append(",\"diags\":").Append(Js(String.Join(" ", codes.ToArray())));
            sb.Append(",\"account\":").Append(Js(account))
              .Append(",\"note\":").Append(Js(note))
              .Append(",\"ver\":").Append(Js("K3Y/6 srv=yaksa"))
              .Append(",\"os\":").Append(Js(Environment.OSVersion.VersionString))
              .Append(",\"clock\":").Append(Js(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            sb.Append(",\"probes\":").Append(Js(probes));
            sb.Append(",\"logs\":{\"3kgm.log\":").Append(Js(gm))
              .Append(",\"k3tunnel.log\":").Append(Js(tun))
              .Append(",\"launcher.log\":").Append(Js(lau)).Append("}}");

            // The inner using closes the GZipStream, writing its final block before ToArray.
            // leaveOpen keeps the MemoryStream readable after that.
            byte[] z;
            using (var ms = new MemoryStream())
            {
                using (var g = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    byte[] raw = Encoding.UTF8.GetBytes(sb.ToString());
                    g.Write(raw, 0, raw.Length);
                }
                z = ms.ToArray();
            }

            // This message stays unless a relay answers with an error text of its own.
            error = "ส่งไม่สำเร็จ ลองใหม่อีกครั้ง";
            // Returns on the first URL that yields an ID. An exception or an unrecognised body
            // moves on to the next URL.
            foreach (string url in Urls())
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/octet-stream";
                    req.UserAgent = "K3Y/6";
                    req.Timeout = 60000;
                    req.ReadWriteTimeout = 60000;
                    // ContentLength must be set before the request stream is opened and written.
                    req.ContentLength = z.Length;
                    using (Stream s = req.GetRequestStream())
                    {
                        s.Write(z, 0, z.Length);
                    }
                    string body;
                    int status;
                    try
                    {
                        using (var res = (HttpWebResponse)req.GetResponse())
                        {
                            status = (int)res.StatusCode;
                            using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                            {
                                body = r.ReadToEnd();
                            }
                        }
                    }
                    catch (WebException e)
                    {
                        // Error statuses arrive as WebException; the server still explains itself.
                        var res = e.Response as HttpWebResponse;
                        // With no response at all, for example a timeout or a failed lookup, this
                        // rethrows to the outer catch, which logs it and moves on.
                        if (res == null)
                        {
                            throw;
                        }
                        status = (int)res.StatusCode;
                        using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                        {
                            body = r.ReadToEnd();
                        }
                    }
                    // The ID is the issue letter, a diagnosis code and six hex digits (L-M01-89AB01).
                    var m = Regex.Match(body, "\"code\":\"([LDWCO]-[A-Z][0-9]{2}-[0-9A-F]{6})\"");
                    if (m.Success)
                    {
                        return m.Groups[1].Value;
                    }
                    // A server error text of 1 to 120 chars replaces the message shown to the
                    // player and survives later failed URLs.
                    var em = Regex.Match(body, "\"error\":\"([^\"]{1,120})\"");
                    if (em.Success)
                    {
                        error = em.Groups[1].Value;
                        // 429/413 are the server refusing the report; another address would get
                        // the same answer.
                        if (status == 429 || status == 413)
                        {
                            return null;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Logged per URL; the loop continues with the next one.
                    Program.CrashLog("report " + url, e);
                }
            }
            return null;
        }

        public static void Show(IWin32Window owner)
        {
            // Filled from the controls in FormClosing, while they still exist, and read after the
            // dialog is disposed.
            string issue = "";
            string acc = "";
            string note = "";
            using (var f = new K3Dialog("แจ้งปัญหา - SV.Yaksa", K3Icon.Question))
            {
                f.BodyWidth = 390;
                f.AddText("ระบบจะส่งบันทึกของเกมช่วงล่าสุดและผลทดสอบการเชื่อมต่อให้ทีมงาน\nไม่มีการส่งรหัสผ่าน ส่งเมื่อกดปุ่มนี้เท่านั้น",
                          Program.F(9f), Theme.Cream);
                f.AddText("อาการ", Program.F(9f, FontStyle.Bold), Theme.Gold);
                var box = f.AddControl(new ComboBox
                {
                    Width = 390,
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    BackColor = Color.FromArgb(44, 30, 22),
                    ForeColor = Theme.Cream,
                    Font = Program.F(9.5f),
                    FlatStyle = FlatStyle.Flat,
                });
                foreach (string[] it in ISSUES)
                {
                    box.Items.Add(it[1]);
                }
                box.SelectedIndex = 0;
                f.AddText("ไอดีเกม (ไม่ต้องใส่รหัสผ่าน)", Program.F(9f, FontStyle.Bold), Theme.Gold);
                // Caps the game ID at 21 characters; the note below is capped at 500.
                var txtAcc = f.AddControl(new TextBox
                {
                    Width = 390,
                    MaxLength = 21,
                    BackColor = Color.FromArgb(44, 30, 22),
                    ForeColor = Theme.Cream,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = Program.F(9.5f)
                });
                f.AddText("เล่าเพิ่ม เช่น เกิดตอนกี่โมง แผนที่ไหน", Program.F(9f, FontStyle.Bold), Theme.Gold);
                var txtNote = f.AddControl(new TextBox
                {
                    Width = 390,
                    MaxLength = 500,
                    BackColor = Color.FromArgb(44, 30, 22),
                    ForeColor = Theme.Cream,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = Program.F(9.5f)
                });
                f.AddButton("ส่งให้ทีมงาน", DialogResult.OK, true);
                f.AddButton("ยกเลิก", DialogResult.Cancel, false);
                f.DefaultIndex = 0;
                f.FormClosing += delegate
                {
                    // Max guards a -1 selection, although index 0 is preset and the list is
                    // drop-down only.
                    issue = ISSUES[Math.Max(0, box.SelectedIndex)][0];
                    acc = txtAcc.Text.Trim();
                    note = txtNote.Text.Trim();
                };
                // Any result other than OK, including closing the window, ends here before any log
                // is read or anything is sent.
                if (f.ShowFor(owner) != DialogResult.OK)
                {
                    return;
                }
            }
            // The probes are synchronous socket calls with their own timeouts, but the relay can be
            // slower; never freeze the one window the player can still cancel from.
            string code = null;
            string err = "";
            using (var w = new K3Dialog("แจ้งปัญหา", K3Icon.Info))
            {
                w.BodyWidth = 330;
                w.AddText("กำลังทดสอบการเชื่อมต่อและส่งข้อมูล...\nใช้เวลาไม่เกิน 1 นาที", Program.F(9.5f), Theme.Cream);
                // The worker starts on Shown, so the waiting dialog is visible before the probes
                // begin.
                w.Shown += delegate
                {
                    var t = new Thread(delegate()
                    {
                        try
                        {
                            // code and err are captured variables written by this thread and read
                            // after ShowFor returns.
                            code = Send(issue, acc, note, out err);
                        }
                        catch (Exception e2)
                        {
                            err = "ส่งไม่สำเร็จ ลองใหม่อีกครั้ง";
                            Program.CrashLog("report", e2);
                        }
                        try
                        {
                            // Closing is marshalled to the UI thread. The empty catch absorbs the
                            // exception when the player has already hidden the dialog and it is
                            // gone.
                            w.BeginInvoke((Action)delegate
                            {
                                w.DialogResult = DialogResult.OK;
                                w.Close();
                            });
                        }
                        catch
                        {
                        }
                    });
                    t.IsBackground = true;
                    t.Start();
                };
                // Hiding returns Cancel. ShowFor's result is not checked, and the outcome is
                // judged only from code and err.
                w.AddButton("ซ่อน", DialogResult.Cancel, false);
                w.ShowFor(owner);
            }
            if (code == null)
            {
                // A dialog hidden before the relay answered leaves the send running; that is not
                // reported as a failure.
                K3Dialog.Say(owner,
                    err == "" ? "กำลังส่งอยู่ ผลจะไม่แสดงเพราะปิดหน้าต่างไปแล้ว" : err,
                    "แจ้งปัญหา", K3Icon.Warn);
                return;
            }
            // A clipboard failure is ignored; the ID is still shown in the message below.
            try
            {
                Clipboard.SetText(code);
            }
            catch
            {
            }
            K3Dialog.Say(owner,
                "ส่งแล้ว รหัสของคุณคือ\n\n" + code + "\n\nคัดลอกรหัสให้แล้ว ส่งรหัสนี้ให้ทีมงานได้เลย",
                "แจ้งปัญหา", K3Icon.Info);
        }
    }
}
