using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelraLio
{
    // What makes a folder this server's game folder, and how its game is started.
    internal static class Yaksa
    {
        public const string NAME = "3Kingdoms Online SV.Yaksa";
        public const string SUB = "เซิร์ฟยักษ์";
        /// <summary>
        /// The port server.ini must name for this server. CLASSIC_PORT is the only other value
        /// StartGame rewrites to it.
        /// </summary>
        public const int LOGIN_PORT = 34010;
        public const int CLASSIC_PORT = 31010;
        public const string FOLDER = "3K-Yaksa";
        const string INI = "server.ini";
        static readonly byte[] KEY = { 0x00, 0x00, 0x00, 0x00, 0x00 };
        // Latin-1 maps every byte to one char and back, so a rewrite leaves every other byte
        // of server.ini unchanged.
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// Only the first Port= line counts. Leading blanks and any letter case are accepted.
        /// </summary>
        static readonly Regex PortRx = new Regex(@"(?im)^[ \t]*Port[ \t]*=[ \t]*(\d+)");

        /// <summary>
        /// The key repeats every KEY.Length bytes. Applying Xor twice returns the input, so one
        /// method serves both reading and writing server.ini.
        /// </summary>
        static byte[] Xor(byte[] b)
        {
            byte[] o = new byte[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                o[i] = (byte)(b[i] ^ KEY[i % KEY.Length]);
            }
            return o;
        }

        static string Decode(string dir)
        {
            return Latin1.GetString(Xor(File.ReadAllBytes(Path.Combine(dir, INI))));
        }

        // The port the game is told to dial; -1 when the file is absent or unreadable.
        public static int ReadPort(string dir)
        {
            try
            {
                Match m = PortRx.Match(Decode(dir));
                // Digits too long for an int throw and end up as -1.
                return m.Success ? int.Parse(m.Groups[1].Value) : -1;
            }
            catch
            {
                return -1;
            }
        }

        // Rewrites only the digits of the Port value; every other byte round-trips unchanged.
        static bool SetPort(string dir, int from, int to)
        {
            try
            {
                string text = Decode(dir);
                Match m = PortRx.Match(text);
                if (!m.Success) return false;
                int cur = int.Parse(m.Groups[1].Value);
                // A port already at the target counts as success with no write. A port other than
                // from is left alone and reported as a failure.
                if (cur == to) return true;
                if (cur != from) return false;
                Group g = m.Groups[1];
                string next = text.Substring(0, g.Index) + to + text.Substring(g.Index + g.Length);
                File.WriteAllBytes(Path.Combine(dir, INI), Xor(Latin1.GetBytes(next)));
                // Re-reading confirms the written file still parses to the new port.
                return ReadPort(dir) == to;
            }
            catch
            {
                return false;
            }
        }

        static bool Has(string dir, string f)
        {
            // Paths with invalid characters throw and are treated as absent.
            try { return File.Exists(Path.Combine(dir, f)); } catch { return false; }
        }

        static bool HasGame(string dir)
        {
            return Has(dir, "SOLData.pak") || Has(dir, INI) || Has(dir, "3KGame.exe");
        }

        // Three-way answer:
        //   yaksa - carries this launcher's install marker and no Classic files, or has the game
        //           with a server.ini dialling 34010
        //   other - a Classic folder, or the game with any other or no readable port
        //   empty - a folder without the game
        public static string Kind(string dir)
        {
            bool marker = Has(dir, "3K-Yaksa.install");
            // The marker wins only when no Classic files are present; with both, the folder counts
            // as "other".
            if (marker && !Has(dir, "3K-Classic.exe") && !Has(dir, "3K-Classic.install"))
            {
                return "yaksa";
            }
            if (Has(dir, "3K-Classic.exe") || Has(dir, "3K-Classic.install"))
            {
                return "other";
            }
            if (!HasGame(dir))
            {
                return "empty";
            }
            return ReadPort(dir) == LOGIN_PORT ? "yaksa" : "other";
        }

        public static bool IsYaksa(string dir)
        {
            return Kind(dir) == "yaksa";
        }

        // Install target: beside a folder that holds another server's game, otherwise at the
        // root of the system drive.
        public static string DefaultTarget(string dir)
        {
            try
            {
                if (Kind(dir) == "other")
                {
                    // Trimming the trailing backslash makes GetDirectoryName return the parent, so
                    // C:\Games\3K-Classic\ gives C:\Games\3K-Yaksa. Any failure falls back to the
                    // system drive root.
                    return Path.Combine(
                        Path.GetDirectoryName(Path.GetFullPath(dir).TrimEnd('\\')), FOLDER);
                }
            }
            catch
            {
            }
            // With Windows on C:, this gives C:\3K-Yaksa.
            return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), FOLDER);
        }

        // Marks a folder as this server's install and copies the launcher into it; a folder
        // that holds another server's game is refused.
        public static string Prepare(string target, string exe, Action<string> say)
        {
            target = Path.GetFullPath(target).TrimEnd('\\');
            if (Directory.Exists(target) && Kind(target) == "other")
            {
                throw new Exception("โฟลเดอร์นี้มีเกมของเซิร์ฟอื่นอยู่แล้ว\n  " + target + "\nกรุณาเลือกโฟลเดอร์อื่น");
            }
            Directory.CreateDirectory(target);
            // The marker is written first, so Kind reports "yaksa" before any game file arrives.
            File.WriteAllText(Path.Combine(target, "3K-Yaksa.install"),
                "3Kingdoms Online SV.Yaksa install folder " + DateTime.Now.ToString("s"));
            string local = Path.Combine(target, "3K-Yaksa.exe");
            // The comparison is case-insensitive, as Windows paths are, so running from the target
            // never copies the file onto itself.
            if (!String.Equals(Path.GetFullPath(exe), local, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(exe, local, true);
            }
            return "folder ready";
        }

        // A server.ini that still says 31010 is pointed at 34010 first; the game is then started
        // with the session token in K3S and K3SRV=yaksa.
        public static Process StartGame(string dir, string exe, string token, out string err)
        {
            err = null;
            if (!IsYaksa(dir))
            {
                err = "โฟลเดอร์นี้ไม่ใช่โฟลเดอร์เกม " + NAME +
                    "\nกด F5 เพื่อติดตั้งเกมในโฟลเดอร์ของเซิร์ฟนี้";
                return null;
            }
            // Only 31010 is rewritten. Any other value, or an unreadable file, is caught by the
            // re-read below.
            int p = ReadPort(dir);
            if (p == CLASSIC_PORT && !SetPort(dir, CLASSIC_PORT, LOGIN_PORT))
            {
                err = "ตั้งค่าเกมไปเซิร์ฟ SV.Yaksa ไม่ได้ (เขียนไฟล์ " + INI +
                    " ไม่ได้)\nลองเปิดตัวเปิดเกมด้วยสิทธิ์ผู้ดูแลระบบ (Run as administrator)";
                return null;
            }
            p = ReadPort(dir);
            if (p != LOGIN_PORT)
            {
                err = "ไฟล์ " + INI + " ของเกมไม่ถูกต้อง (" +
                    (p < 0 ? "อ่านไม่ได้" : "Port " + p) +
                    ")\nกด F5 เพื่อตรวจไฟล์เกมใหม่ แล้วลองอีกครั้ง";
                return null;
            }
            try
            {
                var psi = new ProcessStartInfo(exe)
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false
                };
                psi.EnvironmentVariables["K3S"] = token;
                psi.EnvironmentVariables["K3SRV"] = "yaksa";
                return Process.Start(psi);
            }
            catch (Exception e)
            {
                err = "เปิดเกมไม่ได้: " + e.Message;
                return null;
            }
        }

        // Test entry points: write a one-line RESULT to launcher.log and return the exit code.
        static int Result(string s, int rc)
        {
            // This overwrites launcher.log, so the RESULT line becomes its whole content.
            File.WriteAllText(Path.Combine(Program.Dir, "launcher.log"), s + "\r\n", Encoding.UTF8);
            return rc;
        }

        public static int StartTest()
        {
            string dir = Program.Dir;
            string err;
            Process p = StartGame(dir, Path.Combine(dir, "3KGame.exe"), "harness", out err);
            return p != null
                ? Result("RESULT started pid " + p.Id + " server.ini Port " + ReadPort(dir), 0)
                : Result("RESULT error: " + (err ?? "").Replace("\n", " "), 1);
        }

        public static int FolderCheck()
        {
            string dir = Program.Dir;
            return Result("RESULT kind=" + Kind(dir) + " port=" + ReadPort(dir) + " target=" + DefaultTarget(dir), 0);
        }

        public static int PrepareTest(string target)
        {
            try
            {
                string status = Prepare(target, Application.ExecutablePath, null);
                return Result("RESULT ok " + status + " kind=" + Kind(target), 0);
            }
            catch (Exception e)
            {
                return Result("RESULT error: " + e.Message.Replace("\n", " "), 1);
            }
        }
    }
}
