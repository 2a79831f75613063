/*
 * Main picks one of three Yaksa test entry points from the first argument and returns its exit
 * code, or runs the Launcher window and returns 0. The static members give the other files the
 * program folder, the site roots built from K3HOST, the Tahoma fonts and a one-line-per-entry
 * crash log in launcher.log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PelraLio
{
    // Starts the launcher, or one of the test entry points, and holds what every part shares:
    // its folder, the server's site and the crash log.
    internal static class Program
    {
        public const string ManifestName = "manifest.json";
        public static string Dir = Application.StartupPath.TrimEnd('\\', '/');

        // K3HOST points the launcher at another host, such as this machine.
        public static string DefaultHost
        {
            get
            {
                string host = Environment.GetEnvironmentVariable("K3HOST");
                // An empty variable counts as unset.
                return String.IsNullOrEmpty(host) ? "localhost" : host;
            }
        }

        public static List<string> SiteRoots(bool http)
        {
            // The https root always comes first; the http root is added second only when asked
            // for.
            var list = new List<string> { "https://" + DefaultHost + "/" };
            if (http)
            {
                list.Add("http://" + DefaultHost + "/");
            }
            return list;
        }

        public static void CrashLog(string where, Exception e)
        {
            // Any failure to write the log is swallowed, so logging never throws from inside a
            // caller's catch block.
            try
            {
                // Folds the full exception text, stack trace included, onto one line: CR is
                // dropped and each LF becomes " | ", so every entry is one line of the log.
                string text = e.ToString().Replace("\r", "").Replace("\n", " | ");
                File.AppendAllText(Path.Combine(Dir, "launcher.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + where + ": " + text + "\r\n", Encoding.UTF8);
            }
            catch
            {
            }
        }

        public static Font F(float size)
        {
            return F(size, FontStyle.Regular);
        }

        public static Font F(float size, FontStyle style)
        {
            // Each call makes a new Font, which its caller then owns.
            return new Font("Tahoma", size, style);
        }

        [STAThread]
        public static int Main(string[] args)
        {
            string cmd = args.Length > 0 ? args[0] : "";
            if (cmd == "--start-test")
            {
                return Yaksa.StartTest();
            }
            if (cmd == "--folder-check")
            {
                return Yaksa.FolderCheck();
            }
            // "--prepare" without a folder argument falls through and opens the launcher window.
            if (cmd == "--prepare" && args.Length > 1)
            {
                return Yaksa.PrepareTest(args[1]);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Launcher());
            return 0;
        }
    }
}
