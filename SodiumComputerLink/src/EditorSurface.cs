/*
 * The editor page's area. Canvas fills it exactly and its handle becomes the plugin editor's
 * parent window; Loading is a marquee bar centred in Canvas while the editor opens.
 */
using System;
using System.Windows.Forms;

namespace SodiumComputerLink {
    internal sealed class EditorSurface : Panel {
        internal readonly Panel Canvas = new Panel { Dock = DockStyle.Fill, BackColor = Brand.Background };
        internal readonly ProgressBar Loading = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };

        internal EditorSurface() {
            BackColor = Brand.Background;
            Canvas.Controls.Add(Loading);
            Canvas.Resize += delegate { CenterLoading(); };
            Controls.Add(Canvas);
        }

        internal void ShowLoading(bool visible) { Loading.Visible = visible; CenterLoading(); }

        void CenterLoading() {
            int width = Math.Min(240, Canvas.ClientSize.Width), height = Math.Min(8, Canvas.ClientSize.Height);
            Loading.SetBounds((Canvas.ClientSize.Width - width) / 2, (Canvas.ClientSize.Height - height) / 2, width, height);
        }
    }
}
