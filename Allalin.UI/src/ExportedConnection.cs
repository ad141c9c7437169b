namespace Allalin.UI;

using System.Collections.Generic;
using Allalin.Core;

/// <summary>
/// One exported Connection: its name, its workspace, its provider and root, whether it is
/// mounted as a drive, and its provider's settings - secrets included.
/// </summary>
public sealed record ExportedConnection(
    string Name,
    string Workspace,
    ProviderType Provider,
    string RootPath,
    bool MountAsDrive,
    IReadOnlyDictionary<string, string> Settings);
