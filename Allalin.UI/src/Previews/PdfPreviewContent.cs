namespace Allalin.UI.Previews;

/// <summary>
/// A PDF file, opened as a document to read its pages from.
/// </summary>
/// <param name="Document">The open document.</param>
public sealed record PdfPreviewContent(PdfPreviewDocument Document) : FilePreviewContent, IDisposable
{
    /// <summary>
    /// Disposes of the PDF file's resources.
    /// </summary>
    public void Dispose() => Document.Dispose();
}
