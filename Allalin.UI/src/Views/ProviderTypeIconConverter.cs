using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Allalin.Core;

namespace Allalin.UI.Views;

/// <summary>Turns a row's provider type into the icon drawn beside its name.</summary>
/// <remarks>
/// A pure value converter. A value that is not a provider type falls back to a
/// generic storage shape.
/// </remarks>
public sealed class ProviderTypeIconConverter : IValueConverter
{
    public static ProviderTypeIconConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any value that is not a ProviderType, including null, takes the generic shape drawn
        // inline here rather than a lookup.
        var data = value is ProviderType type
            ? StorageIcons.PathDataFor(type)
            : "M8 2 C11.9 2 14 3 14 4.2 V11.8 C14 13 11.9 14 8 14 C4.1 14 2 13 2 11.8 V4.2 C2 3 4.1 2 8 2 Z";
        // Every result passes through StorageIconGeometry.For, whether the path data came from the
        // lookup or from the fallback.
        return StorageIconGeometry.For(data);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("Sidebar icons are display only, so a geometry never converts back.");
}
