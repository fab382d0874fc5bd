/*
 * Uninstall.exe's start, the UninstallString that Register writes: asks to confirm, runs
 * InstallCore.Remove, and shows that it is done or why it failed.
 */
using System;
using System.Windows.Forms;

internal static class UninstallProgram
{
    private const string Title = "Uninstall Sodium Computer Link";

    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        if (MessageBox.Show("Remove Sodium Computer Link from this computer?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return 1;
        try { InstallCore.Remove(); }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        MessageBox.Show("Sodium Computer Link was removed.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }
}
