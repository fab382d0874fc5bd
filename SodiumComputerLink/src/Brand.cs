/*
 * Holds the window's one dark palette and its fonts. Label builds the plain text labels of every
 * page; their callers set the bounds. No wordmark art ships, so Wordmark is null and the header
 * draws its text instead.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SodiumComputerLink {
    internal static class Brand {
        internal static readonly Color Background = Color.FromArgb(18, 16, 24);
        internal static readonly Color Text = Color.FromArgb(240, 238, 246);
        internal static readonly Color Muted = Color.FromArgb(158, 152, 176);
        internal static readonly Color Border = Color.FromArgb(56, 50, 72);
        internal static readonly Color Error = Color.FromArgb(255, 112, 112);
        internal static readonly Color Lilac = Color.FromArgb(190, 160, 255);
        internal static readonly Image Wordmark = null;

        internal static Font Font(float size, bool bold = false) {
            return new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
        }

        internal static Label Label(string text, float size, bool bold = false) {
            return new BrandLabel { Text = text, Font = Font(size, bold), ForeColor = Text, BackColor = Background, AutoSize = false, UseMnemonic = false };
        }

        /// <summary>
        /// Draws its own text, so a line taller than the label is clipped rather than left out, as
        /// Mono's Label does with the large titles.
        /// </summary>
        sealed class BrandLabel : Label {
            protected override void OnPaint(PaintEventArgs e) {
                int align = (int)TextAlign;
                using (var brush = new SolidBrush(ForeColor))
                using (var format = new StringFormat {
                    Alignment = (align & 0x444) != 0 ? StringAlignment.Far : (align & 0x222) != 0 ? StringAlignment.Center : StringAlignment.Near,
                    LineAlignment = align >= 0x100 ? StringAlignment.Far : align >= 0x10 ? StringAlignment.Center : StringAlignment.Near
                }) e.Graphics.DrawString(Text, Font, brush, ClientRectangle, format);
            }
        }
    }
}
