/*
 * Flat, bold, hand-cursor button whose colours come from the primary flag and the Danger setting;
 * setting Danger recolours it at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelraLio {
    // Themed button; Primary and Danger set its colours.
    public class K3Button : Button {
        readonly bool primary;
        bool danger;

        public K3Button(string text, DialogResult result, bool primary) {
            this.primary = primary;
            Text = text;
            DialogResult = result;
            UseMnemonic = false;
            FlatStyle = FlatStyle.Flat;
            Font = Program.F(9.5f, FontStyle.Bold);
            Cursor = Cursors.Hand;
            // The width is the measured text plus 28 px, but at least 88: text 40 px wide gives
            // 88, and 100 px gives 128.
            Size = new Size(Math.Max(88, TextRenderer.MeasureText(text, Font).Width + 28), 30);
            Recolor();
        }

        public bool Primary { get { return primary; } }
        public bool Danger { get { return danger; } set { danger = value; Recolor(); } }

        void Recolor() {
            // Danger wins over primary for both the fill and the border.
            BackColor = danger ? Color.FromArgb(150, 30, 20) : primary ? Color.FromArgb(140, 92, 28) : Color.FromArgb(64, 26, 18);
            ForeColor = primary || danger ? Theme.GoldHi : Theme.Cream;
            FlatAppearance.BorderColor = danger ? Color.FromArgb(230, 70, 50) : Theme.Gold;
        }
    }
}
