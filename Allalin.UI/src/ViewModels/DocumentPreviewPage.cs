using System.Collections.Generic;
using Allalin.UI.Previews;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One page of a laid out document. The number it shows and the size it occupies are decided
/// later, so the same pages can be shown again without having to be paginated again.
/// </summary>
public sealed record DocumentPreviewPage(
    IReadOnlyList<PreviewBlock> Blocks,
    double ExtraHeight = 0);
