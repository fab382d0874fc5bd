/*
 * Records the HKCU keys and values that Register and Unregister write or delete: the sodium-native
 * protocol tree, the two Run values and the uninstall entry. Restore puts each back as it was, with
 * its kind, and deletes what was not there before.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

internal sealed class RegistrationBackup
{
    private static readonly string[] Trees = { InstallCore.ProtocolKey, InstallCore.UninstallKey };
    private static readonly string[] RunValues = { "Sodium Computer Link", "Sodium Native Generators" };
    /// <summary>
    /// Every key found under the two trees, parents first, and every value in them as key path,
    /// name, data and kind.
    /// </summary>
    private readonly List<string> keys = new List<string>();
    private readonly List<Tuple<string, string, object, RegistryValueKind>> values = new List<Tuple<string, string, object, RegistryValueKind>>();
    /// <summary>
    /// The two Run values by name, with null data where the value was missing.
    /// </summary>
    private readonly List<Tuple<string, object, RegistryValueKind>> startup = new List<Tuple<string, object, RegistryValueKind>>();

    internal RegistrationBackup()
    {
        foreach (var tree in Trees) Record(tree);
        using (var run = Registry.CurrentUser.OpenSubKey(InstallCore.StartupKey))
            foreach (var name in RunValues)
            {
                // Values are kept unexpanded, so a REG_EXPAND_SZ comes back as it was written.
                var data = run == null ? null : run.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                startup.Add(Tuple.Create(name, data, data == null ? RegistryValueKind.Unknown : run.GetValueKind(name)));
            }
    }

    private void Record(string path)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(path))
        {
            if (key == null) return;
            keys.Add(path);
            foreach (var name in key.GetValueNames())
                values.Add(Tuple.Create(path, name, key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(name)));
            foreach (var child in key.GetSubKeyNames()) Record(path + "\\" + child);
        }
    }

    internal void Restore()
    {
        // Each tree is deleted whole and rebuilt from the record, so keys and values that were
        // added since go with it.
        foreach (var tree in Trees) Registry.CurrentUser.DeleteSubKeyTree(tree, false);
        foreach (var path in keys) Registry.CurrentUser.CreateSubKey(path).Dispose();
        foreach (var value in values)
            using (var key = Registry.CurrentUser.CreateSubKey(value.Item1)) key.SetValue(value.Item2, value.Item3, value.Item4);
        using (var run = Registry.CurrentUser.CreateSubKey(InstallCore.StartupKey))
            foreach (var value in startup)
                if (value.Item2 == null) run.DeleteValue(value.Item1, false);
                else run.SetValue(value.Item1, value.Item2, value.Item3);
    }
}
