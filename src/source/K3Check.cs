/*
 * Check box with cream text on the theme background, the 9-point Tahoma font and auto size, with
 * mnemonics off so an ampersand in its text shows as typed.
 */
using System.Windows.Forms;

namespace PelraLio {
    // Themed check box.
    public class K3Check : CheckBox {
        public K3Check(string text, bool value) {
            Text = text;
            Checked = value;
            AutoSize = true;
            UseMnemonic = false;
            ForeColor = Theme.Cream;
            BackColor = Theme.Back;
            Font = Program.F(9);
        }
    }
}
