using System.Text;

namespace Allalin.Security;

/// <summary>
/// A device this one trusts after pairing: its public identity, the name it gave, and when the
/// two were paired.
/// </summary>
public sealed class TrustedDevice
{
    internal TrustedDevice(DevicePublicIdentity identity, string name, DateTimeOffset pairedAt)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(name);
        Identity = identity;
        Name = name;
        PairedAt = pairedAt;
    }

    /// <summary>The identity pinned at pairing, or the rotation of it the device later proved.</summary>
    public DevicePublicIdentity Identity { get; }

    public Guid DeviceId => Identity.DeviceId;

    /// <summary>The name the device announced, cleaned; empty when it announced none.</summary>
    public string Name { get; }

    public DateTimeOffset PairedAt { get; }

    /// <summary>The fingerprint of the device's signing key, to compare by hand.</summary>
    public string Fingerprint => Identity.Fingerprint;

    /// <summary>The same pairing under a newer identity of the same device.</summary>
    internal TrustedDevice WithIdentity(DevicePublicIdentity identity) => new(identity, Name, PairedAt);

    /// <summary>
    /// A name as it is shown: control, format and white-space characters become single spaces,
    /// the ends are trimmed, and a broken character becomes the replacement character.
    /// </summary>
    public static string CleanName(string? name)
    {
        var cleaned = new StringBuilder(name?.Length ?? 0);
        // Starting true drops leading separators; each run of them becomes one space.
        var separated = true;
        foreach (var rune in (name ?? string.Empty).EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune)
                || Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.Format)
            {
                if (!separated)
                {
                    cleaned.Append(' ');
                    separated = true;
                }

                continue;
            }

            cleaned.Append(rune.ToString());
            separated = false;
        }

        return cleaned.ToString().TrimEnd();
    }

    public override string ToString() => DevicePublicIdentity.RedactedText;
}
