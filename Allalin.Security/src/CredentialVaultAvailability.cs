namespace Allalin.Security;

/// <summary>
/// The outcome of probing the operating system's credential vault: whether one is
/// reachable on this system, with the reason when it is not.
/// </summary>
/// <remarks>
/// Produced by <see cref="CredentialVaultProbe.Probe()"/>. This class only carries a
/// probe result, so it has nothing to check for the platform — the probe does that, and
/// reports the result here.
/// </remarks>
public sealed class CredentialVaultAvailability
{
    /// <summary>
    /// Private: instances come only from Available and Unavailable, so the flag and the reason
    /// always agree.
    /// </summary>
    private CredentialVaultAvailability(bool isAvailable, string? unavailableReason)
    {
        IsAvailable = isAvailable;
        UnavailableReason = unavailableReason;
    }

    /// <summary>Whether the OS credential vault is reachable on this system.</summary>
    public bool IsAvailable { get; }

    /// <summary>
    /// Why Allalin must fall back to the encrypted file, or <see langword="null"/> when
    /// <see cref="IsAvailable"/> is <see langword="true"/>. It is the platform's own answer,
    /// suitable for showing to the person.
    /// </summary>
    public string? UnavailableReason { get; }

    /// <summary>The vault is reachable; nothing was found to fall back for.</summary>
    public static CredentialVaultAvailability Available() => Present;

    /// <summary>
    /// The vault is not reachable, and <paramref name="reason"/> is what falling back to Allalin's
    /// encrypted file store will tell the person.
    /// </summary>
    public static CredentialVaultAvailability Unavailable(string reason)
    {
        // Refusing a blank reason keeps UnavailableReason non-null whenever IsAvailable is false,
        // so there is always something to tell the person.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new(isAvailable: false, reason);
    }

    /// <summary>
    /// Every Available() call returns this one instance. Static fields are initialized before any
    /// static member is used.
    /// </summary>
    private static readonly CredentialVaultAvailability Present = new(isAvailable: true, unavailableReason: null);

    /// <summary>Names the vault's availability and, when there is none, why.</summary>
    public override string ToString() => IsAvailable
        ? "The OS-native credential vault is available."
        : $"The OS-native credential vault is not available: {UnavailableReason}";
}
