/*
 * Hides the five registry operations behind an abstract class that WindowsExplorerShortcuts writes
 * through. RegistryShellNamespace applies them to the current user's hive, where a null value name
 * addresses a key's default value. WindowsShell.NotifyChanged then tells Explorer to reread its
 * namespace.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Allalin.UI.Drives;

/// <summary>
/// The registry writes an Explorer shortcut is made of.
/// </summary>
public abstract class ShellNamespace
{
    public abstract void SetString(string subKey, string? name, string value);

    public abstract void SetExpandString(string subKey, string? name, string value);

    public abstract void SetDWord(string subKey, string name, int value);

    public abstract void DeleteValue(string subKey, string name);

    public abstract void DeleteTree(string subKey);
}

/// <summary>
/// The current user's hive of the Windows registry.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RegistryShellNamespace : ShellNamespace
{
    public override void SetString(string subKey, string? name, string value)
    {
        Set(subKey, name, value, RegistryValueKind.String);
    }

    public override void SetExpandString(string subKey, string? name, string value)
    {
        Set(subKey, name, value, RegistryValueKind.ExpandString);
    }

    public override void SetDWord(string subKey, string name, int value)
    {
        Set(subKey, name, value, RegistryValueKind.DWord);
    }

    public override void DeleteValue(string subKey, string name)
    {
        // A missing key gives null and a missing value is ignored, so deleting something already
        // gone does nothing, as with DeleteTree.
        using var key = Registry.CurrentUser.OpenSubKey(subKey, writable: true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    public override void DeleteTree(string subKey)
    {
        Registry.CurrentUser.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
    }

    private static void Set(string subKey, string? name, object value, RegistryValueKind kind)
    {
        // CreateSubKey also creates any missing keys along the path, so setters need no existence
        // check.
        using var key = Registry.CurrentUser.CreateSubKey(subKey, writable: true);
        key.SetValue(name ?? string.Empty, value, kind);
    }
}

/// <summary>
/// Tells Explorer that its namespace has changed.
/// </summary>
internal static class WindowsShell
{
    private const int ShcneAssocChanged = 0x0800_0000;
    private const int ShcnfIdList = 0;

    /// <summary>
    /// Limits the shell32.dll lookup to the system directory.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    internal static void NotifyChanged()
    {
        // Off Windows the call is skipped, so callers need no platform check.
        if (OperatingSystem.IsWindows())
        {
            SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
