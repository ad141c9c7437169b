using System.Globalization;
using System.Text;
using Allalin.Providers;

namespace Allalin.UI;

/// <summary>
/// The SSH host keys Allalin trusts, kept in its own file in OpenSSH's <c>known_hosts</c> form: one
/// <c>pattern algorithm key</c> line per trusted key, in the order they were trusted.
/// </summary>
/// <remarks>
/// Every read goes to the file, so a key trusted by one connection is seen by every other at once. A file that
/// cannot be read throws: the caller refuses the connection rather than trusting anything.
/// </remarks>
public sealed class KnownHostsFile : ISshHostKeyVerifier
{
    private readonly object _sync = new();

    public KnownHostsFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = path;
    }

    /// <summary>Where the trusted keys are kept.</summary>
    public string Path { get; }

    /// <summary>Raised, on the thread that made the change, after the trusted keys changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Every trusted key, in the order it was trusted; empty when the file does not exist yet.</summary>
    /// <exception cref="InvalidDataException">A line of the file is not a host key.</exception>
    public IReadOnlyList<SshHostKey> List()
    {
        lock (_sync)
        {
            return Read();
        }
    }

    /// <inheritdoc />
    public SshHostKeyCheck Check(SshHostKey presented)
    {
        ArgumentNullException.ThrowIfNull(presented);
        return SshHostKeyCheck.Evaluate(List(), presented);
    }

    /// <summary>Trusts <paramref name="key"/> for its host and port, beside any key trusted for them already.</summary>
    public void Trust(SshHostKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        Change(keys =>
        {
            if (!keys.Any(known => known.IsFor(key.Host, key.Port) && known.SameKeyAs(key)))
            {
                keys.Add(key);
            }
        });
    }

    /// <summary>Trusts <paramref name="key"/> instead of every key trusted for its host and port until now.</summary>
    public void Replace(SshHostKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        Change(keys =>
        {
            keys.RemoveAll(known => known.IsFor(key.Host, key.Port));
            keys.Add(key);
        });
    }

    /// <summary>Stops trusting <paramref name="key"/> for its host and port.</summary>
    public void Remove(SshHostKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        Change(keys => keys.RemoveAll(known => known.IsFor(key.Host, key.Port) && known.SameKeyAs(key)));
    }

    private void Change(Action<List<SshHostKey>> change)
    {
        lock (_sync)
        {
            var keys = Read().ToList();
            change(keys);
            Write(keys);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private List<SshHostKey> Read()
    {
        var keys = new List<SshHostKey>();
        if (!File.Exists(Path))
        {
            return keys;
        }

        foreach (var line in File.ReadAllLines(Path, Encoding.UTF8))
        {
            var text = line.Trim();
            if (text.Length == 0 || text.StartsWith('#'))
            {
                continue;
            }

            keys.Add(Parse(text));
        }

        return keys;
    }

    private void Write(IEnumerable<SshHostKey> keys)
    {
        var folder = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Written beside the file and moved over it, so a reader never sees half a file.
        var temporary = Path + ".tmp";
        File.WriteAllLines(temporary, keys.Select(key => $"{key.HostPattern} {key.Algorithm} {key.KeyBase64}"), new UTF8Encoding(false));
        File.Move(temporary, Path, overwrite: true);
    }

    private static SshHostKey Parse(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
        {
            throw new InvalidDataException("A line of the trusted SSH hosts file is not a host key.");
        }

        var pattern = parts[0];
        var host = pattern;
        var port = SshHostKey.DefaultPort;
        // "[host]:port" for any port but 22.
        if (pattern.StartsWith('['))
        {
            var end = pattern.IndexOf("]:", StringComparison.Ordinal);
            if (end < 0 || !int.TryParse(pattern.AsSpan(end + 2), NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                throw new InvalidDataException("A line of the trusted SSH hosts file names no usable port.");
            }

            host = pattern[1..end];
        }

        try
        {
            return SshHostKey.FromBase64(host, port, parts[1], parts[2]);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("A line of the trusted SSH hosts file is not a host key.", exception);
        }
    }
}
