using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Allalin.Core;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// Reduces a storage item — a view model, a core item, a bare Kind, or a bare name string — to the
/// content-aware file-type glyph for the remote file list. StorageIcons owns the split between extension,
/// code-file name, folder, and fallback; this only extracts kind and name from whatever the row supplies,
/// and the geometries are cached, so the list constructs no geometry per row.
public sealed class StorageItemIconConverter : IValueConverter
{
    /// <summary>
    /// The converter holds no state, so one shared instance serves every binding.
    /// </summary>
    public static StorageItemIconConverter Instance { get; } = new();

    /// <summary>
    /// Never returns null: every input, including null, resolves to some cached glyph.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo? culture) =>
        StorageIconGeometry.For(StorageIcons.PathDataFor(CategoryOf(value)));

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture) =>
        throw new NotSupportedException("File list icons are display only, so a geometry never converts back.");

    /// <summary>
    /// Arms are tested in order; a bare Kind carries no name, so a File kind shows the generic
    /// glyph, and a bare string is always read as a file name, so a folder name passed alone shows
    /// a file glyph.
    /// </summary>
    static StorageIconCategory CategoryOf(object? value) => value switch
    {
        StorageItemViewModel item => StorageIcons.CategoryFor(item.Kind, item.Name),
        StorageItem item => StorageIcons.CategoryFor(item.Kind, item.Name),
        StorageItemKind kind => StorageIcons.CategoryFor(kind, null),
        string name => StorageIcons.CategoryFor(StorageItemKind.File, name),
        _ => StorageIconCategory.GenericFile,
    };
}
