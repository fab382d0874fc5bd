/*
 * Exercises the installer core against real temporary folders, in-memory zip archives and the
 * current user's registry. Package builds a complete installed folder and its payload.sha256
 * manifest, and its change callback alters the folder or the manifest lines before the manifest is
 * written, so Verify sees each case on its own. Zip builds archives whose entry names alone carry
 * the case under test. The registry tests call ClearRegistration first, because the protocol,
 * uninstall and Run entries they check stay under the current user from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

public class InstallTests
{
    /// <summary>
    /// The same Run key the controller writes its startup value under; the tests set, read and
    /// reset it directly.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Every path a complete installed folder must hold: Package writes each one, and the staging
    /// test checks each one.
    /// </summary>
    static readonly string[] Required = { "ComputerLink.exe", "Uninstall.exe", "runtime/pythonw.exe", "runtime/python.exe",
        "app/sodium-computer-link.py", "app/sodium-discovery.py", "app/sodium-editor.py", "app/sodium-generator.py",
        "app/sodium-launcher.py", "app/sodium-live.py", "app/sodium-transport.py", "app/sodium-pairing.py" };

    /// <summary>
    /// Writes a complete installed folder with its manifest; change then spoils one part of it.
    /// </summary>
    static string Package(Action<string, List<string>> change = null)
    {
        string root = LinkTests.Folder();
        var lines = new List<string>();
        foreach (string name in Required)
        {
            string path = Path.Combine(root, name);
            // The names use forward slashes and include subfolders, so each parent is created
            // before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "content of " + name);
            // Each manifest line is the hash, one space, then the relative name as listed, e.g.
            // the hash followed by "app/sodium-live.py".
            using (var file = File.OpenRead(path)) lines.Add(InstallCore.Hash(file) + " " + name);
        }
        // change runs after hashing but before the manifest is written, so it can edit a file, add
        // an unlisted one, or drop a file together with its line.
        if (change != null) change(root, lines);
        File.WriteAllLines(Path.Combine(root, "payload.sha256"), lines);
        return root;
    }

    /// <summary>
    /// Each entry's content is its own name; only the names matter to Extract's path checks.
    /// </summary>
    static MemoryStream Zip(params string[] names)
    {
        var stream = new MemoryStream();
        // leaveOpen is true so the MemoryStream is still usable once disposing the archive has
        // finished writing it.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (string name in names)
                using (var entry = new StreamWriter(archive.CreateEntry(name).Open())) entry.Write(name);
        // Rewound so Extract reads the archive from its start.
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Resets every registry entry these tests inspect; the false arguments make each delete do
    /// nothing when the entry is absent.
    /// </summary>
    static void ClearRegistration()
    {
        Registry.CurrentUser.DeleteSubKeyTree(InstallCore.ProtocolKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(InstallCore.UninstallKey, false);
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            run.DeleteValue("Sodium Computer Link", false);
            run.DeleteValue("Sodium Native Generators", false);
        }
    }

    /// <summary>
    /// Reads the raw value without expanding %VARIABLES%, so an ExpandString such as "%LINK%
    /// --background" compares as written; null when the key or the value is missing.
    /// </summary>
    static object Value(string key, string name)
    {
        using (var opened = Registry.CurrentUser.OpenSubKey(key))
            return opened == null ? null : opened.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
    }

    [Fact]
    public void StagePayloadExtractsAndChecksTheEmbeddedPayload()
    {
        string root = LinkTests.Folder();
        var progress = new List<int>();
        string staged = InstallCore.StagePayload(root, progress.Add);
        foreach (string name in Required) Assert.True(File.Exists(Path.Combine(staged, name)), name);
        // libuser32.so comes out of the embedded payload as well, beyond the required list.
        Assert.True(File.Exists(Path.Combine(staged, "libuser32.so")));
        // The final two progress reports must be 80 then 88, and the one before them 70.
        Assert.Equal(new[] { 80, 88 }, progress.Skip(progress.Count - 2));
        Assert.Equal(70, progress[progress.Count - 3]);
    }

    [Fact]
    public void ExtractRefusesAPathLeavingTheFolderAndADuplicatePath()
    {
        // "app/../../escape.txt" resolves one level above the target folder.
        Assert.Equal("Package path leaves the install folder.",
            Assert.Throws<InvalidDataException>(() => InstallCore.Extract(Zip("app/../../escape.txt"), LinkTests.Folder(), p => { })).Message);
        // These two names differ only in case, which Extract must treat as the same path.
        Assert.Equal("Package contains duplicate paths.",
            Assert.Throws<InvalidDataException>(() => InstallCore.Extract(Zip("app/a.py", "APP/A.py"), LinkTests.Folder(), p => { })).Message);
    }

    [Fact]
    public void VerifyAcceptsAWholePackageAndRefusesEachFault()
    {
        // An untouched package passes without throwing.
        InstallCore.Verify(Package());
        Assert.Equal("Package contains an unlisted file.", Assert.Throws<InvalidDataException>(() => InstallCore.Verify(
            Package((root, lines) => File.WriteAllText(Path.Combine(root, "app", "extra.py"), "")))).Message);
        // Appending after hashing leaves the manifest's hash for Uninstall.exe stale.
        Assert.Equal("Package verification failed.", Assert.Throws<InvalidDataException>(() => InstallCore.Verify(
            Package((root, lines) => File.AppendAllText(Path.Combine(root, "Uninstall.exe"), "changed")))).Message);
        // The file and its manifest line are both removed, so the files and the manifest still
        // agree and only the required-file check can refuse it.
        Assert.Equal("Package is missing a required file.", Assert.Throws<InvalidDataException>(() => InstallCore.Verify(
            Package((root, lines) => { File.Delete(Path.Combine(root, "app", "sodium-live.py")); lines.RemoveAll(line => line.EndsWith("sodium-live.py")); }))).Message);
    }

    [Fact]
    public void SwapPutsBothFoldersBackWhenFinishThrows()
    {
        string root = LinkTests.Folder(), current = Path.Combine(root, "current"), staged = Path.Combine(root, ".stage-test");
        Directory.CreateDirectory(current);
        Directory.CreateDirectory(staged);
        File.WriteAllText(Path.Combine(current, "version"), "old");
        File.WriteAllText(Path.Combine(staged, "version"), "new");
        // finish throws, so Swap must undo its moves and let the exception through.
        Assert.Throws<InvalidOperationException>(() => InstallCore.Swap(root, staged, () => throw new InvalidOperationException("register")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(current, "version")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(staged, "version")));
        // Exactly the two folders remain, so no third folder is left behind in root.
        Assert.Equal(2, Directory.GetDirectories(root).Length);
    }

    [Fact]
    public void DeleteChildRefusesThePathsOutsideItsRoot()
    {
        string parent = LinkTests.Folder(), root = Directory.CreateDirectory(Path.Combine(parent, "root")).FullName;
        // The sibling's name begins with "root", the case a plain string-prefix comparison would
        // accept.
        string sibling = Directory.CreateDirectory(Path.Combine(parent, "rootX")).FullName;
        Assert.Throws<InvalidOperationException>(() => InstallCore.DeleteChild(root, sibling));
        // A path that starts under root but climbs back out with ".." must be refused too, and so
        // must root itself.
        Assert.Throws<InvalidOperationException>(() => InstallCore.DeleteChild(root, Path.Combine(root, "..", "rootX")));
        Assert.Throws<InvalidOperationException>(() => InstallCore.DeleteChild(root, root));
        Assert.True(Directory.Exists(sibling) && Directory.Exists(root));
    }

    [Fact]
    public void AFailedInstallPutsBackTheFoldersAndTheRegistry()
    {
        // Under Mono, Register fails at the Start menu shortcut, after writing the registry.
        ClearRegistration();
        // An earlier install's startup value of kind ExpandString, so the rollback is checked for
        // both its text and its kind.
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue("Sodium Computer Link", "%LINK% --background", RegistryValueKind.ExpandString);
        // A DisplayVersion from an earlier install, which the failed install must leave as it was.
        using (var entry = Registry.CurrentUser.CreateSubKey(InstallCore.UninstallKey)) entry.SetValue("DisplayVersion", "0.8.0");
        Assert.ThrowsAny<Exception>(() => InstallCore.Install(p => { }));
        Assert.False(Directory.Exists(InstallCore.Current));
        Assert.Empty(Directory.GetDirectories(InstallCore.Root));
        Assert.Equal("%LINK% --background", Value(RunKey, "Sodium Computer Link"));
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Equal(RegistryValueKind.ExpandString, run.GetValueKind("Sodium Computer Link"));
        Assert.Equal("0.8.0", Value(InstallCore.UninstallKey, "DisplayVersion"));
        // UninstallString was absent before the install, so it must be absent again.
        Assert.Null(Value(InstallCore.UninstallKey, "UninstallString"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(InstallCore.ProtocolKey));
    }

    [Fact]
    public void RemoveWithNoInstallClearsTheRegistration()
    {
        ClearRegistration();
        // A protocol command that points into the Current folder, which does not exist here.
        using (var command = Registry.CurrentUser.CreateSubKey(InstallCore.ProtocolKey + @"\shell\open\command"))
            command.SetValue("", "\"" + Path.Combine(InstallCore.Current, "ComputerLink.exe") + "\" --reconnect");
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue("Sodium Computer Link", "link --background");
        using (var entry = Registry.CurrentUser.CreateSubKey(InstallCore.UninstallKey)) entry.SetValue("DisplayName", "Sodium Computer Link");
        // Remove runs with no installed folder and must still clear the protocol, uninstall and
        // Run entries.
        InstallCore.Remove();
        Assert.Null(Registry.CurrentUser.OpenSubKey(InstallCore.ProtocolKey));
        Assert.Null(Registry.CurrentUser.OpenSubKey(InstallCore.UninstallKey));
        Assert.Null(Value(RunKey, "Sodium Computer Link"));
    }
}
