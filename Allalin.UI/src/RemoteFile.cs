namespace Allalin.UI;

/// <summary>One file found by a <see cref="RemoteFolderWalk"/>.</summary>
/// <param name="Path">Where it is on the connection.</param>
/// <param name="RelativePath">Where it is within the folder that was read.</param>
public sealed record RemoteFile(string Path, string RelativePath, long? SizeInBytes, DateTimeOffset? LastModifiedAt);
