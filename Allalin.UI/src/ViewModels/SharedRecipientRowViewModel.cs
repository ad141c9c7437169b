namespace Allalin.UI.ViewModels;

/// <summary>
/// One row of a resource's recipients list, derived from a <see cref="SharedRecipient"/>.
/// </summary>
/// <remarks>
/// A recipient is shown as a device name, a permission, a status, and a last use.
/// The resource kind is fixed at construction and decides how the row's state reads.
/// </remarks>
public sealed class SharedRecipientRowViewModel
{
    /// <summary>
    /// Only the recipient and the kind are kept, and every text property reads them again on each
    /// access, so a row shows the recipient's current values rather than a snapshot from
    /// construction.
    /// </summary>
    private readonly SharedRecipient _recipient;
    private readonly SharedResourceKind _kind;
    /// <summary>
    /// Null is allowed here and is passed through unchanged to LastUsedFor for relative times.
    /// </summary>
    private readonly TimeProvider? _clock;

    /// <summary>
    /// The clock defaults to null rather than TimeProvider.System, so a caller can leave it out.
    /// </summary>
    public SharedRecipientRowViewModel(
        SharedRecipient recipient,
        SharedResourceKind kind,
        TimeProvider? clock = null)
    {
        // Every property reads through the recipient, so a null one is rejected here rather than
        // on first binding.
        ArgumentNullException.ThrowIfNull(recipient);
        _recipient = recipient;
        // The kind is never reassigned, so StatusText and ShowsConnectionCount keep one reading
        // for the row's life.
        _kind = kind;
        _clock = clock;
    }

    /// <summary>Gets the recipient's device.</summary>
    public Guid DeviceId => _recipient.DeviceId;

    /// <summary>Gets the recipient's device name.</summary>
    public string DeviceName => _recipient.DeviceName;

    /// <summary>Gets the underlying recipient state.</summary>
    public SharedRecipientStatus Status => _recipient.Status;

    /// <summary>Gets the access the share grants this recipient.</summary>
    public string AccessText => SharingText.AccessDescriptionFor(_recipient.Permissions);

    /// <summary>Gets the recipient's state, named with the resource's word.</summary>
    public string StatusText => SharedResourcesText.StatusText(_recipient.Status, _kind, _recipient.ConnectionCount);

    /// <summary>Gets a value indicating whether the row sits in the NeedsAttention group.</summary>
    public bool NeedsAttention => _recipient.Status is SharedRecipientStatus.Waiting
        or SharedRecipientStatus.Expired;

    /// <summary>Gets a value indicating whether the recipient has live connections to show.</summary>
    /// <remarks>Only ever true for a Workspace recipient.</remarks>
    public bool ShowsConnectionCount => _kind == SharedResourceKind.Workspace;

    /// <summary>Gets the number of live connections the recipient has to the workspace.</summary>
    public string ConnectionCountText => SharedResourcesText.ConnectionCountFor(_recipient.ConnectionCount);

    /// <summary>Gets a value indicating whether the recipient holds a live open right now.</summary>
    public bool IsInUse => _recipient.InUse;

    /// <summary>Gets the recipient's own last use, or <see cref="SharedResourcesText.NeverUsedText"/>.</summary>
    /// <remarks>
    /// Never falls back to the share's creation time: a recipient with no recorded use
    /// reads as never used.
    /// </remarks>
    public string UseText => _recipient is { InUse: true } ? SharedResourcesText.InUseText
        : _recipient.LastAccessedAt is { } used ? SharedResourcesText.LastUsedFor(used, _clock)
        : SharedResourcesText.NeverUsedText;

    /// <summary>Gets the last use to the minute, or <see cref="UseText"/> when there is none.</summary>
    public string UseExactText => _recipient.LastAccessedAt is { } used
        ? TimestampText.Exact(used)
        : UseText;

    /// <summary>Gets the row read aloud as a whole.</summary>
    public string AccessibleName => SharedResourcesText.RecipientNameFor(DeviceName, AccessText, StatusText, UseText);
}
