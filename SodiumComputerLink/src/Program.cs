/*
 * Starts ComputerLink.exe. With no argument or --reconnect (the sodium-native: link), a running
 * instance is brought forward through the controller and this one exits; --background (the login
 * Run value) starts hidden in the tray without connecting; --preview and --self-check draw sample
 * states without a controller. A named Mutex is not shared between processes under Mono, so a
 * running instance is found by its process name, or under Mono by its command line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SodiumComputerLink {
    internal static class Program {
        [STAThread]
        static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string mode = args.Length > 0 ? args[0] : "";
            if (mode == "--preview") {
                using (var window = new LinkWindow(true)) window.Preview(args[1], args[2], int.Parse(args[3]), int.Parse(args[4]));
                return 0;
            }
            if (mode == "--self-check") {
                try { using (var window = new LinkWindow(true)) window.VerifyStates(); return 0; }
                catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
            }
            bool background = mode == "--background";
            if (AnotherRunning()) {
                if (!background) Protocol.ShowExisting(command => Protocol.Request("/local", Protocol.ReadKey(), command));
                return 0;
            }
            var link = new LinkWindow(false, !background);
            Application.ThreadException += (sender, e) => link.ReportError(e.Exception);
            if (background) link.Shown += delegate { link.Hide(); };
            Application.Run(link);
            return 0;
        }

        /// <summary>
        /// Under Mono another process takes the runtime's name ("mono-sgen"), so a runtime process
        /// counts when its command line on Linux starts ComputerLink.exe. A process that has exited
        /// by the time it is read, or whose command line can't be read, is skipped.
        /// </summary>
        static bool AnotherRunning() {
            int self = Process.GetCurrentProcess().Id;
            foreach (var process in Process.GetProcesses())
                using (process) {
                    if (process.Id == self) continue;
                    string commandLine = "/proc/" + process.Id + "/cmdline";
                    try {
                        if (process.ProcessName == "ComputerLink") return true;
                        if (process.ProcessName.StartsWith("mono") && File.Exists(commandLine)
                            && File.ReadAllText(commandLine).Split('\0').Any(argument => Path.GetFileName(argument) == "ComputerLink.exe")) return true;
                    } catch (Exception gone) when (gone is IOException || gone is InvalidOperationException) { }
                }
            return false;
        }
    }
}
