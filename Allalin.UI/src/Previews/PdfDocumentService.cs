/*
 * Defines records holding page sizes in points, plus page image bytes with their pixel sizes.
 */
using SkiaSharp;

namespace Allalin.UI.Previews;

public readonly record struct PdfPageSize(double WidthInPoints, double HeightInPoints);
/// <summary>
/// Keeping pixel and point sizes together gives the scale, e.g. 1224 px over 612 pt is 2.
/// </summary>
public sealed record PdfPageImage(
    byte[] Png,
    int    PixelWidth,
    int    PixelHeight,
    double PageWidthInPoints,
    double PageHeightInPoints);
