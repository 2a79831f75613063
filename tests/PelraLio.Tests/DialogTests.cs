/*
 * Checks K3Dialog's button layout and Escape handling by capturing the dialog instead of showing
 * it, and checks that a paint failure in ThemedTip is written to launcher.log rather than thrown.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PelraLio.Tests
{
    public class DialogTests
    {
        [Fact]
        public void AskLaysOutButtonsWithDefaultDangerAndEsc()
        {
            // With PreviewCapture set, Ask returns Cancel and keeps the dialog in
            // K3Dialog.Captured; the finally block clears the flag so later dialogs are shown
            // normally.
            K3Dialog.PreviewCapture = true;
            try
            {
                Assert.Equal(DialogResult.Cancel, K3Dialog.Ask(null, "ปิดเลยไหม?", "ปิด", K3Icon.Warn,
                    new[] { "ปิด", "ไม่ปิด" }, new[] { DialogResult.Yes, DialogResult.No }, 1));
            }
            finally
            {
                K3Dialog.PreviewCapture = false;
            }
            K3Dialog d = K3Dialog.Captured;
            K3Button[] b = d.Controls.OfType<K3Button>().ToArray();
            Assert.Equal(new[] { "ปิด", "ไม่ปิด" }, b.Select(x => x.Text));
            Assert.True(b[0].Danger);
            Assert.False(b[1].Primary || b[1].Danger);
            // Default index 1 makes the second button the AcceptButton.
            Assert.Same(b[1], d.AcceptButton);
            // OnKeyDown is protected, so reflection raises Escape directly; the dialog then takes
            // No, the result paired with the second button.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(d, new object[] { new KeyEventArgs(Keys.Escape) });
            Assert.Equal(DialogResult.No, d.DialogResult);
        }

        [Fact]
        public void PaintErrorIsLoggedNotThrown()
        {
            string dir = Site.NewDir();
            Program.Dir = dir;
            // A null first argument makes the paint fail, and the log must still get the paint tip
            // line.
            ThemedTip.Paint(null, new System.Drawing.Rectangle(0, 0, 10, 10), "tip", null);
            Assert.Contains("paint tip: System.", File.ReadAllText(Path.Combine(dir, "launcher.log")));
        }
    }
}
