/*
 * Installs, updates and removes the app using per-user folders and HKCU registry keys. Install
 * first builds a random stage folder under Root: it checks the embedded zip's hash, extracts it
 * with path and size limits, matches every file against payload.sha256, and runs the bundled
 * Python once. Only after that does it stop running parts, copy saved sounds into Data, and swap
 * the stage into "current". Registration runs inside that swap, so a failure puts back both the
 * folders and the registry. Remove runs the same stop sequence, parks "current", unregisters and
 * then deletes the parked folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Management;
using System.Text;
using Microsoft.Win32;

internal static class InstallCore
{
    /// <summary>
    /// Install folder: "current" holds the live version, and sibling .stage-, .previous- and
    /// .removed- folders exist only while a change runs.
    /// </summary>
    internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sodium Computer Link");
    /// <summary>
    /// Kept apart from Root, so swapping or deleting install folders never touches pairing.dpapi or
    /// the .sessions folder used here.
    /// </summary>
    internal static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sodium Native Generators");
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SodiumComputerLink";
    internal const string ProtocolKey = @"Software\Classes\sodium-native";
    internal const string StartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// CommandLineToArgvW returns one buffer that must be freed with LocalFree; OpenProcess handles
    /// must be closed with CloseHandle, as FinishExitingRuntime does in its finally block.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(string command, out int count);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr process, uint milliseconds);
    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags,
        StringBuilder path, ref int length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr process, uint code);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr process);

    internal static string Current { get { return Path.Combine(Root, "current"); } }

    internal static string Hash(Stream stream)
    {
        using (var algorithm = SHA256.Create())
        {
            // Gives SHA-256 as 64 lower-case hex digits with no dashes; for example bytes AB 01
            // become "AB-01" and then "ab01". Callers compare with exact equality, so stored
            // digests must also be lower-case.
            return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    internal static string Child(string root, string relative)
    {
        // Rejects names that could be rooted or ambiguous on Windows: empty names, any colon
        // (drive letter or stream), any backslash, and a leading slash. Zip names must therefore
        // use forward slashes only.
        if (string.IsNullOrEmpty(relative) || relative.IndexOf(':') >= 0 || relative.IndexOf('\\') >= 0 ||
            relative.StartsWith("/"))
        {
            throw new InvalidDataException("Invalid package path.");
        }
        // Resolving ".." first lets the prefix test catch "app/../../x", which lands above root.
        // The trailing separator stops a sibling such as "rootX" from passing as "root".
        var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package path leaves the install folder.");
        return path;
    }

    internal static void Extract(Stream input, string root, Action<int> progress)
    {
        // Destinations are compared case-insensitively like Windows paths, so "A.txt" and "a.txt"
        // in one zip count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        // leaveOpen is true, so the caller's payload stream outlives the archive.
        using (var archive = new ZipArchive(input, ZipArchiveMode.Read, true))
        {
            // Both the entry count and the summed declared sizes are capped, so a package can't
            // make the installer write without bound.
            if (archive.Entries.Count > 12000) throw new InvalidDataException("Package contains too many files.");
            for (int i = 0; i < archive.Entries.Count; i++)
            {
                var entry = archive.Entries[i];
                var destination = Child(root, entry.FullName);
                if (!seen.Add(destination)) throw new InvalidDataException("Package contains duplicate paths.");
                totalBytes += entry.Length;
                // The 512 MiB limit applies to the running total of declared lengths and is
                // checked before each entry is written; a negative length is also refused.
                if (totalBytes > 512L * 1024 * 1024 || entry.Length < 0) throw new InvalidDataException("Package exceeds its size limit.");
                // A name ending in "/" is a folder entry; a file entry gets its parent folders
                // created first.
                if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(destination);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // CreateNew fails if the file already exists, so nothing is written twice into
                    // the fresh stage folder.
                    using (var source = entry.Open())
                    using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                        source.CopyTo(output);
                    // Comparing the bytes on disk with the declared length stops a short copy from
                    // passing.
                    if (new FileInfo(destination).Length != entry.Length)
                        throw new InvalidDataException("Package file is incomplete.");
                    // Extraction fills 0 to 70 of the progress range. With 350 entries, finishing
                    // entry 175 reports 175*70/350 = 35. Folder entries report nothing.
                    progress((i + 1) * 70 / Math.Max(1, archive.Entries.Count));
                }
            }
        }
    }

    internal static void Verify(string root)
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(Path.Combine(root, "payload.sha256")))
        {
            // Each line must be 64 hex digits, one space, and then a relative path. A shorter line
            // or a missing space fails the whole package.
            if (line.Length < 66 || line[64] != ' ') throw new InvalidDataException("Invalid file manifest.");
            var name = line.Substring(65);
            var path = Child(root, name);
            // A path listed twice, or the manifest listing itself, is rejected. Every listed file
            // must exist and hash to its digits.
            if (!allowed.Add(path) || name == "payload.sha256") throw new InvalidDataException("Invalid file manifest path.");
            using (var file = File.OpenRead(path))
                if (Hash(file) != line.Substring(0, 64)) throw new InvalidDataException("Package verification failed.");
        }
        // Checks the other direction too: a file on disk that the manifest doesn't name fails, so
        // the stage holds exactly the listed files.
        foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            if (!string.Equals(file, Path.Combine(root, "payload.sha256"), StringComparison.OrdinalIgnoreCase) &&
                !allowed.Contains(file)) throw new InvalidDataException("Package contains an unlisted file.");
        // The files that the shell, the uninstall entry and the runtime test depend on must all be
        // among the verified ones.
        foreach (var required in new[] { "ComputerLink.exe", "Uninstall.exe", "runtime/pythonw.exe",
            "runtime/python.exe", "app/sodium-computer-link.py", "app/sodium-discovery.py", "app/sodium-editor.py", "app/sodium-generator.py",
            "app/sodium-launcher.py", "app/sodium-live.py", "app/sodium-transport.py", "app/sodium-pairing.py" })
            if (!allowed.Contains(Child(root, required))) throw new InvalidDataException("Package is missing a required file.");
    }

    internal static void Smoke(string root)
    {
        // -I isolates Python from the user's environment variables and site folders, and -B stops
        // it writing bytecode into the verified tree.
        var start = new ProcessStartInfo(Path.Combine(root, "runtime", "python.exe"),
            "-I -B -c \"import numpy,pedalboard,sounddevice,cffi\"")
        {
            WorkingDirectory = Path.Combine(root, "runtime"),
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (var process = Process.Start(start))
        {
            // Both pipes are read asynchronously so the child can't stall on a full pipe; the text
            // itself is never used.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // Waits at most 30 s and kills the process on timeout. A nonzero exit code also
            // aborts; since only the stage folder is in use, the live install is untouched.
            if (!process.WaitForExit(30000))
            {
                process.Kill();
                throw new InvalidOperationException("The bundled runtime check timed out. Your current install is unchanged.");
            }
            if (process.ExitCode != 0) throw new InvalidOperationException("The bundled audio runtime could not start. Your current install is unchanged.");
            GC.KeepAlive(stdout);
            GC.KeepAlive(stderr);
        }
    }

    internal static bool Listening(int port = 19173)
    {
        using (var client = new TcpClient())
        {
            // A refused connection makes Wait throw, and the catch turns that into false. A
            // connect still pending after 400 ms also counts as not listening.
            try { var pending = client.ConnectAsync("127.0.0.1", port); return pending.Wait(400) && client.Connected; }
            catch { return false; }
        }
    }

    internal static HttpWebRequest QuitRequest(string endpoint, string key)
    {
        var request = (HttpWebRequest)WebRequest.Create(endpoint);
        // No proxy, so the loopback call goes straight to the local service. No redirects, so the
        // key header reaches only this endpoint. 12 s bounds both connecting and reading.
        request.Proxy = null; request.AllowAutoRedirect = false; request.Method = "POST";
        request.Timeout = 12000; request.ReadWriteTimeout = 12000;
        request.ContentType = "application/json"; request.Headers["X-Sodium-Key"] = key;
        return request;
    }

    internal static void EnsureGeneratorStopped(int port)
    {
        // A generator port still open after the controller is handled means audio work is in
        // progress, so the whole operation stops here.
        if (Listening(port))
            throw new InvalidOperationException("Computer Link is recovering audio. Let the take or render finish and close the plugin editor, then try again. Your install and saved data are unchanged.");
    }

    internal static bool FinishExitingRuntime(int pid, string current)
    {
        // Returns false and leaves the process alone when it can't be opened, its image isn't
        // current\runtime\python.exe or pythonw.exe, or it isn't already exiting.
        IntPtr process = OpenProcess(0x00101001, false, pid); // QUERY_LIMITED | SYNCHRONIZE | TERMINATE
        if (process == IntPtr.Zero) return false;
        try
        {
            var image = new StringBuilder(1024); int length = image.Capacity;
            if (!QueryFullProcessImageName(process, 0, image, ref length)) return false;
            var runtime = Path.Combine(Path.GetFullPath(current), "runtime");
            if (!string.Equals(image.ToString(), Path.Combine(runtime, "python.exe"), StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(image.ToString(), Path.Combine(runtime, "pythonw.exe"), StringComparison.OrdinalIgnoreCase)) return false;
            // 259 is STILL_ACTIVE and 0x102 is WAIT_TIMEOUT. A process counts as exiting only when
            // its exit code is set but its handle isn't signaled yet, so running processes are
            // never killed here.
            uint code; bool exited = GetExitCodeProcess(process, out code) && code != 259 && WaitForSingleObject(process, 0) == 0x102;
            if (!exited) return false;
            // Terminating with the exit code it already has keeps that code. A failed call throws
            // only if the process is still not signaled.
            if (!TerminateProcess(process, code) && WaitForSingleObject(process, 0) != 0)
                throw new InvalidOperationException("The exiting plugin could not release its files. Your install is unchanged.");
            // Waits up to 2 s for the process to end, so it releases its files under current
            // before any folder moves.
            if (WaitForSingleObject(process, 2000) != 0)
                throw new InvalidOperationException("The exiting plugin has not released its files. Your install is unchanged.");
            return true;
        }
        finally { CloseHandle(process); }
    }

    private static void FinishExitingRuntimes()
    {
        // With no runtime in current, as on a first install, there is nothing to check.
        if (!Directory.Exists(Path.Combine(Current, "runtime"))) return;
        try
        {
            // WMI lists every python.exe and pythonw.exe. Each result is disposed after it is
            // checked, and an InvalidOperationException from FinishExitingRuntime passes straight
            // out.
            using (var processes = new ManagementObjectSearcher(
                "SELECT ProcessId FROM Win32_Process WHERE Name='python.exe' OR Name='pythonw.exe'"))
            using (var results = processes.Get())
                foreach (ManagementObject process in results)
                    using (process) FinishExitingRuntime(Convert.ToInt32(process["ProcessId"]), Current);
        }
        catch (ManagementException)
        {
            throw new InvalidOperationException("Windows could not check Computer Link's exiting processes. Restart Windows, then try again. Your install and saved data are unchanged.");
        }
        catch (UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Windows denied the Computer Link process check. Your install and saved data are unchanged.");
        }
    }

    internal static void StopSafely(int controllerPort = 19173, int generatorPort = 19174)
    {
        // The order matters: first exiting runtimes are cleared, then the controller is asked to
        // quit, and finally the generator port must be closed.
        FinishExitingRuntimes();
        if (!Listening(controllerPort)) { EnsureGeneratorStopped(generatorPort); return; }
        try
        {
            // The pairing key is stored in Data, protected by DPAPI for the current user. The
            // decrypted bytes are read as ASCII and sent as X-Sodium-Key.
            var encrypted = File.ReadAllBytes(Path.Combine(Data, "pairing.dpapi"));
            var key = Encoding.ASCII.GetString(ProtectedData.Unprotect(encrypted, null,
                DataProtectionScope.CurrentUser));
            var request = QuitRequest("http://127.0.0.1:" + controllerPort + "/local", key);
            var body = Encoding.UTF8.GetBytes("{\"type\":\"quit\"}");
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // Quitting counts only when the reply JSON holds quitReady equal to boolean true;
                // any other reply throws into the catch below.
                var status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                if (!status.ContainsKey("quitReady") || !Equals(status["quitReady"], true))
                    throw new InvalidOperationException();
            }
            // Polls up to 120 times, 100 ms apart, for the controller port to close, on top of
            // each connect attempt's own wait.
            for (int tries = 0; tries < 120 && Listening(controllerPort); tries++) Thread.Sleep(100);
            if (Listening(controllerPort)) throw new InvalidOperationException();
        }
        catch
        {
            // Every failure in the block, including a missing key file or a refused request,
            // becomes this one message.
            throw new InvalidOperationException("Finish recording or rendering, then quit Computer Link and any plugin editor before trying again. Your install and saved data are unchanged.");
        }
        EnsureGeneratorStopped(generatorPort);
    }

    internal static void WaitForShell()
    {
        // Only shells started from current are waited for; one running from another folder is
        // ignored.
        var expected = Path.Combine(Current, "ComputerLink.exe");
        foreach (var process in Process.GetProcessesByName("ComputerLink"))
            using (process)
            {
                string executable;
                // Unlike WaitForRuntime, a shell whose path can't be read stops the update,
                // because it might be running from current.
                try { executable = process.MainModule.FileName; }
                catch { throw new InvalidOperationException("Quit Computer Link before updating. Your install is unchanged."); }
                // Each matching shell gets up to 12 s to exit on its own; it is never killed.
                if (string.Equals(executable, expected, StringComparison.OrdinalIgnoreCase) &&
                    !process.WaitForExit(12000)) throw new InvalidOperationException("Quit Computer Link before updating. Your install is unchanged.");
            }
    }

    internal static void WaitForRuntime(string current = null, int waitMilliseconds = 12000)
    {
        current = current ?? Current;
        foreach (var name in new[] { "python", "pythonw" })
        {
            var expected = Path.Combine(current, "runtime", name + ".exe");
            foreach (var process in Process.GetProcessesByName(name))
                using (process)
                {
                    string executable;
                    // Processes whose main module can't be read are skipped rather than treated as
                    // blockers.
                    try { executable = process.MainModule.FileName; }
                    catch (Win32Exception) { continue; }
                    catch (InvalidOperationException) { continue; }
                    // A runtime from the given folder gets waitMilliseconds, 12 s by default, to
                    // end before the operation is refused.
                    if (string.Equals(executable, expected, StringComparison.OrdinalIgnoreCase) &&
                        !process.WaitForExit(waitMilliseconds))
                        throw new InvalidOperationException("Computer Link is still finishing audio or opening a plugin. Let it finish and close the plugin editor, then try again. Your install and saved data are unchanged.");
                }
        }
    }

    private static bool AbsolutePath(string path)
    {
        // Accepts only fully rooted paths. "C:\x" and UNC "\\server\share\x" pass; "C:x" (root
        // "C:") and "\x" (root "\") are shorter than 3 and fail.
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return false;
        var root = Path.GetPathRoot(path);
        if (root.Length < 3 || root[0] != '\\' && root[2] != '\\' && root[2] != '/') return false;
        // Any "." or ".." segment rejects the path, so "C:\a\..\b" fails even though it would
        // resolve.
        foreach (var part in path.Split('\\', '/')) if (part == "." || part == "..") return false;
        return true;
    }

    private static bool RegularPath(string path, bool directory)
    {
        // The path must be absolute, exist as the requested kind, and have no reparse point on
        // itself or on any parent up to the drive root.
        if (!AbsolutePath(path) || (directory ? !Directory.Exists(path) : !File.Exists(path))) return false;
        var attributes = File.GetAttributes(path);
        // The second test rejects the wrong kind: with directory true the Directory attribute must
        // be set, and with false it must be clear.
        if ((attributes & FileAttributes.ReparsePoint) != 0 || ((attributes & FileAttributes.Directory) == 0) == directory) return false;
        for (var parent = directory ? new DirectoryInfo(path).Parent : new FileInfo(path).Directory;
            parent != null; parent = parent.Parent)
            if ((parent.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }

    /// <summary>
    /// Returns the full script path for a command such as "C:\Py\pythonw.exe"
    /// "C:\Tools\sodium-generator.py" --x, and null for any other shape.
    /// </summary>
    internal static string LegacyScript(string command)
    {
        // A null, blank or over-8192-character command gives null without calling into shell32.
        if (string.IsNullOrWhiteSpace(command) || command.Length > 8192) return null;
        int count;
        var argv = CommandLineToArgvW(command, out count);
        if (argv == IntPtr.Zero) return null;
        // The finally block frees argv on every path after a successful parse, including early
        // returns and caught errors.
        try
        {
            // argv[0] must be python.exe or pythonw.exe and argv[1] sodium-generator.py; any
            // further arguments are ignored.
            if (count < 2) return null;
            var interpreter = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv));
            var script = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, IntPtr.Size));
            var name = Path.GetFileName(interpreter);
            if ((!string.Equals(name, "python.exe", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(name, "pythonw.exe", StringComparison.OrdinalIgnoreCase)) ||
                !string.Equals(Path.GetFileName(script), "sodium-generator.py", StringComparison.OrdinalIgnoreCase))
                return null;
            // Both must be regular files with no links on their paths. Path errors raised by these
            // checks are caught below and also give null.
            return RegularPath(interpreter, false) && RegularPath(script, false) ? Path.GetFullPath(script) : null;
        }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        finally { LocalFree(argv); }
    }

    private static string MigrationTemporary(string destination, Action<FileStream> write)
    {
        // The temporary file goes in the destination's folder, so the later File.Move is a rename
        // on one volume. A random name and CreateNew avoid clashing with anything already there.
        var temporary = Path.Combine(Path.GetDirectoryName(destination), ".migration-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) write(output);
            return temporary;
        }
        catch
        {
            if (File.Exists(temporary)) File.Delete(temporary);
            throw;
        }
    }

    private static bool AddMigratedFile(string destination, Action<FileStream> write)
    {
        var temporary = MigrationTemporary(destination, write);
        // File.Move never overwrites. If something appears at destination in the meantime, false
        // is returned and the existing item is kept; other IO errors pass on.
        try { File.Move(temporary, destination); return true; }
        catch (IOException)
        {
            if (File.Exists(destination) || Directory.Exists(destination)) return false;
            throw;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static void MigratePresetPair(string state, string destination)
    {
        var name = Path.GetFileName(state);
        // state is the .vststate file and source is its .vstname label. A state with no regular
        // label file is skipped.
        var source = Path.ChangeExtension(state, ".vstname");
        var target = Path.Combine(destination, name);
        var targetLabel = Path.ChangeExtension(target, ".vstname");
        if (!RegularPath(source, false)) return;
        var stateExists = File.Exists(target) || Directory.Exists(target);
        var labelExists = File.Exists(targetLabel) || Directory.Exists(targetLabel);
        // When one half already exists at the destination, only the missing half is added, and
        // only if the existing half matches its source by length and SHA-256. Otherwise the pair
        // is left as it is.
        if (stateExists || labelExists)
        {
            if (stateExists && !labelExists && SameMigrationFile(state, target))
                using (var input = File.OpenRead(source)) AddMigratedFile(targetLabel, input.CopyTo);
            else if (labelExists && !stateExists && SameMigrationFile(source, targetLabel))
                using (var input = File.OpenRead(state)) AddMigratedFile(target, input.CopyTo);
            return;
        }
        // Both copies are written to temporary files first and then renamed, state before label,
        // so a failed copy leaves no final files.
        string stateTemporary = null, labelTemporary = null;
        bool stateCommitted = false, labelCommitted = false;
        try
        {
            using (var input = new FileStream(state, FileMode.Open, FileAccess.Read, FileShare.Read))
                stateTemporary = MigrationTemporary(target, input.CopyTo);
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                labelTemporary = MigrationTemporary(targetLabel, input.CopyTo);
            File.Move(stateTemporary, target); stateCommitted = true;
            File.Move(labelTemporary, targetLabel); labelCommitted = true;
        }
        catch (IOException)
        {
            // An IOException is swallowed only if a destination name is now taken: after the state
            // rename that means the label name, and before it either name.
            var hasDestination = stateCommitted ? File.Exists(targetLabel) || Directory.Exists(targetLabel) :
                File.Exists(target) || Directory.Exists(target) ||
                File.Exists(targetLabel) || Directory.Exists(targetLabel);
            if (!hasDestination) throw;
        }
        finally
        {
            // A state renamed without its label is deleted so no unlabeled preset remains;
            // leftover temporary files are always removed.
            if (stateCommitted && !labelCommitted) File.Delete(target);
            if (stateTemporary != null && File.Exists(stateTemporary)) File.Delete(stateTemporary);
            if (labelTemporary != null && File.Exists(labelTemporary)) File.Delete(labelTemporary);
        }
    }

    private static bool SameMigrationFile(string source, string destination)
    {
        // Files of different lengths are rejected before any hashing.
        if (!RegularPath(source, false) || !RegularPath(destination, false) ||
            new FileInfo(source).Length != new FileInfo(destination).Length) return false;
        using (var first = File.OpenRead(source)) using (var second = File.OpenRead(destination))
            return Hash(first) == Hash(second);
    }

    internal static void MigrateSessions(string source, string destination)
    {
        // The source must be a real folder with no links; a missing one means there is nothing to
        // migrate.
        if (!RegularPath(source, true)) return;
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        destination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        // The same folder after normalizing, for example "C:\D\.sessions\" and "C:\D\.sessions",
        // means no work.
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) return;
        var parent = Path.GetDirectoryName(destination);
        Directory.CreateDirectory(parent);
        // Checked after creation, so a link at the parent or the destination stops the migration
        // before any file is written through it.
        if (!RegularPath(parent, true)) throw new InvalidOperationException("The saved sounds folder contains a link. Remove the link before updating.");
        Directory.CreateDirectory(destination);
        if (!RegularPath(destination, true)) throw new InvalidOperationException("The saved sounds folder contains a link. Remove the link before updating.");
        // Maps the full path of each source file copied in this run to its new path, for the
        // manifest rewrite below.
        var migratedFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only top-level files are copied. latest-ready.json is handled after the loop, and
        // .vstname files travel with their .vststate pair.
        foreach (var file in Directory.GetFiles(source))
        {
            if (!string.Equals(Path.GetFileName(file), "latest-ready.json", StringComparison.OrdinalIgnoreCase) &&
                RegularPath(file, false) &&
                !string.Equals(Path.GetExtension(file), ".vstname", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(Path.GetExtension(file), ".vststate", StringComparison.OrdinalIgnoreCase))
                    MigratePresetPair(file, destination);
                else
                {
                    var target = Path.Combine(destination, Path.GetFileName(file));
                    // Existing destination items are never replaced; a skipped file is not recorded
                    // in migratedFiles.
                    if (!File.Exists(target) && !Directory.Exists(target))
                        using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                            if (AddMigratedFile(target, input.CopyTo)) migratedFiles.Add(Path.GetFullPath(file), target);
                }
            }
        }
        var migratedManifest = Path.Combine(source, "latest-ready.json");
        var destinationManifest = Path.Combine(destination, "latest-ready.json");
        // The manifest is rewritten only when the destination has none yet and the source copy is
        // a regular file of at most 1 MiB.
        if (File.Exists(destinationManifest) || Directory.Exists(destinationManifest) ||
            !RegularPath(migratedManifest, false) || new FileInfo(migratedManifest).Length > 1024 * 1024) return;
        var serializer = new JavaScriptSerializer();
        Dictionary<string, object> manifest;
        try { manifest = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(migratedManifest)); }
        catch (ArgumentException) { return; }
        if (manifest == null) return;
        int rewritten = 0;
        // Both keys are optional. Any key that is present but isn't an absolute path string, or
        // doesn't map to a regular migrated file, drops the whole rewrite, so no half-updated
        // manifest is ever written.
        foreach (var key in new[] { "file", "renderFile" })
        {
            object value;
            if (!manifest.TryGetValue(key, out value)) continue;
            var text = value as string;
            if (!AbsolutePath(text)) return;
            string path;
            try { path = Path.GetFullPath(text); } catch (ArgumentException) { return; } catch (NotSupportedException) { return; }
            string migrated;
            // A path not copied in this run still maps if it sat directly in source and an
            // identical file already exists in destination. For example,
            // "C:\Old\.sessions\take1.wav" becomes destination\take1.wav.
            if (!migratedFiles.TryGetValue(path, out migrated))
            {
                if (!string.Equals(Path.GetDirectoryName(path), source, StringComparison.OrdinalIgnoreCase)) return;
                migrated = Path.Combine(destination, Path.GetFileName(path));
                if (!SameMigrationFile(path, migrated)) return;
            }
            if (!RegularPath(migrated, false)) return;
            manifest[key] = migrated;
            rewritten++;
        }
        // Written only if at least one key changed, through the same no-overwrite rename as other
        // files.
        if (rewritten == 0) return;
        var bytes = Encoding.UTF8.GetBytes(serializer.Serialize(manifest));
        AddMigratedFile(destinationManifest, output => output.Write(bytes, 0, bytes.Length));
    }

    private static void MigrateLegacySessions()
    {
        var commands = new List<string>();
        // Values are read without expanding environment names, so a command using %VAR% paths
        // fails LegacyScript's rooted-path check. A missing value adds null, which LegacyScript
        // also rejects.
        using (var key = Registry.CurrentUser.OpenSubKey(StartupKey))
            if (key != null) commands.Add(key.GetValue("Sodium Native Generators", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\sodium-native\shell\open\command"))
            if (key != null) commands.Add(key.GetValue("", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
        var scripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var command in commands)
        {
            var script = LegacyScript(command);
            if (script == null) continue;
            var sessions = Path.Combine(Path.GetDirectoryName(script), ".sessions");
            // The set keeps one .sessions folder from being migrated twice when both commands
            // point at the same script.
            if (!scripts.Add(sessions)) continue;
            MigrateSessions(sessions, Path.Combine(Data, ".sessions"));
        }
    }

    internal static void Swap(string root, string staged, Action finish)
    {
        var current = Path.Combine(root, "current");
        var previous = Path.Combine(root, ".previous-" + Guid.NewGuid().ToString("N"));
        bool hadCurrent = Directory.Exists(current);
        bool currentMoved = false;
        // Links on the root, the stage folder or the current folder are refused before any move.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0 ||
            (File.GetAttributes(staged) & FileAttributes.ReparsePoint) != 0 ||
            (hadCurrent && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0))
            throw new InvalidOperationException("The install folder contains a link. Remove the link before updating.");
        try
        {
            // The old current moves aside, the stage moves into place, and then finish runs. On
            // any failure, current goes back to staged and previous back to current, so the caller
            // still finds the stage to delete.
            if (hadCurrent) Directory.Move(current, previous);
            Directory.Move(staged, current); currentMoved = true;
            finish();
        }
        catch
        {
            if (currentMoved) Directory.Move(current, staged);
            if (hadCurrent && Directory.Exists(previous)) Directory.Move(previous, current);
            throw;
        }
        if (hadCurrent)
        {
            // The old version is deleted only after success; if a file there can't be removed, the
            // folder stays behind and the update still succeeds.
            try { DeleteChild(root, previous); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    internal static void DeleteChild(string root, string target)
    {
        var rootPath = Path.GetFullPath(root);
        var targetPath = Path.GetFullPath(target);
        // The target must resolve strictly inside root; root itself or any outside path throws.
        if (!targetPath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unsafe cleanup path.");
        if (!Directory.Exists(targetPath)) return;
        // Every folder level is checked for a reparse point before its contents are touched, so
        // deletion never follows a folder link. Subfolders go first, then files, then the folder
        // itself.
        if ((File.GetAttributes(targetPath) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Install folder contains a link. Remove the link before updating.");
        foreach (var directory in Directory.GetDirectories(targetPath, "*", SearchOption.TopDirectoryOnly)) DeleteChild(root, directory);
        foreach (var file in Directory.GetFiles(targetPath)) File.Delete(file);
        Directory.Delete(targetPath);
    }

    internal static void Register(bool startup)
    {
        // The quoted shell path is reused for the protocol command and the Run value.
        var shellPath = "\"" + Path.Combine(Current, "ComputerLink.exe") + "\"";
        using (var protocol = Registry.CurrentUser.CreateSubKey(ProtocolKey))
        {
            protocol.SetValue("", "URL:Sodium Computer Link");
            // An empty "URL Protocol" value marks the key as a URL scheme handler for Windows.
            protocol.SetValue("URL Protocol", "");
        }
        using (var command = Registry.CurrentUser.CreateSubKey(@"Software\Classes\sodium-native\shell\open\command"))
            command.SetValue("", shellPath + " --reconnect");
        using (var run = Registry.CurrentUser.CreateSubKey(StartupKey))
        {
            // Autostart is written only when startup is true. The Sodium Native Generators Run
            // value is always removed, and a missing one is not an error.
            if (startup) run.SetValue("Sodium Computer Link", shellPath + " --background");
            run.DeleteValue("Sodium Native Generators", false);
        }
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", "Sodium Computer Link");
            key.SetValue("DisplayVersion", "0.8.5");
            key.SetValue("Publisher", "Sodium");
            key.SetValue("InstallLocation", Root);
            // The uninstall entry points at Uninstall.exe inside current, so it follows each swap.
            key.SetValue("UninstallString", "\"" + Path.Combine(Current, "Uninstall.exe") + "\"");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Sodium Computer Link.lnk");
        // The shortcut is made through the WScript.Shell COM object, and both COM objects are
        // released even if Save throws.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        try
        {
            dynamic link = shell.CreateShortcut(shortcut);
            try
            {
                link.TargetPath = Path.Combine(Current, "ComputerLink.exe");
                link.WorkingDirectory = Current;
                link.Description = "Sodium Computer Link";
                link.Save();
            }
            finally { Marshal.FinalReleaseComObject(link); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    internal static void Unregister()
    {
        using (var run = Registry.CurrentUser.OpenSubKey(StartupKey, true))
            if (run != null) run.DeleteValue("Sodium Computer Link", false);
        // The protocol tree is deleted only when its open command contains the current folder
        // path, so a handler pointing elsewhere stays.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\sodium-native\shell\open\command"))
            if (key != null && Convert.ToString(key.GetValue("")).IndexOf(Current, StringComparison.OrdinalIgnoreCase) >= 0)
                Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Sodium Computer Link.lnk");
        if (File.Exists(shortcut)) File.Delete(shortcut);
    }

    internal static void Launch()
    {
        Process.Start(new ProcessStartInfo(Path.Combine(Current, "ComputerLink.exe")) { WorkingDirectory = Current, UseShellExecute = false, CreateNoWindow = true });
    }

    internal static void Install(Action<int> progress)
    {
        // Staging comes first, so a bad package fails before anything running is stopped.
        var staged = StagePayload(Root, progress);
        try
        {
            // Stops the controller and generator, then waits for the shell and runtime in current
            // to exit, so nothing there is held open during the swap.
            StopSafely(); WaitForShell(); WaitForRuntime();
            MigrateLegacySessions();
            // Created before the swap; its Restore runs if Register throws, and Swap then moves
            // the folders back.
            var registration = new RegistrationBackup();
            bool startup;
            // A fresh install gets autostart. An update keeps it only if either Run value existed,
            // so an update after the user removed both values gets false.
            using (var run = Registry.CurrentUser.OpenSubKey(StartupKey))
                startup = !Directory.Exists(Current) || run != null && (run.GetValue("Sodium Computer Link") != null ||
                    run.GetValue("Sodium Native Generators") != null);
            Swap(Root, staged, () =>
            {
                try { Register(startup); }
                catch { registration.Restore(); throw; }
            });
            progress(100);
        }
        finally
        {
            // After success the stage has become current and no longer exists. After a failure
            // Swap has moved it back, so it is deleted here.
            if (Directory.Exists(staged)) DeleteChild(Root, staged);
        }
    }

    internal static string StagePayload(string root, Action<int> progress)
    {
        Directory.CreateDirectory(root);
        // A linked install root would redirect every later write, so it is refused at once.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("The install folder contains a link. Remove the link before updating.");
        var staged = Path.Combine(root, ".stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staged);
        try
        {
            using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Sodium.Payload.zip"))
            {
                // The embedded zip is hashed against the embedded digest text. Hashing reads to
                // the end of the stream, so Position is reset before extracting.
                using (var expectedReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Sodium.Payload.sha256")))
                    if (Hash(payload) != expectedReader.ReadToEnd().Trim()) throw new InvalidDataException("Installer verification failed. Download it again.");
                payload.Position = 0;
                Extract(payload, staged, progress);
            }
            // Progress reaches 80 after the manifest check and 88 after the runtime test; Install
            // reports 100 at the end.
            Verify(staged); progress(80); Smoke(staged); progress(88);
            return staged;
        }
        catch { DeleteChild(root, staged); throw; }
    }

    internal static void Remove()
    {
        // Same stop sequence as Install. Without a current folder, only the registration is
        // cleared.
        StopSafely(); WaitForShell(); WaitForRuntime();
        if (!Directory.Exists(Current)) { Unregister(); return; }
        var parked = Path.Combine(Root, ".removed-" + Guid.NewGuid().ToString("N"));
        var registration = new RegistrationBackup();
        // Current is moved aside before unregistering, so a failing Unregister can move it back
        // and restore the registration.
        Directory.Move(Current, parked);
        try { Unregister(); }
        catch { Directory.Move(parked, Current); registration.Restore(); throw; }
        // The parked folder is deleted only after unregistering succeeds.
        DeleteChild(Root, parked);
    }
}
