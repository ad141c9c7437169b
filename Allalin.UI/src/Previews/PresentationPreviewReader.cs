/*
 * Turns a presentation's bytes into a slide-by-slide preview, read through the Open XML SDK
 * without edits. Read resolves the slide size, then gives each slide its own SlideReader, which
 * walks the shape tree. The reader collects text shapes, pictures and tables as elements placed in
 * EMU and clipped to the slide, and keeps the slide's first title. Nested groups are handled by
 * composing Mapping values. Placeholders without geometry borrow it from the layout, then the
 * master, then a default frame. One PictureBudget is shared by every slide, so picture bytes are
 * capped across the whole deck.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Extents = DocumentFormat.OpenXml.Drawing.Extents;
using GraphicFrame = DocumentFormat.OpenXml.Presentation.GraphicFrame;
using GroupShape = DocumentFormat.OpenXml.Presentation.GroupShape;
using Offset = DocumentFormat.OpenXml.Drawing.Offset;
using Picture = DocumentFormat.OpenXml.Presentation.Picture;
using Shape = DocumentFormat.OpenXml.Presentation.Shape;
using TextBody = DocumentFormat.OpenXml.Presentation.TextBody;

namespace Allalin.UI.Previews;

internal static class PresentationPreviewReader
{
  /// <summary>
  /// Only the first this many slides are read; a truncation note is attached when the deck has
  /// more.
  /// </summary>
  public const int MaximumSlides = 300;
  /// <summary>
  /// Per-picture cap of 8 MiB; a larger picture is dropped rather than cut.
  /// </summary>
  public const long MaximumPictureBytes = 8L * 1024 * 1024;
  /// <summary>
  /// Deck-wide cap of 48 MiB, drawn down by each accepted picture.
  /// </summary>
  public const long MaximumPictureBytesInAll = 48L * 1024 * 1024;

  /// <summary>
  /// The EMU size the slides are drawn to when the deck declares none.
  /// 4:3, 9144000 x 6858000 EMU, 10 x 7.5 in, 720 x 540 pt.
  /// </summary>
  public const long DefaultSlideWidth = 9144000L;
  public const long DefaultSlideHeight = 6858000L;

  /// <summary>
  /// Image content types the preview can show, compared case-insensitively; pictures of any other
  /// type are skipped.
  /// </summary>
  private static readonly HashSet<string> DecodablePictures = new(StringComparer.OrdinalIgnoreCase)
  {
    "image/png",
    "image/jpeg",
    "image/jpg",
    "image/gif",
    "image/bmp",
    "image/webp"
  };

  public static FilePreviewRead Read(byte[] bytes, CancellationToken cancellationToken)
  {
    using var memory = new MemoryStream(bytes, writable: false);
    using var document = PresentationDocument.Open(memory, isEditable: false);

    PresentationPart? presentationPart = document.PresentationPart;
    // Null when the package has no presentation part or no slide list; both cases are reported as
    // unreadable rather than empty.
    List<SlideId>? slideIds = presentationPart?.Presentation?.SlideIdList?.Elements<SlideId>().ToList();

    if (presentationPart is null || slideIds is null)
    {
      return FilePreviewRead.None(FilePreviewFormats.UnreadableText);
    }

    if (slideIds.Count == 0)
    {
      return FilePreviewRead.None(FilePreviewFormats.EmptyText);
    }

    SlideSize? slideSize = presentationPart.Presentation.SlideSize;
    // A missing, zero or negative size falls back to the 4:3 default, so later divisions and
    // clamps always see positive bounds.
    long width = slideSize?.Cx?.Value is > 0 ? slideSize.Cx.Value : DefaultSlideWidth;
    long height = slideSize?.Cy?.Value is > 0 ? slideSize.Cy.Value : DefaultSlideHeight;

    // Created once here and passed to every SlideReader, so the picture cap spans slides.
    var budget = new PictureBudget();
    var slides = new List<PresentationPreviewSlide>();

    foreach (SlideId slideId in slideIds.Take(MaximumSlides))
    {
      // Checked once per slide, so cancellation takes effect between slides, not inside one.
      cancellationToken.ThrowIfCancellationRequested();

      // Slide ids with no relationship, or whose target is not a slide part, are skipped without a
      // placeholder entry.
      if (slideId.RelationshipId?.Value is not { } relationshipId)
      {
        continue;
      }

      if (presentationPart.GetPartById(relationshipId) is not SlidePart slidePart)
      {
        continue;
      }

      // Numbering comes from slides already added, so skipped ids leave no gaps: if the second id
      // is skipped, the third slide read is numbered 2.
      slides.Add(new SlideReader(slidePart, width, height, budget).Read(slides.Count + 1));
    }

    return FilePreviewRead.Of(
      new PresentationPreviewContent(slides, width, height),
      slideIds.Count > MaximumSlides ? FilePreviewFormats.SlidesTruncatedText(MaximumSlides) : null);
  }

  /// <summary>
  /// The remaining byte budget for embedded pictures across the whole
  /// presentation, not per slide: a deck can repeat one image on every slide.
  /// </summary>
  private sealed class PictureBudget
  {
    /// <summary>
    /// Lowered only after a picture has been fully read within the limit.
    /// </summary>
    public long Remaining { get; set; } = MaximumPictureBytesInAll;
  }

  /// <summary>Position and size in EMU, in the presentation's own space.</summary>
  private readonly record struct Frame(long X, long Y, long Width, long Height);

  /// <summary>
  /// Moves a child coordinate space (a group's interior) into the
  /// presentation's drawing space. Identity at the slide root.
  /// </summary>
  private readonly record struct Mapping(double OffsetX, double OffsetY, double ScaleX, double ScaleY, long ChildX, long ChildY)
  {
    public static Mapping Identity { get; } = new(0, 0, 1, 1, 0, 0);

    /// <summary>
    /// Example: offset (1000, 0), child origin (500, 0), scale 2; a child frame at X 700, width 100
    /// becomes X 1000 + 200 * 2 = 1400, width 200. The casts truncate toward zero.
    /// </summary>
    public Frame Apply(Frame frame) =>
      new(
        (long)(OffsetX + (frame.X - ChildX) * ScaleX),
        (long)(OffsetY + (frame.Y - ChildY) * ScaleY),
        (long)(frame.Width * ScaleX),
        (long)(frame.Height * ScaleY));
  }

  /// <summary>
  /// Holds per-slide state that Read fills in, so each instance serves one slide and one call to
  /// Read.
  /// </summary>
  private sealed class SlideReader(SlidePart part, long slideWidth, long slideHeight, PictureBudget budget)
  {
    private readonly List<SlideElement> _elements = [];
    private string? _title;

    /// <summary>
    /// A title that is missing or only whitespace is passed on as null.
    /// </summary>
    public PresentationPreviewSlide Read(int number)
    {
      ShapeTree? tree = part.Slide?.CommonSlideData?.ShapeTree;

      if (tree is not null)
      {
        Walk(tree, Mapping.Identity);
      }

      return new PresentationPreviewSlide(number, string.IsNullOrWhiteSpace(_title) ? null : _title, _elements);
    }

    /// <summary>
    /// Only shapes, pictures, graphic frames holding a table, and groups produce output; every
    /// other child element is ignored.
    /// </summary>
    private void Walk(OpenXmlElement container, Mapping mapping)
    {
      foreach (OpenXmlElement child in container.ChildElements)
      {
        switch (child)
        {
          case Shape shape:
            AddShape(shape, mapping);
            break;

          case Picture picture:
            AddPicture(picture, mapping);
            break;

          case GraphicFrame { } graphicFrame:
            // Graphic frames holding no table are skipped.
            if (graphicFrame.Descendants<Table>().FirstOrDefault() is not { } table)
            {
              break;
            }
            AddTable(graphicFrame, table, mapping);
            break;

          case GroupShape group:
            Walk(group, Compose(mapping, group.GroupShapeProperties?.TransformGroup));
            break;
        }
      }
    }

    /// <summary>
    /// Maps a child space through the enclosing group's transform so it lands
    /// at the group's own place; which is itself mapped onward, so nested
    /// groups compose to any depth.
    /// </summary>
    private static Mapping Compose(Mapping outer, TransformGroup? transform)
    {
      // If any of the four transform parts is missing, the group's children are placed with the
      // outer mapping unchanged.
      if (transform?.Offset is not { } offset
        || transform.Extents is not { } extents
        || transform.ChildOffset is not { } childOffset
        || transform.ChildExtents is not { } childExtents)
      {
        return outer;
      }

      // Scale is the group's extent over its child extent; a missing or zero child extent gives 1.
      // Example: extent 2000 over child extent 1000 gives 2.
      double scaleX = childExtents.Cx?.Value is long childWidth && childWidth > 0 ? (double)(extents.Cx?.Value ?? childWidth) / childWidth : 1;
      double scaleY = childExtents.Cy?.Value is long childHeight && childHeight > 0 ? (double)(extents.Cy?.Value ?? childHeight) / childHeight : 1;

      // The group's own offset is in the outer space, so it is mapped outward first and becomes
      // the new origin; the scales multiply, which composes nested groups.
      Frame framePosition = outer.Apply(new Frame(offset.X?.Value ?? 0, offset.Y?.Value ?? 0, 0, 0));

      return new Mapping(
        framePosition.X,
        framePosition.Y,
        outer.ScaleX * scaleX,
        outer.ScaleY * scaleY,
        childOffset.X?.Value ?? 0,
        childOffset.Y?.Value ?? 0);
    }

    /// <summary>
    /// Shapes without a text body add nothing.
    /// </summary>
    private void AddShape(Shape shape, Mapping mapping)
    {
      TextBody? textBody = shape.TextBody;

      if (textBody is null)
      {
        return;
      }

      PlaceholderShape? placeholder = shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape;
      bool isTitle = IsTitle(placeholder?.Type?.Value);

      // Non-title placeholders other than the unbulleted kinds get a default bullet on paragraphs
      // that declare none.
      bool controlsThemselves = placeholder is not null
        && !isTitle
        && !IsUnbulleted(placeholder.Type?.Value);

      // Own geometry wins, then geometry inherited from the layout or master, then the default
      // frame.
      Frame frame = FrameOf(shape.ShapeProperties?.Transform2D)
        ?? InheritedFrame(placeholder)
        ?? DefaultFrame(isTitle);

      var blocks = new List<PreviewBlock>();

      foreach (Paragraph paragraph in textBody.Elements<Paragraph>())
      {
        IReadOnlyList<PreviewSpan> spans = Spans(paragraph);
        int level = paragraph.ParagraphProperties?.Level?.Value ?? 0;

        // Every non-empty title paragraph becomes a level-1 heading, and empty title paragraphs
        // are dropped.
        if (isTitle)
        {
          if (spans.Count > 0)
          {
            blocks.Add(new PreviewBlock(PreviewBlockKind.Heading, spans, 1));
          }

          continue;
        }

        // Precedence: an explicit no-bullet, then a character bullet, then auto-numbering, then
        // the placeholder's default bullet. The number counts all list items so far, so after two
        // list items an auto-numbered paragraph gets "3.".
        string? marker = paragraph.ParagraphProperties?.GetFirstChild<NoBullet>() is not null
          ? null
          : paragraph.ParagraphProperties?.GetFirstChild<CharacterBullet>()?.Char?.Value is { Length: > 0 } explicitMarker
            ? explicitMarker
            : paragraph.ParagraphProperties?.GetFirstChild<AutoNumberedBullet>() is not null
              ? $"{blocks.Count(block => block.Kind == PreviewBlockKind.ListItem) + 1}."
              : controlsThemselves ? "•" : null;

        // An empty paragraph is kept as a blank separator even when it would have had a bullet.
        blocks.Add(spans.Count == 0
          ? PreviewBlock.Paragraph(string.Empty)
          : marker is null
            ? new PreviewBlock(PreviewBlockKind.Paragraph, spans, level)
            : new PreviewBlock(PreviewBlockKind.ListItem, spans, level, marker));
      }

      // Trailing blanks are trimmed, and a shape left with no blocks is not added.
      while (blocks.Count > 0
        && blocks[^1].Kind == PreviewBlockKind.Paragraph
        && blocks[^1].PlainText.Length == 0)
      {
        blocks.RemoveAt(blocks.Count - 1);
      }

      if (blocks.Count == 0)
      {
        return;
      }

      // The first title shape on the slide sets the title; its heading blocks are joined with
      // spaces.
      if (isTitle && _title is null)
      {
        _title = string.Join(" ", blocks.Select(block => block.PlainText.Trim()));
      }

      // The mapping is applied after the frame is chosen, so inherited and default frames are
      // moved by enclosing groups too.
      Add(mapping.Apply(frame), blocks, picture: null);
    }

    private void AddPicture(Picture picture, Mapping mapping)
    {
      // Skipped when there is no offset, no embedded relationship, no image part, or an
      // undecodable type.
      if (FrameOf(picture.ShapeProperties?.Transform2D) is not { } frame
        || picture.BlipFill?.Blip?.Embed?.Value is not { } relationshipId
        || part.GetPartById(relationshipId) is not ImagePart imagePart
        || !DecodablePictures.Contains(imagePart.ContentType))
      {
        return;
      }

      using Stream source = imagePart.GetStream(FileMode.Open, FileAccess.Read);
      using var buffer = new MemoryStream();
      // The smaller of the per-picture cap and what is left of the deck budget; with 3 MiB left, a
      // 5 MiB picture is dropped.
      long limit = Math.Min(MaximumPictureBytes, budget.Remaining);
      byte[] chunk = new byte[80 * 1024];
      int read;

      // Reads in 80 KiB chunks and stops as soon as the limit would be passed, so an oversized
      // picture is never fully buffered and charges nothing.
      while ((read = source.Read(chunk, 0, chunk.Length)) > 0)
      {
        if (buffer.Length + read > limit)
        {
          return;
        }

        buffer.Write(chunk, 0, read);
      }

      budget.Remaining -= buffer.Length;
      Add(mapping.Apply(frame), [], buffer.ToArray());
    }

    private void AddTable(GraphicFrame graphicFrame, Table table, Mapping mapping)
    {
      Offset? offset = graphicFrame.Transform?.Offset;
      Extents? extents = graphicFrame.Transform?.Extents;

      // Without an offset the table takes the default body frame; without extents it is half the
      // slide wide with zero height, which Add keeps.
      Frame frame = offset?.X?.Value is { } offsetX && offset.Y?.Value is { } offsetY
        ? new Frame(offsetX, offsetY, extents?.Cx?.Value ?? slideWidth / 2, extents?.Cy?.Value ?? 0)
        : DefaultFrame(isTitle: false);

      var rows = new List<IReadOnlyList<string>>();
      // Each row becomes its cell texts, and a cell's paragraphs are joined by newlines.
      rows.AddRange(table.Elements<TableRow>()
        .Select(row => (IReadOnlyList<string>)row.Elements<TableCell>()
          .Select(cell => string.Join("\n", cell.TextBody?.Elements<Paragraph>().Select(PlainText) ?? []))
          .ToList()));

      Add(mapping.Apply(frame), [PreviewBlock.Table(rows)], picture: null);
    }

    private void Add(Frame frame, IReadOnlyList<PreviewBlock> blocks, byte[]? picture)
    {
      // Clamps each element to the slide: the origin into the slide, then width and height to the
      // part of it that lies on the slide. An element whose width, or declared height, clamps to
      // zero is dropped, since nothing of it is on the slide.
      long x = Math.Clamp(frame.X, 0, slideWidth);
      // Example: X -100 with width 500 gives x 0 and width 400.
      long y = Math.Clamp(frame.Y, 0, slideHeight);
      long width = Math.Clamp(frame.X + frame.Width, 0, slideWidth) - x;
      long height = Math.Clamp(frame.Y + frame.Height, 0, slideHeight) - y;

      if (width <= 0 || (height <= 0 && frame.Height > 0))
      {
        return;
      }

      _elements.Add(new SlideElement(x, y, width, height, blocks, picture));
    }

    /// <summary>
    /// PowerPoint does not store the geometry a placeholder inherits on the
    /// slide. A layout that moves the title would otherwise draw it at the
    /// default place.
    /// </summary>
    private Frame? InheritedFrame(PlaceholderShape? placeholder)
    {
      // Shapes that are not placeholders inherit nothing.
      if (placeholder is null)
      {
        return null;
      }

      SlideLayoutPart? layout = part.SlideLayoutPart;

      // The layout is searched by index and then by type family; the master is searched by family
      // only.
      return FrameOf(Matching(layout?.SlideLayout?.CommonSlideData?.ShapeTree, placeholder, byIndex: true))
        ?? FrameOf(Matching(layout?.SlideMasterPart?.SlideMaster?.CommonSlideData?.ShapeTree, placeholder, byIndex: false));
    }

    private static Transform2D? Matching(OpenXmlElement? tree, PlaceholderShape wanted, bool byIndex)
    {
      if (tree is null)
      {
        return null;
      }

      // Placeholder shapes in document order; the first match wins.
      List<(Shape Shape, PlaceholderShape? Placeholder)> placeholders = tree.Descendants<Shape>()
        .Select(shape => (Shape: shape, Placeholder: shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape))
        .Where(entry => entry.Placeholder is not null)
        .ToList();

      // When the index matches, that shape's transform is returned even if null, and the layout's
      // family match is not tried; the master is searched next.
      if (byIndex && wanted.Index?.Value is { } index)
      {
        Shape? byId = placeholders.FirstOrDefault(entry => entry.Placeholder!.Index?.Value == index).Shape;

        if (byId is not null)
        {
          return byId.ShapeProperties?.Transform2D;
        }
      }

      string family = Family(wanted.Type?.Value);

      return placeholders.FirstOrDefault(entry => Family(entry.Placeholder!.Type?.Value) == family)
        .Shape?.ShapeProperties?.Transform2D;
    }

    /// <summary>
    /// A missing type, object and body all count as body, and both title kinds as title; any other
    /// type is its own family by its string form.
    /// </summary>
    private static string Family(PlaceholderValues? type) =>
      type is null
        || type == PlaceholderValues.Object
        || type == PlaceholderValues.Body ? "body"
        : IsTitle(type) ? "title"
        : type.Value.ToString() ?? "other";

    /// <summary>
    /// Where a placeholder with no geometry of its own is conventionally
    /// drawn: the title high, everything else in the middle of the slide.
    /// </summary>
    private Frame DefaultFrame(bool isTitle) =>
      isTitle
        ? new Frame(slideWidth / 20, slideHeight / 20, slideWidth * 9 / 10, slideHeight / 6)
        : new Frame(slideWidth / 20, slideHeight / 4, slideWidth * 9 / 10, slideHeight * 2 / 3);

    /// <summary>
    /// Both offset coordinates are required; missing extents give zero width and height.
    /// </summary>
    private static Frame? FrameOf(Transform2D? transform) =>
      transform?.Offset?.X?.Value is { } x
      && transform.Offset.Y?.Value is { } y
        ? new Frame(x, y, transform.Extents?.Cx?.Value ?? 0, transform.Extents?.Cy?.Value ?? 0)
        : null;

    private static bool IsTitle(PlaceholderValues? type) =>
      type == PlaceholderValues.Title
      || type == PlaceholderValues.CenteredTitle;

    /// <summary>
    /// Subtitle, date, footer, slide number and header placeholders are not
    /// bulleted even when no level is declared.
    /// </summary>
    private static bool IsUnbulleted(PlaceholderValues? type) =>
      type == PlaceholderValues.SubTitle
      || type == PlaceholderValues.DateAndTime
      || type == PlaceholderValues.Footer
      || type == PlaceholderValues.SlideNumber
      || type == PlaceholderValues.Header;
  }

  /// <summary>
  /// Breaks inside the paragraph stay as newlines; only the ends are trimmed.
  /// </summary>
  private static string PlainText(Paragraph paragraph) =>
    string.Concat(Spans(paragraph).Select(span => span.Text)).Trim();

  /// <summary>
  /// Text runs, fields and line breaks are collected; paragraph and end properties and any other
  /// children are ignored.
  /// </summary>
  private static IReadOnlyList<PreviewSpan> Spans(Paragraph paragraph)
  {
    var spans = new List<PreviewSpan>();

    foreach (OpenXmlElement child in paragraph.ChildElements)
    {
      switch (child)
      {
        case Run run:
          PreviewSpans.Append(spans, run.Text?.Text ?? string.Empty, StyleOf(run.RunProperties));
          break;

        case Field field:
          PreviewSpans.Append(spans, field.Text?.Text ?? string.Empty, StyleOf(field.RunProperties));
          break;

        case Break:
          PreviewSpans.Append(spans, "\n", PreviewSpanStyle.None);
          break;
      }
    }

    return spans;
  }

  /// <summary>
  /// Flags are combined; any underline or strike kind other than none turns its flag on.
  /// </summary>
  private static PreviewSpanStyle StyleOf(TextCharacterPropertiesType? properties)
  {
    PreviewSpanStyle style = PreviewSpanStyle.None;

    if (properties?.Bold?.Value == true)
    {
      style |= PreviewSpanStyle.Bold;
    }

    if (properties?.Italic?.Value == true)
    {
      style |= PreviewSpanStyle.Italic;
    }

    if (properties?.Underline?.Value is { } underline && underline != TextUnderlineValues.None)
    {
      style |= PreviewSpanStyle.Underline;
    }

    if (properties?.Strike?.Value is { } strike && strike != TextStrikeValues.NoStrike)
    {
      style |= PreviewSpanStyle.Strikethrough;
    }

    return style;
  }
}
