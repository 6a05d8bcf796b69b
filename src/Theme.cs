/*
 * Holds the application's shared dark palette and fonts as static fields, and builds buttons and
 * labels that are already styled with them. Callers use MakeButton and MakeLabel instead of
 * setting colors by hand, so editing a value here changes every control these methods create.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace TellaRex
{
    // =====================================================================
    //  Design system — dark, with a gold accent, in WinForms.
    // =====================================================================
    public static class Theme
    {
        /// <summary>
        /// Inside this class, Button and Text used in expressions mean these color fields, while
        /// new Button and the declared return types still mean the WinForms control type.
        /// </summary>
        public static readonly Color Bg      = Color.FromArgb(11, 17, 26);
        public static readonly Color Panel   = Color.FromArgb(18, 27, 39);
        public static readonly Color Line    = Color.FromArgb(41, 60, 82);
        public static readonly Color Text    = Color.FromArgb(230, 236, 243);
        public static readonly Color Muted   = Color.FromArgb(147, 163, 182);
        public static readonly Color Gold    = Color.FromArgb(255, 215, 106);
        public static readonly Color GoldBg  = Color.FromArgb(44, 36, 21);
        public static readonly Color GoldLine= Color.FromArgb(115, 91, 45);
        public static readonly Color Button  = Color.FromArgb(23, 35, 52);
        public static readonly Color Green   = Color.FromArgb(90, 208, 138);
        public static readonly Color Amber   = Color.FromArgb(240, 181, 74);
        public static readonly Color Red     = Color.FromArgb(255, 122, 107);
        public static readonly Color Field   = Color.FromArgb(8, 14, 22);
        public static readonly Color Ivory   = Color.FromArgb(243, 234, 210);

        /// <summary>
        /// Each font is a single shared instance, reused by every control that is given it.
        /// </summary>
        public static readonly Font Body  = new Font("Segoe UI", 9.75f);
        public static readonly Font Small = new Font("Segoe UI", 8.5f);
        public static readonly Font Bold  = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        public static readonly Font Title = new Font("Georgia", 17f, FontStyle.Bold);
        public static readonly Font Mono  = new Font("Consolas", 9f);

        /// <summary>
        /// The gold flag switches the background, text, border and hover colors to the accent
        /// palette. Each hover color is a fixed literal a little lighter than its background.
        /// UseVisualStyleBackColor is turned off so the flat colors actually show, and the right
        /// margin spaces out buttons placed side by side.
        /// </summary>
        public static Button MakeButton(string text, EventHandler click, bool gold = false)
        {
            var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = Bold, Cursor = Cursors.Hand };
            b.BackColor = gold ? GoldBg : Button;
            b.ForeColor = gold ? Gold : Text;
            b.Padding = new Padding(8, 3, 8, 3);
            b.Margin = new Padding(0, 0, 8, 0);
            b.UseVisualStyleBackColor = false;
            b.FlatAppearance.BorderColor = gold ? GoldLine : Line;
            b.FlatAppearance.MouseOverBackColor = gold ? Color.FromArgb(58, 47, 25) : Color.FromArgb(31, 48, 71);
            b.Click += click;
            return b;
        }

        /// <summary>
        /// A null font or color falls back to Body and Text, and the transparent background lets
        /// the parent's color show through.
        /// </summary>
        public static Label MakeLabel(string text, Font font = null, Color? color = null)
        {
            return new Label { Text = text, AutoSize = true, Font = font ?? Body, ForeColor = color ?? Text, BackColor = Color.Transparent };
        }
    }
}
