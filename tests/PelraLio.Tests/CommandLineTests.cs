/*
 * Runs Program.Main with command-line switches against a temporary game folder and checks the exit
 * code and the RESULT line that launcher.log holds after each run. Tests share the static
 * Program.Dir and process environment variables, so the assembly attribute below turns off
 * parallel test runs for the whole assembly.
 */
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelraLio.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void SwitchesWriteTheirResult()
        {
            string dir = Site.NewDir();
            Program.Dir = dir;
            File.WriteAllText(Path.Combine(dir, "3K-Classic.exe"), "");
            File.WriteAllText(Path.Combine(dir, "server.ini"), "[Login]\r\nIP=1.2.3.4\r\nPort=31010\r\n");
            Assert.Equal(0, Program.Main(new[] { "--folder-check" }));
            // With 3K-Classic.exe present, the folder is reported as kind=other, and the target
            // offered is a 3K-Yaksa folder next to it in the same parent.
            Assert.Equal("RESULT kind=other port=31010 target=" + Path.Combine(Path.GetDirectoryName(dir), "3K-Yaksa"),
                Log(dir));
            // --prepare on a folder that holds another server's game exits with 1, and
            // launcher.log now starts with this run's error line instead of the folder-check line.
            Assert.Equal(1, Program.Main(new[] { "--prepare", dir }));
            Assert.StartsWith("RESULT error: โฟลเดอร์นี้มีเกมของเซิร์ฟอื่นอยู่แล้ว", Log(dir));

            File.Delete(Path.Combine(dir, "3K-Classic.exe"));
            File.WriteAllText(Path.Combine(dir, "3K-Yaksa.install"), "");
            // With the install marker but no 3KGame.exe, --start-test fails, yet the next
            // assertion shows that it has already changed server.ini's Port from 31010 to 34010.
            Assert.Equal(1, Program.Main(new[] { "--start-test" }));
            Assert.StartsWith("RESULT error: เปิดเกมไม่ได้", Log(dir));
            Assert.Equal("[Login]\r\nIP=1.2.3.4\r\nPort=34010\r\n", File.ReadAllText(Path.Combine(dir, "server.ini")));
        }

        [Fact]
        public void StartTestStartsTheGameForThisServer()
        {
            string dir = Site.NewDir();
            Program.Dir = dir;
            File.WriteAllText(Path.Combine(dir, "3K-Yaksa.install"), "");
            File.WriteAllText(Path.Combine(dir, "server.ini"), "Port=31010\r\n");
            File.Copy(Path.Combine(Site.Stubs, "3KGame.exe"), Path.Combine(dir, "3KGame.exe"));
            Assert.Equal(0, Program.Main(new[] { "--start-test" }));
            Assert.Matches("^RESULT started pid [0-9]+ server.ini Port 34010$", Log(dir));
            string game = Path.Combine(dir, "3kgm.log");
            // The copied 3KGame.exe writes 3kgm.log in its own process, so the test polls up to
            // 100 times at 100 ms (10 s) before reading it.
            for (int i = 0; i < 100 && !File.Exists(game); i++) Thread.Sleep(100);
            Assert.Equal("K3S=harness K3SRV=yaksa Port=34010\n", File.ReadAllText(game));
        }

        static string Log(string dir)
        {
            // Trims a byte-order mark and line ends so the log compares as one bare line.
            return File.ReadAllText(Path.Combine(dir, "launcher.log")).Trim('\uFEFF', '\r', '\n');
        }
    }
}
