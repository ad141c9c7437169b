using System.Text;

namespace Allalin.Core;

/// <summary>
/// A DNS name as its labels. Names compare without regard to ASCII case, as DNS does (RFC 6762 §16),
/// and a label may hold any text, dots and spaces included, as DNS-SD instance names do.
/// </summary>
internal sealed class MdnsName : IEquatable<MdnsName>
{
    /// <summary>The most octets one label may have.</summary>
    public const int MaxLabelBytes = 63;

    /// <summary>The most octets a whole name may take on the wire, length bytes and root included.</summary>
    public const int MaxWireBytes = 255;

    private readonly string[] _labels;

    /// <exception cref="ArgumentException">A label is empty or too long, or the name is too long.</exception>
    public MdnsName(IEnumerable<string> labels)
    {
        ArgumentNullException.ThrowIfNull(labels);
        _labels = [.. labels];
        var wireBytes = 1;
        foreach (var label in _labels)
        {
            var bytes = label is null ? 0 : Encoding.UTF8.GetByteCount(label);
            if (bytes is 0 or > MaxLabelBytes)
                throw new ArgumentException($"A label must be 1 to {MaxLabelBytes} octets.", nameof(labels));
            wireBytes += bytes + 1;
        }

        if (wireBytes > MaxWireBytes)
            throw new ArgumentException($"A name must be at most {MaxWireBytes} octets.", nameof(labels));
    }

    public IReadOnlyList<string> Labels => _labels;

    /// <summary>Reads a dotted name such as <c>_allalin._tcp.local</c>; a trailing dot is the root and is dropped.</summary>
    public static MdnsName Parse(string dotted)
    {
        ArgumentNullException.ThrowIfNull(dotted);
        var trimmed = dotted.EndsWith('.') ? dotted[..^1] : dotted;
        return new MdnsName(trimmed.Length == 0 ? [] : trimmed.Split('.'));
    }

    /// <summary>This name with <paramref name="label"/> in front, e.g. an instance label before its service type.</summary>
    public MdnsName Prepend(string label) => new([label, .. _labels]);

    /// <summary>Whether this name is <paramref name="parent"/> with exactly one more label in front.</summary>
    public bool IsChildOf(MdnsName parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        if (_labels.Length != parent._labels.Length + 1)
            return false;
        for (var i = 0; i < parent._labels.Length; i++)
        {
            if (!string.Equals(_labels[i + 1], parent._labels[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    public bool Equals(MdnsName? other) =>
        other is not null && _labels.AsSpan().SequenceEqual(other._labels, StringComparer.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => Equals(obj as MdnsName);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var label in _labels)
            hash.Add(label, StringComparer.OrdinalIgnoreCase);
        return hash.ToHashCode();
    }

    public override string ToString() => string.Join('.', _labels) + ".";
}
