namespace Allalin.UI;

/// <summary>A file queued for an upload to start once connected.</summary>
internal sealed record PendingUpload(string LocalPath, string Name, string DestinationPath);
