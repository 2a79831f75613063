/*
 * Builds the launcher window around an Updater that works in the program folder against the site
 * roots, each with "yaksa/" appended. When the window is shown and on F5, Check either runs the
 * updater's check on a background thread or, outside a folder that Yaksa.IsYaksa accepts, offers
 * to install into a target folder, starts 3K-Yaksa.exe there and closes. Work and Done share the
 * busy flag: Work sets it and starts the thread, and Done, marshalled back through Ui, clears it,
 * reports errors, closes when a self-update is pending, or offers the pending files as a second
 * Work. The updater's Status and Progress events reach the label and bar only through Ui.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PelraLio
{
    // The launcher window: checks the game files on start and on F5, starts the game and
    // sends a problem report.
    internal class Launcher : Form
    {
        /// <summary>
        /// Used from the UI thread and from the worker threads that Work starts, so its event
        /// handlers go through Ui before touching controls.
        /// </summary>
        readonly Updater up;
        readonly Label status;
        readonly ProgressBar bar;
        /// <summary>
        /// Work sets this and Done clears it, both on the UI thread; while it is set, Check returns
        /// at once, so Shown, F5 and the menu item cannot start a second job.
        /// </summary>
        bool busy;

        public Launcher()
        {
            var bases = Program.SiteRoots(true);
            for (int i = 0; i < bases.Count; i++)
            {
                bases[i] += "yaksa/";
            }
            up = new Updater(Program.Dir, bases);

            Text = Yaksa.NAME;
            ClientSize = new Size(480, 170);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Back;
            ForeColor = Theme.Cream;
            Font = Program.F(9);
            KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label
            {
                Text = Yaksa.NAME + " - " + Yaksa.SUB,
                Font = Program.F(12, FontStyle.Bold),
                ForeColor = Theme.GoldHi,
                Location = new Point(16, 14),
                AutoSize = true
            };
            // Mnemonics are off so an ampersand in an error or status message shows as typed.
            status = new Label { Location = new Point(16, 52), Size = new Size(448, 36), UseMnemonic = false };
            // A range of 0 to 1000 lets the progress handler show tenths of a percent.
            bar = new ProgressBar { Location = new Point(16, 90), Size = new Size(448, 14), Maximum = 1000 };
            var play = new K3Button("เข้าเกม", DialogResult.None, true);
            var report = new K3Button("แจ้งปัญหา", DialogResult.None, false);
            // Play is right-aligned to x = 464, the right edge of the status label (16 + 448), and
            // report sits 10 px to its left.
            play.Location = new Point(464 - play.Width, 122);
            report.Location = new Point(play.Left - 10 - report.Width, 122);
            play.Click += delegate { Play(); };
            report.Click += delegate { Report.Show(this); };
            Controls.AddRange(new Control[] { title, status, bar, report, play });

            ToolTip tip = ThemedTip.Make();
            tip.SetToolTip(play, "เปิดเกมเข้าเซิร์ฟ SV.Yaksa");
            tip.SetToolTip(report, "ส่งบันทึกของเกมและผลทดสอบการเชื่อมต่อให้ทีมงาน");

            var auto = new ToolStripMenuItem("ดาวน์โหลดอัปเดตอัตโนมัติ") { CheckOnClick = true, Checked = up.AutoDownload };
            auto.CheckedChanged += delegate { up.AutoDownload = auto.Checked; };
            ContextMenuStrip = new ContextMenuStrip { Renderer = new K3MenuRenderer(new ProfessionalColorTable()) };
            ContextMenuStrip.Items.Add("ตรวจไฟล์เกมใหม่ (F5)", null, delegate { Check(); });
            ContextMenuStrip.Items.Add(auto);
            ContextMenuStrip.Items.Add("แจ้งปัญหา", null, delegate { Report.Show(this); });
            ContextMenuStrip.BackColor = Theme.Back;

            up.Status += s => Ui(delegate { status.Text = s; });
            // Scales done/total to the 0..1000 range before the cast: 300 of 1200 gives 250, a
            // quarter of the bar; Math.Min caps any overshoot at a full bar.
            up.Progress += (done, total) => Ui(delegate { bar.Value = (int)Math.Min(1000, done * 1000 / total); });
            // The first check waits for Shown so the window handle exists; before that, Ui drops
            // the updater's messages.
            Shown += delegate { Check(); };
            KeyDown += delegate(object o, KeyEventArgs e) { if (e.KeyCode == Keys.F5) Check(); };
        }

        void Ui(Action a)
        {
            try
            {
                // BeginInvoke queues the action on the UI thread without waiting, so a worker
                // never blocks on the window; calls made before the handle exists are dropped, and
                // exceptions are swallowed.
                if (IsHandleCreated)
                {
                    BeginInvoke(a);
                }
            }
            catch
            {
            }
        }

        // In this server's folder: check the files. Elsewhere: offer to install into it.
        void Check()
        {
            if (busy)
            {
                return;
            }
            if (Yaksa.IsYaksa(Program.Dir))
            {
                Work(up.Run);
                return;
            }
            try
            {
                string target = Yaksa.DefaultTarget(Program.Dir);
                if (K3Dialog.Ask(this, "โฟลเดอร์นี้ไม่ใช่โฟลเดอร์เกมของ " + Yaksa.NAME +
                        "\nติดตั้งตัวเปิดเกมไว้ที่\n  " + target + "\nแล้วเปิดจากที่นั่นเลยไหม?",
                        "ติดตั้งเกม", K3Icon.Question, new[] { "ติดตั้ง", "ยกเลิก" },
                        new[] { DialogResult.Yes, DialogResult.Cancel }, 0) != DialogResult.Yes)
                {
                    return;
                }
                // This runs on the UI thread, so Prepare's status callback can set the label
                // directly.
                Yaksa.Prepare(target, Application.ExecutablePath, s => status.Text = s);
                // Starts the launcher in the target folder, with that folder as its working
                // directory, then closes this window.
                Process.Start(new ProcessStartInfo(Path.Combine(target, "3K-Yaksa.exe"))
                {
                    WorkingDirectory = target,
                    UseShellExecute = false
                });
                Close();
            }
            catch (Exception e)
            {
                // On failure the error is logged under "install" and shown, and this window stays
                // open.
                Program.CrashLog("install", e);
                K3Dialog.Say(this, "ติดตั้งไม่สำเร็จ: " + e.Message, "ติดตั้งเกม", K3Icon.Error);
            }
        }

        void Work(Action job)
        {
            // Set before the thread starts, so a Check that arrives while the job is still
            // starting returns at once.
            busy = true;
            var t = new Thread(delegate()
            {
                // Exceptions are caught on the worker and handed to Done on the UI thread; an
                // exception left unhandled on a thread would end the process.
                Exception err = null;
                try
                {
                    job();
                }
                catch (Exception e)
                {
                    err = e;
                }
                Ui(delegate { Done(err); });
            });
            // A background thread does not keep the process alive after the window closes.
            t.IsBackground = true;
            t.Start();
        }

        void Done(Exception err)
        {
            // Cleared first, so every outcome below, including an error, allows a new check.
            busy = false;
            if (err != null)
            {
                Program.CrashLog("update", err);
                status.Text = err.Message;
                K3Dialog.Say(this, err.Message, "ตรวจไฟล์เกม", K3Icon.Error);
                return;
            }
            if (up.SelfUpdatePending)
            {
                Close();
                return;
            }
            // A null Pending means there is nothing to offer; the size is shown in MiB with one
            // decimal, so 5,242,880 bytes reads "5.0 MB", and the first button is the default.
            if (up.Pending != null && K3Dialog.Ask(this, "มีอัปเดตใหม่ " + up.Pending.Count + " ไฟล์ (" +
                    (up.PendingBytes / 1048576.0).ToString("0.0") + " MB)\nดาวน์โหลดตอนนี้เลยไหม?",
                    "อัปเดตเกม", K3Icon.Question, new[] { "ดาวน์โหลด", "ไว้ทีหลัง" },
                    new[] { DialogResult.Yes, DialogResult.No }, 0) == DialogResult.Yes)
            {
                // Chains the download as a new job, which sets busy again until its own Done runs.
                Work(up.DownloadPending);
            }
        }

        void Play()
        {
            string err;
            // Each start passes a fresh GUID written as 32 hex digits with no dashes; a null
            // result means the game did not start, and err holds the message to show.
            if (Yaksa.StartGame(Program.Dir, Path.Combine(Program.Dir, "3KGame.exe"), Guid.NewGuid().ToString("N"), out err) == null)
            {
                K3Dialog.Say(this, err, "เข้าเกม", K3Icon.Warn);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks only while a job runs and the updater reports a download; the second button,
            // "don't close", is the default, and any other answer than Yes cancels the close.
            if (busy && up.Downloading && K3Dialog.Ask(this, "กำลังดาวน์โหลดไฟล์เกมอยู่\nปิดตอนนี้ ครั้งหน้าจะโหลดต่อจากเดิม\nปิดตัวเปิดเกมเลยไหม?",
                    "ปิดตัวเปิดเกม", K3Icon.Warn, new[] { "ปิด", "ไม่ปิด" },
                    new[] { DialogResult.Yes, DialogResult.No }, 1) != DialogResult.Yes)
            {
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }
    }
}
