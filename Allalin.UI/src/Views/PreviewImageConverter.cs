using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace Allalin.UI.Views;

/// <summary>Turns a conflict preview's bytes into an Avalonia bitmap for its <c>Image</c>.</summary>
/// <remarks>
/// A pure value converter. The bitmap is not decoded to a fixed size: Avalonia
/// scales it to its pane.
/// </remarks>
public sealed class PreviewImageConverter : IValueConverter
{
    public static PreviewImageConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, a non-byte value or an empty array all yield no image without trying to decode.
        if (value is not byte[] bytes || bytes.Length <= 0)
        {
            return null;
        }
        try
        {
            // The stream is read-only and disposed after construction, so the bitmap must be fully
            // decoded from it by then.
            using var stream = new MemoryStream(bytes, writable: false);
            return new Bitmap(stream);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A format the bitmap decoder refuses (an SVG, a corrupt file) is not a
            // UI failure: it simply yields no image.
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("A conflict preview is display only, so an image never converts back.");
}
