namespace Allalin.UI.Previews;

/// <summary>A content reader has met bytes it cannot place, such as a malformed
/// or password-protected file. <see cref="Note"/> is what the user sees.</summary>
public sealed class PreviewUnreadableException : Exception
{
    /// <summary>
    /// The note also becomes the exception's Message.
    /// </summary>
    public PreviewUnreadableException(string note, Exception? innerException = null)
        : base(note, innerException)
    {
        Note = note;
    }

    public string Note { get; }
}
