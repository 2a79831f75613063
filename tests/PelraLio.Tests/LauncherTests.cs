/*
 * Shows a real Launcher against a local site that serves one file, and waits for the
 * update-finished label. This shows that the check starts when the window is first shown and that
 * the file arrives intact.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PelraLio.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void ChecksOnFirstShowAndEndsUpToDate()
        {
            using (var site = new Site())
            {
                string dir = Site.NewDir();
                File.WriteAllText(Path.Combine(dir, "3K-Yaksa.install"), "");
                Program.Dir = dir;
                byte[] data = Site.Random(3000, 9);
                site.Publish(site.Put("data/a.pak", data));
                // K3HOST points the launcher at the site as host:port; the finally block clears it
                // so other tests see no override.
                Environment.SetEnvironmentVariable("K3HOST", site.Host);
                try
                {
                    using (var w = new Launcher())
                    {
                        w.Show();
                        DateTime until = DateTime.Now.AddSeconds(60);
                        while (!w.Controls.OfType<Label>().Any(l => l.Text == "อัปเดตเสร็จแล้ว (1 ไฟล์) พร้อมเข้าเกม") && DateTime.Now < until)
                        {
                            // DoEvents runs the form's queued messages on this thread so the label
                            // can change while the test polls; after 60 s the loop gives up and
                            // the assertion below fails.
                            Application.DoEvents();
                            Thread.Sleep(50);
                        }
                        Assert.Contains(w.Controls.OfType<Label>(), l => l.Text == "อัปเดตเสร็จแล้ว (1 ไฟล์) พร้อมเข้าเกม");
                    }
                    Assert.Equal(data, File.ReadAllBytes(Site.Local(dir, "data/a.pak")));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("K3HOST", null);
                }
            }
        }
    }
}
