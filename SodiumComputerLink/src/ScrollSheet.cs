/*
 * The scrolling holder of the settings, pairing, disconnect and track pages. Builders fill Page;
 * its width follows the sheet's width, less the scroll bar, whenever the sheet is sized, and
 * SetHeight sets the scroll range. ScrollPage moves one visible page for Page Down and Page Up.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SodiumComputerLink {
    internal sealed class ScrollSheet : Panel {
        internal readonly Panel Page = new Panel { BackColor = Brand.Background };

        internal ScrollSheet() {
            BackColor = Brand.Background;
            AutoScroll = true;
            Controls.Add(Page);
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            FitPage();
        }

        internal void SetHeight(int height) {
            Page.Height = height;
            FitPage();
        }

        /// <summary>
        /// A page taller than the sheet leaves room for the vertical scroll bar, so it never
        /// scrolls sideways. Mono's scroll bars lie over the client area rather than shrink it, so
        /// the width is taken from the sheet's own width on both.
        /// </summary>
        void FitPage() {
            Page.Width = Width - (Page.Height > Height ? SystemInformation.VerticalScrollBarWidth : 0);
        }

        internal void ScrollPage(bool down) {
            AutoScrollPosition = new Point(0, -AutoScrollPosition.Y + (down ? ClientSize.Height : -ClientSize.Height));
        }
    }
}
