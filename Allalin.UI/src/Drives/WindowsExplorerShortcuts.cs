using System.Security.Cryptography;
using System.Text;

namespace Allalin.UI.Drives;

/// <summary>
/// Surfaces the drive in Explorer as a pinned entry in the navigation pane and
/// under 'This PC'.
/// </summary>
/// <remarks>
/// The entry is a registered class that owns no files of its own: its instance
/// points the shell's delegate folder at the mount, so the real content comes
/// from the filesystem itself.
/// </remarks>
public sealed class WindowsExplorerShortcuts : DriveShortcuts
{
    internal const string DelegateFolderClsid = "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}";
    internal const string ExplorerKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer";
    internal const string HideDesktopIconsKey = ExplorerKey + @"\HideDesktopIcons\NewStartPanel";

    private readonly ShellNamespace _registry;
    private readonly Action _notifyChanged;
    private readonly string _icon;

    public WindowsExplorerShortcuts(
        ShellNamespace registry,
        Action? notifyChanged = null,
        string? icon = null)
    {
        ArgumentNullException.ThrowIfNull(registry);

        _registry = registry;
        _notifyChanged = notifyChanged ?? (() => { });

        _icon = icon ?? @"%SystemRoot%\system32\imageres.dll,-1043";
    }

    /// <summary>
    /// The CLSID for a connection - deterministic, so showing and hiding the same
    /// drive name the same folder instead of accumulating one per mount.
    /// </summary>
    public static string ClsidFor(Guid connectionId)
    {
        // The fixed prefix ties the hash to this use, so the same connection Guid always yields
        // the same CLSID.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"Allalin drive {connectionId:N}"));
        var bytes = hash[..16];

        // The version and variant nibbles, as RFC 9562 construction prescribes.
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
        // With these nibbles set, the hash reads as a name-based (version 5 style) GUID in the RFC
        // variant.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);

        // The "B" format wraps the value in braces, which is the form the registry key names use.
        return new Guid(bytes).ToString("B").ToUpperInvariant();
    }

    internal static string ClassKey(string clsid) => $@"Software\Classes\CLSID\{clsid}";

    internal static string NavigationPaneKey(string clsid) => $@"{ExplorerKey}\Desktop\NameSpace\{clsid}";

    internal static string ThisPcKey(string clsid) => $@"{ExplorerKey}\MyComputer\NameSpace\{clsid}";

    public override Task ShowAsync(
        DriveMountRecord record,
        string label,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);

        var clsid = ClsidFor(record.ConnectionId);
        var name = CleanLabel(label);
        var path = Path.GetFullPath(record.MountPoint);

        var key = ClassKey(clsid);
        _registry.SetString(key, null, name);

        // The navigation-pane pin: a numeric sort index, and the property that
        // pins the class to the namespace tree.
        _registry.SetDWord(key, "System.IsPinnedToNameSpaceTree", 1);
        // This value sets where the entry is placed among the other navigation-pane items.
        _registry.SetDWord(key, "SortOrderIndex", 66);

        _registry.SetExpandString(key + @"\DefaultIcon", null, _icon);
        _registry.SetExpandString(key + @"\InProcServer32", null, @"%SystemRoot%\system32\shell32.dll");

        // The delegate-folder pattern: a registered folder that owns no files of
        // its own, whose target is someone else's folder handler.
        _registry.SetString(key + @"\Instance", "CLSID", DelegateFolderClsid);
        _registry.SetDWord(key + @"\Instance\InitPropertyBag", "Attributes", 0x11);
        // The full path is stored so that the target does not depend on the working directory.
        _registry.SetString(key + @"\Instance\InitPropertyBag", "TargetFolderPath", path);

        _registry.SetDWord(key + @"\ShellFolder", "FolderValueFlags", 0x28);
        _registry.SetDWord(key + @"\ShellFolder", "Attributes", unchecked((int)0xF080004D));

        // The entry in the navigation pane.
        _registry.SetString(NavigationPaneKey(clsid), null, name);

        // And the entry under 'This PC'.
        _registry.SetString(ThisPcKey(clsid), null, name);

        // Kept off the desktop itself.
        _registry.SetDWord(HideDesktopIconsKey, clsid, 1);

        _notifyChanged();

        return Task.CompletedTask;
    }

    public override Task HideAsync(DriveMountRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);

        var clsid = ClsidFor(record.ConnectionId);

        // The listings are removed before the class key they refer to.
        _registry.DeleteTree(NavigationPaneKey(clsid));
        _registry.DeleteTree(ThisPcKey(clsid));
        _registry.DeleteValue(HideDesktopIconsKey, clsid);
        _registry.DeleteTree(ClassKey(clsid));

        // Explorer is notified after the removal as well, so the entry disappears without a
        // restart.
        _notifyChanged();

        return Task.CompletedTask;
    }
}
