namespace Allalin.UI;

/// <summary>
/// One file found inside a folder drop, without reading a single byte of it: its disk path,
/// the path it should hold once the folder lands, and how big it is.
/// </summary>
internal sealed record DiscoveredLocalFile(string LocalPath, string RelativePath, long SizeInBytes);
