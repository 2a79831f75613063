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
            File.WriteAllText(log, "FIRST\n" + new string('x', 300 * 1024) + "\nlogin ok\nuser password=hunter2\nTOKEN abc\nรหัสผ่าน 1234\nlast line\n", Encoding.UTF8);
            string tail = Report.Tail(log);
            Assert.DoesNotContain("FIRST", tail);
            Assert.EndsWith("x\nlogin ok\n[ซ่อนบรรทัด]\n[ซ่อนบรรทัด]\n[ซ่อนบรรทัด]\nlast line\n", tail);
            Assert.Equal("", Report.Tail(log + ".none"));
        }

        [Fact]
        public void ProbeDerivesCodesFromTheLogs()
        {
            Environment.SetEnvironmentVariable("K3REPORT_URL", "http://127.0.0.1:9/api/report.php");
            try
            {
                List<string> codes;
                string probes = Report.Probe("CRASH: access violation\nlargest free block 12 MB\n", "connect 34010 timed out\n", out codes);
                Assert.Contains("direct 34010: refused or error", probes);
                Assert.Equal(new[] { "C01", "N02", "N04", "M01" }, codes);
                Report.Probe("largest free block 12 MB\nlargest free block 300 MB\n", "listen 34014 failed\n", out codes);
                Assert.Equal(new[] { "N02" }, codes);
            }
            finally
            {
                Environment.SetEnvironmentVariable("K3REPORT_URL", null);
            }
        }
    }
}
