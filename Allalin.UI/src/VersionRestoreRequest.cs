namespace Allalin.UI;

/// <summary>What is asked before an earlier version of a file is made its current content.</summary>
/// <param name="Name">The file's name.</param>
/// <param name="Path">Where the file is.</param>
/// <param name="VersionModifiedAt">When the version to restore was written, when the storage says.</param>
/// <param name="PreservesCurrent">Whether the storage keeps the current content as a version of its own.</param>
public sealed record VersionRestoreRequest(string Name, string Path, DateTimeOffset? VersionModifiedAt, bool PreservesCurrent);
