/*
 * Starts stubs/site.py with python3 on a free loopback port, serving its own temporary Root
 * folder. Tests write files and manifest.json under Root/yaksa for the updater to fetch. Dispose
 * kills the process, while folders made by NewDir stay in the temp directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace PelraLio.Tests
{
    // The stand-in site (stubs/site.py) on a free port, with a folder of its own.
    sealed class Site : IDisposable
    {
        /// <summary>
        /// Found once, by walking up from the test's base directory to the first folder that holds
        /// stubs/site.py.
        /// </summary>
        public static readonly string Stubs = FindStubs();
        public readonly string Root = NewDir();
        public readonly string Host;
        public readonly string Url;
        readonly Process proc;

        public Site(string flags = "")
        {
            // Binding port 0 makes the system pick a free port, which is read and then released so
            // site.py can take it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Host = "127.0.0.1:" + port;
            Url = "http://" + Host + "/";
            proc = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(Stubs, "site.py") + "\" \"" + Root + "\" " + port + " " + flags) { UseShellExecute = false });
            // Waits up to 100 tries of 100 ms (10 s) for the port to accept a connection.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("stubs/site.py did not start");
        }

        public void Dispose()
        {
            // Kill errors are ignored, for example when the process has already exited.
            try { proc.Kill(); } catch { }
        }

        // Serves data as yaksa/files/PATH and returns its manifest entry.
        public FileEntry Put(string path, byte[] data)
        {
            string file = Path.Combine(Root, "yaksa", "files", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            // The url is relative (files/PATH), so it resolves against a base URL ending in
            // yaksa/; the hash is lower-case hex.
            return new FileEntry { path = path, url = "files/" + path, size = data.Length, sha256 = Sha(data) };
        }

        public void Publish(Manifest m)
        {
            File.WriteAllText(Path.Combine(Root, "yaksa", "manifest.json"), new JavaScriptSerializer().Serialize(m));
        }

        public void Publish(params FileEntry[] files)
        {
            Publish(new Manifest { files = new List<FileEntry>(files) });
        }

        public static string Sha(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static byte[] Random(int size, int seed)
        {
            var b = new byte[size];
            // A fixed seed gives the same bytes every time; tests use different seeds to get
            // different contents.
            new Random(seed).NextBytes(b);
            return b;
        }

        // Where the updater writes a manifest path (it writes '\' as the separator).
        public static string Local(string dir, string path)
        {
            return Path.Combine(dir, path.Replace('/', '\\'));
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "k3test-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string FindStubs()
        {
            for (string d = AppDomain.CurrentDomain.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
            {
                if (File.Exists(Path.Combine(d, "stubs", "site.py"))) return Path.Combine(d, "stubs");
            }
            throw new Exception("stubs/ not found");
        }
    }
}
