/*
 * Stores one JSON file per connection in a directory, holding a mount point and an optional
 * process id. Each file is named after the connection Guid in 32-digit "N" form, so All recovers
 * ids from file names and rereads each file through Find. Save writes a sibling temporary file and
 * then moves it over the target. Unreadable, malformed or blank-mount-point files read as absent
 * instead of throwing.
 */
using System.Text.Json;

namespace Allalin.UI.Drives;

public sealed record DriveMountRecord(
    Guid ConnectionId,
    string MountPoint,
    int? ProcessId);

public class DriveMountRecords
{
    private sealed record Stored(string MountPoint, int? ProcessId);

    public DriveMountRecords(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        Directory = directory;
    }

    public string Directory { get; }

    public virtual DriveMountRecord? Find(Guid connectionId)
    {
        var path = PathFor(connectionId);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
            // A file that deserializes to null, such as the JSON literal null, or that has a blank
            // mount point counts as no record.
            return stored is null || string.IsNullOrWhiteSpace(stored.MountPoint)
                ? null
                : new DriveMountRecord(connectionId, stored.MountPoint, stored.ProcessId);
        }
        catch (Exception exception) when (
            exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public virtual IReadOnlyList<DriveMountRecord> All()
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return [];
        }

        return System.IO.Directory.EnumerateFiles(Directory, "*.json")
            .Select(file =>
            {
                // A name not in "N" form, such as a hyphenated Guid, is skipped. The connection id
                // comes from the file name, not from the file's contents.
                var id = Guid.TryParseExact(
                    Path.GetFileNameWithoutExtension(file),
                    "N",
                    out var parsed)
                    ? parsed
                    : (Guid?)null;
                return id is null ? null : Find(id.Value);
            })
            .OfType<DriveMountRecord>()
            .ToArray();
    }

    public virtual void Save(DriveMountRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        System.IO.Directory.CreateDirectory(Directory);
        var path = PathFor(record.ConnectionId);
        // Writing the full text under a temporary name first means the record file is replaced
        // only after the new text has been completely written.
        var temp = path + ".allalin-new";
        File.WriteAllText(temp, JsonSerializer.Serialize(
            new Stored(record.MountPoint, record.ProcessId)));
        File.Move(temp, path, overwrite: true);
    }

    public virtual void Remove(Guid connectionId)
    {
        var path = PathFor(connectionId);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private string PathFor(Guid connectionId)
        => Path.Combine(Directory, $"{connectionId:N}.json");
}
