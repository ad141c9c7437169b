namespace Allalin.UI;

/// <summary>
///     What a conflict resolution modal shows for one of the two files a conflict is between.
/// </summary>
public sealed class ConflictPreview
{
    /// <summary>
    /// Exactly one of the two is set, because Image and None are the only ways to build one.
    /// </summary>
    private ConflictPreview(byte[]? imageBytes, string? unavailableReason)
    {
        ImageBytes = imageBytes;
        UnavailableReason = unavailableReason;
    }

    /// <summary>
    ///     The image to show, or <see langword="null" /> when there is none.
    /// </summary>
    public byte[]? ImageBytes { get; }

    /// <summary>
    ///     Why there is no image, for the modal to say in place of one.
    /// </summary>
    public string? UnavailableReason { get; }

    /// <summary>
    ///     Whether <see cref="ImageBytes" /> carries an image to show.
    /// </summary>
    public bool HasImage => ImageBytes is not null;

    /// <summary>
    ///     A preview carrying an image.
    /// </summary>
    public static ConflictPreview Image(byte[] imageBytes)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        // An empty array would make HasImage true with nothing to draw, so it is refused outright.
        if (imageBytes.Length == 0)
            throw new ArgumentException("A preview cannot be built from no bytes at all.", nameof(imageBytes));

        return new ConflictPreview(imageBytes, unavailableReason: null);
    }

    /// <summary>
    ///     A preview that could not be produced, and why.
    /// </summary>
    public static ConflictPreview None(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        return new ConflictPreview(imageBytes: null, reason.Trim());
    }

    public override string ToString()
        => HasImage
            ? $"ConflictPreview {{ Bytes = {ImageBytes!.Length} }}"
            : "ConflictPreview { None = " + UnavailableReason + " }";
}
