using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.UI.Previews;

namespace Allalin.UI.ViewModels;

// The base of every file preview screen; For picks the one that draws a given content.
public abstract class FilePreviewViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Throws ArgumentOutOfRangeException for a content type no arm matches; a missing logger falls
    /// back to NullLogger.
    /// </summary>
    public static FilePreviewViewModel For(FilePreviewContent content, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        return content switch
        {
            TextPreviewContent text => new TextPreviewViewModel(text),
            // A document with a page layout gets the paged screen, so this arm comes before the plain one
            DocumentPreviewContent { Layout: not null } paged => new PagedDocumentPreviewViewModel(paged),
            DocumentPreviewContent document => new DocumentPreviewViewModel(document),
            SpreadsheetPreviewContent spreadsheet => new SpreadsheetPreviewViewModel(spreadsheet),
            PresentationPreviewContent presentation => new PresentationPreviewViewModel(presentation),
            PdfPreviewContent pdf => new PdfPreviewViewModel(pdf.Document, logger ?? NullLogger.Instance),
            _ => throw new ArgumentOutOfRangeException(nameof(content), content.GetType().Name,
                "No preview draws this content.")
        };
    }

    /// <summary>
    /// Calls Dispose(true) and stops finalization, so subclasses free their resources by overriding
    /// Dispose(bool).
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    protected FilePreviewViewModel()
    {
    }
}
