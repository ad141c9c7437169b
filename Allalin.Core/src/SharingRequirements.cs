/*
 * Turns a decoded request into the permissions each involved connection must grant. A request on
 * one connection yields one requirement. A request with a target yields two: the source first,
 * then the target. Browse is part of every requirement, and the replace and create-folder flags
 * add write side effects.
 */
namespace Allalin.Core;

public readonly record struct SharingRequirement(Guid ConnectionId, SharingPermissions Permissions);

public static class SharingRequirements
{
    public static IReadOnlyList<SharingRequirement> For(SharingAccessRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var sideEffects = WriteSideEffects(request);
        if (request.TargetConnectionId is { } target)
        {
            // A cross-connection Move also needs Move and Delete on the source. Any other targeted
            // operation only needs Browse and Download there.
            SharingPermissions source = request.Operation == SharingOperation.Move
                ? SharingPermissions.Browse | SharingPermissions.Download | SharingPermissions.Move | SharingPermissions.Delete
                : SharingPermissions.Browse | SharingPermissions.Download;
            return
            [
                new(request.ConnectionId, source),
                new(target, SharingPermissions.Browse | SharingPermissions.Upload | sideEffects)
            ];
        }

        // Example: Copy on one connection with ReplacesExisting set requires Browse, Download,
        // Upload and Delete.
        SharingPermissions operation = request.Operation switch
        {
            SharingOperation.Browse => SharingPermissions.None,
            SharingOperation.Download => SharingPermissions.Download,
            SharingOperation.Upload => SharingPermissions.Upload,
            SharingOperation.CreateFolder => SharingPermissions.CreateFolder,
            SharingOperation.Rename => SharingPermissions.Rename,
            SharingOperation.Move => SharingPermissions.Move,
            SharingOperation.Copy => SharingPermissions.Download | SharingPermissions.Upload,
            SharingOperation.Delete => SharingPermissions.Delete,
            _ => throw new ArgumentOutOfRangeException(nameof(request), request.Operation, "Unknown sharing operation.")
        };

        return [new(request.ConnectionId, SharingPermissions.Browse | operation | sideEffects)];
    }

    /// <summary>
    /// ReplacesExisting adds Delete and CreatesFolders adds CreateFolder; with neither flag the
    /// result is None.
    /// </summary>
    private static SharingPermissions WriteSideEffects(SharingAccessRequest request)
    {
        SharingPermissions permissions = SharingPermissions.None;
        if (request.ReplacesExisting)
            permissions |= SharingPermissions.Delete;
        if (request.CreatesFolders)
            permissions |= SharingPermissions.CreateFolder;
        return permissions;
    }
}
