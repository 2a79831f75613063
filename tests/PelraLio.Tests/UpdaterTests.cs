/*
 * Runs Updater against the local site and checks what each run downloads: missing, changed or
 * locally altered files, but not an existing once file, and nothing for bad paths or hashes. It
 * also covers ranged and single-stream downloads, falling back to a second base URL, holding files
 * until asked, and replacing the launcher exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace PelraLio.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void DownloadsOnlyWhatIsMissingOrChanged()
        {
            using (var site = new Site())
            {
                string dir = Site.NewDir();
                FileEntry a = site.Put("data/a.pak", Site.Random(5000, 1));
                FileEntry once = site.Put("once.ini", Site.Random(10, 2));
                once.once = true;
                site.Publish(new Manifest { dirs = new List<string> { "logs" }, files = new List<FileEntry> { a, once } });
                var up = new Updater(dir, site.Url + "yaksa/");
                up.Run();
                // The first run fetches both files and creates the logs folder listed in dirs; the
                // second run finds nothing to do.
                Assert.Equal(2, up.Downloaded);
                Assert.True(Directory.Exists(Path.Combine(dir, "logs")));
                up.Run();
                Assert.Equal(0, up.Downloaded);

                byte[] a2 = Site.Random(5000, 3);
                a = site.Put("data/a.pak", a2);
                // Both files change on the site, yet only a.pak is fetched, because once.ini
                // already exists locally.
                once = site.Put("once.ini", Site.Random(12, 4));
                once.once = true;
                site.Publish(a, once);
                up.Run();
                Assert.Equal(1, up.Downloaded);
                Assert.Equal(a2, File.ReadAllBytes(Site.Local(dir, "data/a.pak")));

                // Overwriting a.pak with other bytes of the same size makes the next run fetch it
                // again, so more than the size is checked.
                File.WriteAllBytes(Site.Local(dir, "data/a.pak"), Site.Random(5000, 5));
                up.Run();
                Assert.Equal(1, up.Downloaded);
                Assert.Equal(a2, File.ReadAllBytes(Site.Local(dir, "data/a.pak")));
            }
        }

        [Fact]
        public void BadEntriesEndInTheUpdatersError()
        {
            using (var site = new Site())
            {
                string dir = Site.NewDir();
                FileEntry f = site.Put("evil.txt", new byte[] { 1, 2, 3 });
                // A path that leaves the target folder stops the run with the invalid-name error
                // before anything is written next to dir.
                f.path = "../evil.txt";
                site.Publish(f);
                Exception e = Assert.ThrowsAny<Exception>(() => new Updater(dir, site.Url + "yaksa/").Run());
                Assert.StartsWith("ชื่อไฟล์ใน manifest ไม่ถูกต้อง", e.Message);
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dir), "evil.txt")));

                f = site.Put("bad.pak", new byte[] { 1, 2, 3 });
                // A hash that does not match the served bytes fails with the damaged-download
                // message and leaves no bad.pak behind.
                f.sha256 = Site.Sha(new byte[] { 9 });
                site.Publish(f);
                e = Assert.ThrowsAny<Exception>(() => new Updater(dir, site.Url + "yaksa/").Run());
                Assert.Equal("ไฟล์ bad.pak เสียระหว่างดาวน์โหลด กด F5 เพื่อโหลดใหม่", e.Message);
                Assert.False(File.Exists(Path.Combine(dir, "bad.pak")));
            }
        }

        [Fact]
        public void LargeFileArrivesInRangesAndAsOneStream()
        {
            // 32 << 20 is 33,554,432 bytes; the file is fetched once from a site with range
            // support and once with --no-ranges.
            byte[] big = Site.Random(32 << 20, 6);
            foreach (string flags in new[] { "", "--no-ranges" })
            {
                using (var site = new Site(flags))
                {
                    string dir = Site.NewDir();
                    site.Publish(site.Put("big.pak", big));
                    var up = new Updater(dir, site.Url + "yaksa/");
                    var said = new List<string>();
                    // Status may be raised off the test thread, so the list is locked.
                    up.Status += s => { lock (said) said.Add(s); };
                    up.Run();
                    Assert.Contains(flags == "" ? "ดาวน์โหลด big.pak (4 สาย)" : "ดาวน์โหลดแบบสายเดียว : big.pak", said);
                    Assert.Equal(Site.Sha(big), Site.Sha(File.ReadAllBytes(Path.Combine(dir, "big.pak"))));
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void FailingBaseGivesWayToTheNext()
        {
            using (var site = new Site())
            {
                string dir = Site.NewDir();
                site.Publish(site.Put("a.pak", Site.Random(100, 7)));
                // The gone/ base has no manifest, so the run moves on to yaksa/ and still
                // downloads the file.
                var up = new Updater(dir, new List<string> { site.Url + "gone/", site.Url + "yaksa/" });
                up.Run();
                Assert.Equal(1, up.Downloaded);
            }
        }

        [Fact]
        public void WithoutAutoDownloadFilesWaitUntilAsked()
        {
            using (var site = new Site())
            {
                string dir = Site.NewDir();
                site.Publish(site.Put("a.pak", Site.Random(100, 8)));
                // With AutoDownload off, Run only lists the needed files in Pending;
                // DownloadPending writes them and sets Pending to null.
                var up = new Updater(dir, site.Url + "yaksa/") { AutoDownload = false };
                up.Run();
                Assert.Equal("a.pak", up.Pending[0].path);
                Assert.False(File.Exists(Path.Combine(dir, "a.pak")));
                up.DownloadPending();
                Assert.Null(up.Pending);
                Assert.True(File.Exists(Path.Combine(dir, "a.pak")));
            }
        }

        [Fact]
        public void NewerLauncherTakesTheExesPlace()
        {
            // The assembly that holds Updater serves as the launcher exe, and its own bytes are
            // published as version 7, so a replacement leaves the same content with a newer write
            // time.
            string exe = typeof(Updater).Assembly.Location;
            string path = Environment.GetEnvironmentVariable("PATH");
            // Puts stubs first on PATH so that programs looked up by name are found there first;
            // the finally block restores PATH.
            Environment.SetEnvironmentVariable("PATH", Site.Stubs + Path.PathSeparator + path);
            try
            {
                using (var site = new Site())
                {
                    string dir = Site.NewDir();
                    byte[] data = File.ReadAllBytes(exe);
                    FileEntry f = site.Put("launcher/3K-Yaksa.exe", data);
                    site.Publish(new Manifest
                    {
                        files = new List<FileEntry>(),
                        launcher = new LauncherEntry { version = 7, url = f.url, size = f.size, sha256 = f.sha256 }
                    });
                    DateTime before = File.GetLastWriteTimeUtc(exe);
                    var up = new Updater(dir, site.Url + "yaksa/") { RelaunchAfterSelfUpdate = false };
                    up.Run();
                    Assert.True(up.SelfUpdatePending);
                    // Waits up to 150 × 100 ms (15 s) for launcher_update.cmd to disappear.
                    for (int i = 0; i < 150 && File.Exists(Path.Combine(dir, "launcher_update.cmd")); i++) Thread.Sleep(100);
                    Assert.False(File.Exists(Path.Combine(dir, "launcher_update.cmd")));
                    Assert.False(File.Exists(Path.Combine(dir, "launcher.new.exe")));
                    Assert.True(File.GetLastWriteTimeUtc(exe) > before);
                    Assert.Equal(data, File.ReadAllBytes(exe));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
