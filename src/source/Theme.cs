using System;
using System.Drawing;

namespace PelraLio {
    // The launcher's colours: dark red-brown back, cream text, gold lines.
    internal static class Theme {
        public static readonly Color Back = Color.FromArgb(36, 16, 12);
        public static readonly Color Cream = Color.FromArgb(242, 230, 204);
        public static readonly Color Gold = Color.FromArgb(214, 168, 80);
        public static readonly Color GoldHi = Color.FromArgb(255, 214, 120);
        public static readonly Color TitleA = Color.FromArgb(120, 24, 14);
        public static readonly Color TitleB = Color.FromArgb(60, 12, 8);

        // A paint error is logged; it never takes the window down.
        public static void Guard(string where, Action paint) {
            try { paint(); } catch (Exception ex) { Program.CrashLog("paint " + where, ex); }
        }
    }
}
