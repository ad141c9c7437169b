using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using ExcelDataReader;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.CustomContainers;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Mathematics;
using Markdig.Extensions.Tables;
using Markdig.Helpers;
using Markdig.Parsers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using OpenMcdf;
using SkiaSharp;

namespace Allalin.UI.Previews;

/// <summary>A selected file's preview content.</summary>
public abstract record FilePreviewContent;

/// <summary>Plain text lines.</summary>
public sealed record TextPreviewContent(IReadOnlyList<string> Lines) : FilePreviewContent;

/// <summary>Document content as blocks, with an optional page layout.</summary>
public sealed record DocumentPreviewContent(IReadOnlyList<PreviewBlock> Blocks,
    DocumentPageLayout? Layout = null) : FilePreviewContent;

/// <summary>Page size, margins and default font size of the original document, in points.</summary>
public sealed record DocumentPageLayout(double WidthInPoints, double HeightInPoints,
    double TopMarginInPoints, double RightMarginInPoints, double BottomMarginInPoints, double LeftMarginInPoints,
    double DefaultFontSizeInPoints)
{
    /// <summary>
    /// A4 in points (72 per inch), with one-inch margins and an 11-point font.
    /// </summary>
    public static DocumentPageLayout A4 { get; } = new(595.3, 841.9, 72, 72, 72, 72, 11);

    /// <summary>Replaces an out-of-range page size or font size with the A4 default, and margins that leave
    /// too little room for content with 72 points each.</summary>
    public DocumentPageLayout Sanitized()
    {
        // Both sizes must lie strictly between 72 and 5000 points; anything else, including zero
        // or negative, becomes A4.
        var width = WidthInPoints > 72 && WidthInPoints < 5000 ? WidthInPoints : A4.WidthInPoints;
        var height = HeightInPoints > 72 && HeightInPoints < 5000 ? HeightInPoints : A4.HeightInPoints;
        // Negative margins count as zero here and in the result.
        var horizontal = Math.Max(0, LeftMarginInPoints) + Math.Max(0, RightMarginInPoints);
        var vertical = Math.Max(0, TopMarginInPoints) + Math.Max(0, BottomMarginInPoints);
        // Each margin pair must leave over 20% of the page. On A4 width, left 300 plus right 200
        // is 500, above 476.24, so all four margins become 72.
        var containsContent = horizontal < width * 0.8 && vertical < height * 0.8;
        return new(
            width,
            height,
            containsContent ? Math.Max(0, TopMarginInPoints) : 72,
            containsContent ? Math.Max(0, RightMarginInPoints) : 72,
            containsContent ? Math.Max(0, BottomMarginInPoints) : 72,
            containsContent ? Math.Max(0, LeftMarginInPoints) : 72,
            DefaultFontSizeInPoints is >= 4 and <= 72 ? DefaultFontSizeInPoints : A4.DefaultFontSizeInPoints);
    }
}
