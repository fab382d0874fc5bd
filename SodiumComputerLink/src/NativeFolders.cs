/*
 * The "Add folders" picker, owned by the window whose handle it gets. It returns the chosen
 * folders, or an empty list when the picker is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SodiumComputerLink {
    internal static class NativeFolders {
        internal static List<string> Choose(IntPtr owner) {
            using (var dialog = new FolderBrowserDialog { Description = "Choose a plugin folder", ShowNewFolderButton = false }) {
                var chosen = new List<string>();
                if (dialog.ShowDialog(Control.FromHandle(owner)) == DialogResult.OK) chosen.Add(dialog.SelectedPath);
                return chosen;
            }
        }
    }
}
