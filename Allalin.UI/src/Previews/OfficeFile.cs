using Allalin.UI.Views;

namespace Allalin.UI.Previews;

/// <summary>
/// Recognises OLE compound files, and files named as OOXML packages that are really encrypted
/// packages stored in one.
/// </summary>
internal static class OfficeFile
{
    /// <summary>The header every OLE compound file starts with.</summary>
    private static ReadOnlySpan<byte> CompoundFileSignature => [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>
    /// Only these names are checked; an OOXML package is a zip, so one that is a compound file
    /// instead is an encrypted package.
    /// </summary>
    private static readonly HashSet<string> OpenXmlExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "docx", "docm", "dotx", "dotm",
        "xlsx", "xlsm", "xltx", "xltm",
        "pptx", "pptm", "ppsx", "potx"
    };

    public static bool IsCompoundFile(ReadOnlySpan<byte> bytes) => bytes.StartsWith(CompoundFileSignature);

    public static bool IsEncryptedPackage(string name, ReadOnlySpan<byte> bytes)
    {
        var extension = StorageIcons.ExtensionOf(name);
        // Both the name and the header must agree; a real .doc with the compound header is not
        // reported here.
        return extension is not null && OpenXmlExtensions.Contains(extension) && IsCompoundFile(bytes);
    }
}
