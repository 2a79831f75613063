/*
 * Tests Report. Tail cuts a log down to its end and masks lines that hold password words. Probe
 * turns log text into problem codes. Send posts a masked report to the local site's relay and
 * returns its id, or null with a reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace PelraLio.Tests
{
    public class ReportTests
    {
        [Fact]
        public void TailHidesSecretLinesAndKeepsOnlyTheEnd()
        {
            string log = Path.GetTempFileName();
            // The 300 KB filler pushes FIRST out of what Tail keeps; each line holding password,
            // TOKEN or the Thai word for password becomes [ซ่อนบรรทัด].
            File.WriteAllText(log, "FIRST\n" + new string('x', 300 * 1024) + "\nlogin ok\nuser password=hunter2\nTOKEN abc\nรหัสผ่าน 1234\nlast line\n", Encoding.UTF8);
            string tail = Report.Tail(log);
            Assert.DoesNotContain("FIRST", tail);
            Assert.EndsWith("x\nlogin ok\n[ซ่อนบรรทัด]\n[ซ่อนบรรทัด]\n[ซ่อนบรรทัด]\nlast line\n", tail);
            Assert.Equal("", Report.Tail(log + ".none"));
        }

        [Fact]
        public void ProbeDerivesCodesFromTheLogs()
        {
            // The report URL points at an address where the direct check is expected to fail,
            // which produces the refused-or-error probe line.
            Environment.SetEnvironmentVariable("K3REPORT_URL", "http://127.0.0.1:9/api/report.php");
            try
            {
                List<string> codes;
                string probes = Report.Probe("CRASH: access violation\nlargest free block 12 MB\n", "connect 34010 timed out\n", out codes);
                Assert.Contains("direct 34010: refused or error", probes);
                Assert.Equal(new[] { "C01", "N02", "N04", "M01" }, codes);
                // Compared with the first call: no CRASH line drops C01, a later 300 MB free-block
                // reading drops M01, and a listen failure in place of a connect timeout drops N04.
                Report.Probe("largest free block 12 MB\nlargest free block 300 MB\n", "listen 34014 failed\n", out codes);
                Assert.Equal(new[] { "N02" }, codes);
            }
            finally
            {
                Environment.SetEnvironmentVariable("K3REPORT_URL", null);
            }
        }
    
        [Fact]
        public void SendReturnsTheRelaysIdOrItsRefusal()
        {
            using (var site = new Site())
            {
                string dir = Site.NewDir();
                Program.Dir = dir;
                File.WriteAllText(Path.Combine(dir, "3kgm.log"), "start\nlogin password=hunter2\n");
                Environment.SetEnvironmentVariable("K3REPORT_URL", site.Url + "api/report.php?srv=yaksa");
                try
                {
                    string err;
                    string id = Report.Send("W", "player1", "ค้างที่ลั่วหยาง", out err);
                    // The id is W, then the first code, then six upper-case hex digits; the site
                    // stores the report under reports/<id>.json.
                    Assert.Matches("^W-N02-[0-9A-F]{6}$", id);
                    string stored = File.ReadAllText(Path.Combine(site.Root, "reports", id + ".json"));
                    Assert.Contains("player1", stored);
                    Assert.Contains("[ซ่อนบรรทัด]", stored);
                    Assert.DoesNotContain("hunter2", stored);

                    foreach (string log in new[] { "3kgm.log", "k3tunnel.log", "launcher.log" })
                    {
                        // Over 270 KB of base64 in each of the three logs makes the relay refuse
                        // the report, so Send returns null and sets err.
                        File.WriteAllText(Path.Combine(dir, log), Convert.ToBase64String(Site.Random(200 * 1024, log.Length), Base64FormattingOptions.InsertLineBreaks));
                    }
                    Assert.Null(Report.Send("W", "player1", "", out err));
                    Assert.Equal("รายงานใหญ่เกินไป", err);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("K3REPORT_URL", null);
                }
            }
        }
    }
}
