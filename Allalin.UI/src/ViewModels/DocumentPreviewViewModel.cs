/*
 * Hands a document preview's blocks to the view, taking them from the given content once, when the
 * view-model is built.
 */
namespace Allalin.UI.ViewModels;

using Allalin.UI.Localization;
using Allalin.UI.Previews;

/// <summary>Presents a readable document preview.</summary>
public sealed class DocumentPreviewViewModel : FilePreviewViewModel
{
    public DocumentPreviewViewModel(DocumentPreviewContent content) => Blocks = content.Blocks;
    /// <summary>
    /// Computed on every read, so each use calls Localized.Of again rather than keeping an earlier
    /// result.
    /// </summary>
    public static string DocumentPreviewName => Localized.Of("Document preview");
    public IReadOnlyList<PreviewBlock> Blocks { get; }
}
