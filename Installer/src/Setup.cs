/*
 * Setup.exe's start: a small window whose progress bar follows InstallCore.Install, run on a
 * worker, then InstallCore.Launch. The window closes on success; on a failure, which Install has
 * already undone, it shows the message and stays until closed.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class SetupProgram
{
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        var window = new Form
        {
            Text = "Sodium Computer Link Setup", ClientSize = new Size(440, 130), StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
        };
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Bounds = new Rectangle(20, 24, 400, 22) };
        var status = new Label { Text = "Installing Sodium Computer Link…", Bounds = new Rectangle(20, 58, 400, 60) };
        window.Controls.AddRange(new Control[] { progress, status });
        int exitCode = 0;
        window.Shown += delegate
        {
            Task.Run(() =>
            {
                InstallCore.Install(value => window.BeginInvoke((Action)(() => progress.Value = value)));
                InstallCore.Launch();
            }).ContinueWith(task => window.BeginInvoke((Action)(() =>
            {
                if (!task.IsFaulted) { window.Close(); return; }
                exitCode = 1;
                status.Text = task.Exception.GetBaseException().Message;
            })));
        };
        Application.Run(window);
        return exitCode;
    }
}
