/*
 * Builds themed Windows Forms pieces: a borderless modal dialog, a right-click menu renderer and
 * an owner-drawn tooltip. The dialog is used in a fixed order: construct it, queue body controls
 * and buttons with the Add methods, then call Build. Build lays out and attaches the controls and
 * picks the accept button, and it runs from both ShowFor and OnLoad. The static Ask and Say
 * methods wrap this sequence, and if anything throws they log it and fall back to a standard
 * MessageBox, mapping its answer back onto the caller's results. Every painting routine runs its
 * drawing inside Theme.Guard under a short name tag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;

namespace PelraLio {
    // Themed modal dialog.
    public class K3Dialog : Form {
        /// <summary>
        /// Height of the title band in pixels; it bounds the drag area and the painted header and
        /// is added to the client height in Build.
        /// </summary>
        const int TITLE = 34;
        const int PAD = 18;
        readonly string title;
        readonly K3Icon icon;
        /// <summary>
        /// Body controls are stacked top to bottom by Build in the order they were added.
        /// </summary>
        readonly List<Control> body = new List<Control>();
        readonly List<K3Button> buttons = new List<K3Button>();
        /// <summary>
        /// Width that labels are word-wrapped to; it only takes effect if set before Build runs.
        /// </summary>
        public int BodyWidth = 430;
        /// <summary>
        /// A value of -1 or any out-of-range index means Build chooses the accept button from the
        /// Primary flags instead.
        /// </summary>
        public int DefaultIndex = -1;
        bool closeHot;
        /// <summary>
        /// When set, overrides the result returned by the Escape key and the close button.
        /// </summary>
        public DialogResult? EscResult;
        /// <summary>
        /// When true, ShowFor stores the dialog in Captured and returns Cancel without ever
        /// displaying it.
        /// </summary>
        public static bool PreviewCapture;
        public static K3Dialog Captured;

        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);

        /// <summary>
        /// A 20x20 close button placed 30 px in from the right edge, computed from the current
        /// Width so it follows resizing.
        /// </summary>
        Rectangle CloseRect { get { return new Rectangle(Width - 30, 7, 20, 20); } }

        public K3Dialog(string title, K3Icon icon) {
            this.title = title;
            this.icon = icon;
            Text = title;
            FormBorderStyle = FormBorderStyle.None;
            // Scaling is off because Build places everything in fixed pixel coordinates.
            AutoScaleMode = AutoScaleMode.None;
            // KeyPreview lets the form see Escape even while a child control has focus.
            KeyPreview = true;
            BackColor = Theme.Back;
            ForeColor = Theme.Cream;
            Font = Program.F(9);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Failing to extract the icon is ignored; the dialog simply has no icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

            MouseDown += delegate(object o, MouseEventArgs e) {
                if (e.Button != MouseButtons.Left) return;
                // Setting DialogResult on a modal form closes it with that value.
                if (CloseRect.Contains(e.Location)) { DialogResult = CancelResult(); return; }
                // Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows move
                // the borderless form as if its caption bar were dragged.
                if (e.Y < TITLE) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); }
            };
            MouseMove += delegate(object o, MouseEventArgs e) {
                bool h = CloseRect.Contains(e.Location);
                // Only the close button area is repainted, and only when the hover state actually
                // changes.
                if (h != closeHot) { closeHot = h; Invalidate(CloseRect); }
                Cursor = h ? Cursors.Hand : Cursors.Default;
            };
            KeyDown += delegate(object o, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape) DialogResult = CancelResult();
            };
        }

        /// <summary>
        /// Priority is EscResult, then any Cancel button, then any No button, then the sole
        /// button's result; for example a Yes/No dialog yields No and a single OK dialog yields OK.
        /// </summary>
        DialogResult CancelResult() {
            if (EscResult.HasValue) return EscResult.Value;
            foreach (K3Button b in buttons) if (b.DialogResult == DialogResult.Cancel) return DialogResult.Cancel;
            foreach (K3Button b in buttons) if (b.DialogResult == DialogResult.No) return DialogResult.No;
            return buttons.Count == 1 ? buttons[0].DialogResult : DialogResult.Cancel;
        }

        /// <summary>
        /// AutoSize is off because Build measures the wrapped height itself; UseMnemonic off shows
        /// "&amp;" literally, and a null font falls back to the 9-point default.
        /// </summary>
        public Label AddText(string text, Font font, Color color) {
            Label l = new Label { Text = text, AutoSize = false, ForeColor = color,
                BackColor = Theme.Back, UseMnemonic = false, Font = font ?? Program.F(9) };
            body.Add(l);
            return l;
        }
        public K3Check AddCheck(string text, bool value) { K3Check c = new K3Check(text, value); body.Add(c); return c; }
        public T AddControl<T>(T c) where T : Control { body.Add(c); return c; }
        public K3Button AddButton(string text, DialogResult r, bool primary) {
            K3Button b = new K3Button(text, r, primary); buttons.Add(b); return b;
        }

        public void Build() {
            // Returns early once any control is attached, so the second call from OnLoad after
            // ShowFor does not lay everything out twice.
            if (Controls.Count > 0) return;
            // With an icon the body shifts right by 46 px, so the left edge is 18 + 46 = 64.
            int left = PAD + (icon == K3Icon.None ? 0 : 46);
            int y = 50, w = BodyWidth;
            foreach (Control c in body) {
                c.Location = new Point(left, y);
                Label l = c as Label;
                // Each label gets the measured word-wrapped height at width w plus 2 px; other
                // controls keep their own size.
                if (l != null) l.Size = new Size(w, TextRenderer.MeasureText(l.Text, l.Font, new Size(w, 0),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 2);
                Controls.Add(c);
                y = c.Bottom + 9;
            }
            // The button row is at least y = 98, so a short body still clears the 32 px icon drawn
            // from y = 50.
            y = Math.Max(y + 6, 98);
            int bw = 0; foreach (K3Button b in buttons) bw += b.Width + 10;
            // Buttons are right-aligned. For example, with two 80 px buttons bw = 180 and formW =
            // max(64 + 430 + 18, 216) = 512, so bx = 324 and the last button ends at 494, exactly
            // PAD from the right edge.
            int formW = Math.Max(left + w + PAD, bw + PAD * 2);
            int bx = formW - PAD - bw + 10;
            foreach (K3Button b in buttons) {
                b.Location = new Point(bx, y);
                bx += b.Width + 10;
                Controls.Add(b);
            }
            ClientSize = new Size(formW, y + TITLE + PAD);
            // The accept button is chosen as DefaultIndex if valid, otherwise the first Primary
            // button, otherwise the first button.
            if (DefaultIndex >= 0 && DefaultIndex < buttons.Count) AcceptButton = buttons[DefaultIndex];
            else foreach (K3Button b in buttons) if (b.Primary) { AcceptButton = b; break; }
            if (AcceptButton == null && buttons.Count > 0) AcceptButton = buttons[0];
        }

        protected override void OnLoad(EventArgs e) {
            Build();
            base.OnLoad(e);
            // Focus moves to the accept button so that Enter triggers it.
            if (AcceptButton is Control) ActiveControl = (Control)AcceptButton;
        }

        public DialogResult ShowFor(IWin32Window owner) {
            Build();
            // Used only to render previews — never block on a window nobody sees.
            if (PreviewCapture) { Captured = this; return DialogResult.Cancel; }
            // Without an owner the dialog centers on screen and appears in the taskbar so the user
            // can find it.
            if (owner == null) { StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true; }
            // Returns the result set by a button, Escape or the close button.
            return owner != null ? ShowDialog(owner) : ShowDialog();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Theme.Guard("dialog", delegate() {
                Graphics g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                Rectangle tr = new Rectangle(0, 0, Width, TITLE);
                using (LinearGradientBrush b = new LinearGradientBrush(tr, Theme.TitleA, Theme.TitleB, LinearGradientMode.Vertical))
                    g.FillRectangle(b, tr);
                using (Pen p = new Pen(Theme.Gold)) g.DrawLine(p, 0, TITLE, Width, TITLE);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(12, 10, 12, 14),
                    Color.FromArgb(255, 226, 140), Color.FromArgb(200, 110, 20), LinearGradientMode.Vertical)) {
                    g.FillPolygon(b, new Point[] { new Point(PAD, 10), new Point(24, 17), new Point(PAD, 24), new Point(12, 17) });
                }
                // The title starts after the diamond at x = 32 and stops 70 px short of the right
                // edge to leave room for the close button, truncating with an ellipsis.
                using (Font f = Program.F(10, FontStyle.Bold))
                    TextRenderer.DrawText(g, title, f,
                        new Rectangle(32, 0, Width - 70, TITLE), Color.FromArgb(255, 214, 120),
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding |
                        TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                Rectangle cr = CloseRect;
                using (SolidBrush b = new SolidBrush(closeHot ? Color.FromArgb(200, 60, 40) : Color.FromArgb(90, 14, 8))) g.FillEllipse(b, cr);
                using (Pen p = new Pen(closeHot ? Theme.GoldHi : Theme.Gold, 1.2f)) g.DrawEllipse(p, cr);
                using (Pen p = new Pen(Theme.Cream, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                    g.DrawLine(p, cr.X + 6, cr.Y + 6, cr.Right - 6, cr.Bottom - 6);
                    g.DrawLine(p, cr.Right - 6, cr.Y + 6, cr.X + 6, cr.Bottom - 6);
                }
                // A 2 px gold outer frame with a thin dark inner frame; together they replace the
                // removed system border.
                using (Pen p = new Pen(Theme.Gold, 2)) g.DrawRectangle(p, 1, 1, Width - 2, Height - 2);
                using (Pen p = new Pen(Color.FromArgb(120, 24, 14))) g.DrawRectangle(p, 3, 3, Width - 7, Height - 7);
                if (icon != K3Icon.None) DrawIcon(g, new Rectangle(PAD, 50, 32, 32));
                g.SmoothingMode = SmoothingMode.Default;
            });
        }

        void DrawIcon(Graphics g, Rectangle r) {
            // Error and Warn get their own red and amber gradients, and every other icon kind gets
            // gold.
            Color a = icon == K3Icon.Error ? Color.FromArgb(230, 70, 50)
                   : icon == K3Icon.Warn  ? Color.FromArgb(240, 170, 40)
                                          : Color.FromArgb(214, 168, 80);
            Color b = icon == K3Icon.Error ? Color.FromArgb(120, 12, 8)
                   : icon == K3Icon.Warn  ? Color.FromArgb(150, 80, 10)
                                          : Color.FromArgb(120, 76, 20);
            using (LinearGradientBrush br = new LinearGradientBrush(r, a, b, LinearGradientMode.Vertical))
                g.FillEllipse(br, r);
            using (Pen p = new Pen(Theme.GoldHi, 1.5f)) g.DrawEllipse(p, r);
            // Question shows "?", Info shows "i", and any other icon shows "!".
            string glyph = icon == K3Icon.Question ? "?" : icon == K3Icon.Info ? "i" : "!";
            using (Font f = Program.F(15, FontStyle.Bold))
                TextRenderer.DrawText(g, glyph, f, r, Color.FromArgb(255, 248, 230),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding |
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }

        // ---- static API ----

        public static DialogResult Say(IWin32Window owner, string text, string title, K3Icon icon) {
            // A one-button dialog whose only button returns OK and is the default.
            return Ask(owner, text, title, icon, new[] { "ตกลง" }, new[] { DialogResult.OK }, 0);
        }

        public static DialogResult Ask(IWin32Window owner, string text, string title, K3Icon icon,
                string[] labels, DialogResult[] results, int primary) {
            try {
                K3Dialog d = new K3Dialog(title, icon);
                d.AddText(text, null, Theme.Cream);
                for (int i = 0; i < labels.Length; i++) {
                    // labels and results are parallel arrays. The button at primary is styled
                    // primary only when its result is not No or Cancel, although it still becomes
                    // the default.
                    K3Button b = d.AddButton(labels[i], results[i],
                        i == primary && results[i] != DialogResult.No && results[i] != DialogResult.Cancel);
                    if (i == primary) d.DefaultIndex = i;
                    // In a dialog with several buttons, a Yes button that is not the default is
                    // marked Danger.
                    if (results[i] == DialogResult.Yes && labels.Length > 1 && i != primary) b.Danger = true;
                }
                // In preview mode the dialog is left undisposed because Captured still refers to
                // it.
                if (PreviewCapture) return d.ShowFor(owner); // Captured; Build() has laid out the tree
                using (d) return d.ShowFor(owner);
            } catch (Exception ex) {
                Program.CrashLog("dialog", ex);
                // The fallback uses OK for one label, YesNo for two and YesNoCancel for more.
                MessageBoxButtons fb = labels.Length == 1 ? MessageBoxButtons.OK
                    : labels.Length == 2 ? MessageBoxButtons.YesNo : MessageBoxButtons.YesNoCancel;
                DialogResult r = owner == null ? MessageBox.Show(text, title, fb) : MessageBox.Show(owner, text, title, fb);
                if (labels.Length == 1) return results[0];
                // Yes maps to results[0], No to results[1] and anything else to results[2]; for
                // example, Cancel in a three-label call returns results[2], and an index past the
                // array yields Cancel.
                int idx = r == DialogResult.Yes ? 0 : r == DialogResult.No ? 1 : 2;
                return idx < results.Length ? results[idx] : DialogResult.Cancel;
            }
        }
    }

    // Themed right-click menu.
    public class K3MenuRenderer : ToolStripProfessionalRenderer {
        /// <summary>
        /// Square corners match the rectangular border drawn below.
        /// </summary>
        public K3MenuRenderer(ProfessionalColorTable t) : base(t) { RoundedEdges = false; }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
            Theme.Guard("menu", delegate() {
                // Width and height are reduced by 1 so the right and bottom edges of the frame
                // fall inside the strip.
                Rectangle r = new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
                using (Pen p = new Pen(Theme.Gold, 1)) e.Graphics.DrawRectangle(p, r);
                using (Pen p = new Pen(Color.FromArgb(120, 24, 14), 1)) e.Graphics.DrawRectangle(p, Rectangle.Inflate(r, -1, -1));
            });
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            // Disabled items are grey, the hovered item is bright gold, and all others are cream.
            e.TextColor = !e.Item.Enabled ? Color.FromArgb(120, 112, 104)
                        : e.Item.Selected ? Theme.GoldHi : Theme.Cream;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
            Theme.Guard("menu-check", delegate() {
                Rectangle r = e.ImageRectangle;
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The check mark sits in a 13x13 box centered in the item's image rectangle.
                Rectangle box = new Rectangle(r.X + (r.Width - 13) / 2, r.Y + (r.Height - 13) / 2, 13, 13);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(30, 22, 18))) g.FillRectangle(b, box);
                using (Pen p = new Pen(Theme.Gold)) g.DrawRectangle(p, box);
                using (Pen p = new Pen(Color.FromArgb(255, 210, 90), 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(p, new[] {
                        new Point(box.X + 3, box.Y + 6), new Point(box.X + 6, box.Y + 9), new Point(box.X + 11, box.Y + 2)});
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
            });
        }
    }

    // Owner-drawn tooltip.
    internal static class ThemedTip {
        public static ToolTip Make() {
            ToolTip tip = new ToolTip { OwnerDraw = true, UseAnimation = false, UseFading = false };
            Font font = Program.F(9, FontStyle.Bold);
            tip.Popup += delegate(object o, PopupEventArgs e) {
                // The tooltip is sized to the bold text plus 18 px horizontally and 10 px
                // vertically; null text is measured as empty.
                Size s = TextRenderer.MeasureText(((ToolTip)o).GetToolTip(e.AssociatedControl) ?? "", font);
                e.ToolTipSize = new Size(s.Width + 18, s.Height + 10);
            };
            // Draw uses the same font as Popup so the measured size matches the painted text.
            tip.Draw += delegate(object o, DrawToolTipEventArgs e) { Paint(e.Graphics, e.Bounds, e.ToolTipText, font); };
            return tip;
        }
        public static void Paint(Graphics g, Rectangle b, string text, Font f) {
            Theme.Guard("tip", delegate() {
                using (LinearGradientBrush br = new LinearGradientBrush(b,
                    Color.FromArgb(70, 14, 8), Color.FromArgb(30, 8, 6), LinearGradientMode.Vertical))
                    g.FillRectangle(br, b);
                // The outline is inset by 1 px so its right and bottom edges stay within the
                // bounds.
                using (Pen p = new Pen(Theme.Gold)) g.DrawRectangle(p, b.X, b.Y, b.Width - 1, b.Height - 1);
                TextRenderer.DrawText(g, text, f, b, Theme.Cream,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding |
                    TextFormatFlags.NoPrefix);
            });
        }
    }
}
