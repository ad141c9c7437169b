/*
 * Turns storage items and provider types into vector glyphs by choosing a path-markup string and
 * parsing it into an Avalonia Geometry. An item goes through StorageIcons.CategoryFor, which
 * checks its kind, then its whole name, then the extension that ExtensionOf finds. The resulting
 * category, or a ProviderType, selects a string through a PathDataFor overload, and
 * StorageIconGeometry.For turns that string into a geometry. Parsed geometries live in one
 * process-wide cache keyed by the string text, so the named properties and later For calls with
 * equal text share one instance. The named properties are parsed when StorageIconGeometry is first
 * touched.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using Avalonia.Media;
using Allalin.Core;

namespace Allalin.UI.Views;

// Shared, parsed geometries for file-type and header action glyphs.
public static class StorageIconGeometry
{
    // Parsing is the only cost, so a path string resolves to one shared geometry instance for the process.
    static readonly ConcurrentDictionary<string, Geometry> ParsedIcons = new();

    /// <summary>
    /// GetOrAdd keys on string equality, so a literal here and a matching StorageIcons constant
    /// return the same Geometry object, which every caller shares. If two threads miss at once,
    /// Parse may run twice, but only one result is stored and both threads get it. Text that
    /// Geometry.Parse rejects throws here and caches nothing, and a null key throws from the
    /// dictionary. ParsedIcons must stay declared above the properties below, because their
    /// initializers call this method in textual order during type initialization.
    /// </summary>
    internal static Geometry For(string pathData) => ParsedIcons.GetOrAdd(pathData, Geometry.Parse);

    // Root folder icon for the workspace tab and its root breadcrumb.
    public static Geometry WorkspaceFolder { get; } = For(StorageIcons.WorkspaceFolderPathData);

    // Sort indicator glyphs.
    public static Geometry SortAscending { get; } = For("M8 4 L13 11 H3 Z");
    /// <summary>
    /// Same text as StorageIcons.SortDescendingPathData, so either route into For yields this
    /// instance.
    /// </summary>
    public static Geometry SortDescending { get; } = For("M3 5 H13 L8 12 Z");

    // Compact header action glyphs.
    public static Geometry DownloadAction { get; } = For("M6.6 2 H9.4 V7.6 H12.4 L8 12.4 L3.6 7.6 H6.6 Z M3 13.2 H13 V14.6 H3 Z");
    /// <summary>
    /// The download, upload, rename and delete literals repeat the StorageIcons action constants
    /// character for character. Editing one copy without the other produces two separate cached
    /// geometries that no longer look alike.
    /// </summary>
    public static Geometry UploadIntoAction { get; } = For("M8 2 L12.4 6.8 H9.4 V12.4 H6.6 V6.8 H3.6 Z M3 13.2 H13 V14.6 H3 Z");
    public static Geometry RenameAction { get; } = For("M2.4 13.6 L3.4 10.4 L10.1 3.7 L12.3 5.9 L5.6 12.6 Z M11 2.8 L13.2 5 L12.3 5.9 L10.1 3.7 Z");
    public static Geometry DeleteAction { get; } = For("M6.2 1.6 H9.8 V3.2 H6.2 Z M2.8 4 H13.2 V5.6 H2.8 Z M4.2 6.4 H11.8 V14.4 H4.2 Z");

    /// <summary>
    /// Shared and MoveAction read the StorageIcons constants directly instead of repeating their
    /// text, so each of these glyphs has a single source.
    /// </summary>
    public static Geometry Shared { get; } = For(StorageIcons.SharedPathData);

    public static Geometry MoveAction { get; } = For(StorageIcons.MoveActionPathData);
}

// Defines app-owned provider and item glyphs without runtime asset lookups.
public static class StorageIcons
{
    // Root tab folder.
    public const string WorkspaceFolderPathData = "M1.5 3 H6.2 L7.9 5.2 H14.5 V13 H1.5 Z";

    /// <summary>
    /// PathDataFor(ProviderType) maps AmazonS3 to this string.
    /// </summary>
    public const string S3CompatiblePathData = "M2 3.5 H14 L13.2 6 H2.8 Z M3.1 7 H12.9 L11.8 13.5 H4.2 Z";

    public const string AzureBlobPathData = "M8 1.8 C11.4 5.6 12.9 7.9 12.9 9.7 C12.9 12.4 10.7 14.2 8 14.2 C5.3 14.2 3.1 12.4 3.1 9.7 C3.1 7.9 4.6 5.6 8 1.8 Z";

    public const string GoogleCloudStoragePathData = "M5 12.8 A3.3 3.3 0 0 1 5.1 6.4 A4.1 4.1 0 0 1 12.4 7.2 A3 3 0 0 1 11.9 12.8 Z";

    public const string SftpPathData = "M4.8 7.2 V5.6 A3.4 3.4 0 0 1 11.2 5.6 V7.2 H9.6 V5.6 A1.7 1.7 0 0 0 6.4 5.6 V7.2 Z M3.4 8 H12.6 V14 H3.4 Z";

    public const string FtpPathData = "M5 1.8 L8.2 6.2 H6.2 V13.5 H3.8 V6.2 H1.8 Z M11 14.2 L7.8 9.8 H9.8 V2.5 H12.2 V9.8 H14.2 Z";

    public const string SshPathData = "M1.5 2.5 H14.5 V13.5 H1.5 Z M3.6 5.2 L6.8 8 L3.6 10.8 L2.8 9.9 L5 8 L2.8 6.1 Z M7.6 10.2 H12 V11.6 H7.6 Z";

    public const string GoogleDrivePathData = "M5.6 1.8 H10.4 L15 9.8 L12.6 14 H3.4 L1 9.8 Z M6.4 3.4 L3 9.4 L4.4 11.8 L7.8 5.8 Z M9.6 3.4 H8.2 L11.6 9.4 H14.4 Z M5.4 12.4 H11.8 L13.2 10.2 H6.6 Z";

    public const string DropboxPathData = "M4.5 1.8 L8 4 L4.5 6.2 L1 4 Z M11.5 1.8 L15 4 L11.5 6.2 L8 4 Z M4.5 6.6 L8 8.8 L4.5 11 L1 8.8 Z M11.5 6.6 L15 8.8 L11.5 11 L8 8.8 Z M4.8 11.8 L8 9.8 L11.2 11.8 L8 13.8 Z";

    /// <summary>
    /// OneDrive is the last provider the switch lists; any other ProviderType gets
    /// UnknownProviderPathData.
    /// </summary>
    public const string OneDrivePathData = "M4.2 13 C2.4 13 1 11.8 1 10.2 C1 8.8 2 7.7 3.4 7.5 C3.9 5.6 5.6 4.2 7.6 4.2 C9.2 4.2 10.6 5.1 11.3 6.4 C13.4 6.5 15 8 15 9.8 C15 11.6 13.5 13 11.6 13 Z";

    // Generic folder and file glyphs.
    public const string FolderPathData = "M1.5 3 H6.2 L7.9 5.2 H14.5 V13 H1.5 Z";
    /// <summary>
    /// FilePathData is the fallback for GenericFile and for any category value that
    /// PathDataFor(StorageIconCategory) does not list.
    /// </summary>
    public const string FilePathData = "M3.5 1.5 H9.5 L12.5 4.5 V14.5 H3.5 Z M9.5 1.5 L12.5 4.5 H9.5 Z";

    // Content-aware file glyphs: photo, text, archive, and code.
    public const string ImageFilePathData = "M10.4 2.6 H13.4 V5.6 H10.4 Z M1.8 13.4 L6.1 6.4 L9.1 10.4 L10.6 8.4 L14.2 13.4 Z";
    /// <summary>
    /// Per the extension table below, Document covers prose, spreadsheets, slides and plain text
    /// alike.
    /// </summary>
    public const string DocumentFilePathData = "M2.6 3 H13.4 V4.8 H2.6 Z M2.6 7.1 H13.4 V8.9 H2.6 Z M2.6 11.2 H10 V13 H2.6 Z";
    public const string ArchiveFilePathData = "M2.4 2.8 H13.6 V5.8 H2.4 Z M2.4 6.6 H6.9 V13.4 H2.4 Z M9.1 6.6 H13.6 V13.4 H9.1 Z M7.3 7.6 H8.7 V10.2 H7.3 Z";
    /// <summary>
    /// Code is reached in two ways: by extension, and by an exact whole-name match in
    /// CodeFileNames.
    /// </summary>
    public const string CodeFilePathData = "M6.4 3.2 L7.8 4.6 L4.4 8 L7.8 11.4 L6.4 12.8 L1.6 8 Z M9.6 3.2 L14.4 8 L9.6 12.8 L8.2 11.4 L11.6 8 L8.2 4.6 Z";

    // Header sort glyphs.
    public const string SortAscendingPathData = "M8 4 L13 11 H3 Z";
    /// <summary>
    /// The sort and action constants have literal copies in StorageIconGeometry, and the cache
    /// resolves equal text to one geometry.
    /// </summary>
    public const string SortDescendingPathData = "M3 5 H13 L8 12 Z";

    // Compact panel/header action shapes: download, upload into, rename, and delete.
    public const string DownloadActionPathData = "M6.6 2 H9.4 V7.6 H12.4 L8 12.4 L3.6 7.6 H6.6 Z M3 13.2 H13 V14.6 H3 Z";
    public const string UploadIntoActionPathData = "M8 2 L12.4 6.8 H9.4 V12.4 H6.6 V6.8 H3.6 Z M3 13.2 H13 V14.6 H3 Z";
    public const string RenameActionPathData = "M2.4 13.6 L3.4 10.4 L10.1 3.7 L12.3 5.9 L5.6 12.6 Z M11 2.8 L13.2 5 L12.3 5.9 L10.1 3.7 Z";
    public const string DeleteActionPathData = "M6.2 1.6 H9.8 V3.2 H6.2 Z M2.8 4 H13.2 V5.6 H2.8 Z M4.2 6.4 H11.8 V14.4 H4.2 Z";

    public const string SharedPathData = "M10 3.6 A2 2 0 1 0 14 3.6 A2 2 0 1 0 10 3.6 Z M2 8 A2 2 0 1 0 6 8 A2 2 0 1 0 2 8 Z M10 12.4 A2 2 0 1 0 14 12.4 A2 2 0 1 0 10 12.4 Z M4.6 7.2 L11.4 3 L12 4.2 L5.2 8.4 Z M5.2 7.6 L12 11.8 L11.4 13 L4.6 8.8 Z";

    public const string MoveActionPathData = "M2.4 6.6 H8.6 V3.8 L13.6 8 L8.6 12.2 V9.4 H2.4 Z";

    /// <summary>
    /// Returned by the ProviderType switch for any value it does not list.
    /// </summary>
    public const string UnknownProviderPathData = "M8 2 C11.9 2 14 3 14 4.2 V11.8 C14 13 11.9 14 8 14 C4.1 14 2 13 2 11.8 V4.2 C2 3 4.1 2 8 2 Z";

    /// <summary>
    /// ProviderType.Ftp returns FtpPathData. A value outside the listed cases, such as an integer
    /// cast to ProviderType, hits the discard arm and returns UnknownProviderPathData, so this
    /// switch never throws.
    /// </summary>
    public static string PathDataFor(ProviderType providerType) => providerType switch
    {
        ProviderType.AmazonS3 => S3CompatiblePathData,
        ProviderType.AzureBlob => AzureBlobPathData,
        ProviderType.GoogleCloudStorage => GoogleCloudStoragePathData,
        ProviderType.Sftp => SftpPathData,
        ProviderType.Ftp => FtpPathData,
        ProviderType.Ssh => SshPathData,
        ProviderType.GoogleDrive => GoogleDrivePathData,
        ProviderType.Dropbox => DropboxPathData,
        ProviderType.OneDrive => OneDrivePathData,
        _ => UnknownProviderPathData,
    };

    /// <summary>
    /// FolderPathData has the same text as WorkspaceFolderPathData, so through the geometry cache a
    /// folder row and the workspace tab draw the same Geometry instance. Every unlisted category,
    /// GenericFile included, gets FilePathData.
    /// </summary>
    public static string PathDataFor(StorageIconCategory category) => category switch
    {
        StorageIconCategory.Folder => FolderPathData,
        StorageIconCategory.Image => ImageFilePathData,
        StorageIconCategory.Document => DocumentFilePathData,
        StorageIconCategory.Archive => ArchiveFilePathData,
        StorageIconCategory.Code => CodeFilePathData,
        _ => FilePathData,
    };

    // A closed extension set decides the file category: any other extension, and a name with none, read as
    // GenericFile rather than guessed at. Folders decide on kind alone, ahead of the extension, because a
    // folder can carry an extension-shaped name ("dotnet.sdk") that belongs to no file type.
    public static StorageIconCategory CategoryFor(StorageItemKind kind, string name)
    {
        // Kind is decided before any name test, so a folder named "Makefile" or "photos.png" still
        // gets the folder glyph.
        if (kind is StorageItemKind.Folder)
            return StorageIconCategory.Folder;

        // Whole names are checked before extensions because a dot-leading name such as
        // ".gitignore" has no extension under ExtensionOf's rule and would otherwise fall to
        // GenericFile. The match is exact and case-insensitive. "Dockerfile" is Code, but
        // "Dockerfile.dev" misses here, yields the extension "dev", finds no table entry and ends
        // as GenericFile. A null name skips this lookup and reaches ExtensionOf, which returns
        // null for it.
        if (name is not null && CodeFileNames.Contains(name))
            return StorageIconCategory.Code;

        // Only the final extension counts. "backup.tar.gz" gives "gz", which maps to Archive.
        // "Photo.JPG" gives "JPG", which the case-insensitive table maps to Image. "README" gives
        // null, so the empty property pattern fails and the result is GenericFile.
        return ExtensionOf(name) is { } extension && CategoriesByExtension.TryGetValue(extension, out StorageIconCategory category)
            ? category
            : StorageIconCategory.GenericFile;
    }

    // The text after the LAST dot counts only when the dot is interior, so a leading-dot name and a
    // trailing dot carry no extension.
    internal static string ExtensionOf(string name)
    {
        // A null or empty name has no extension, so CategoryFor ends at GenericFile instead of
        // throwing on a missing name.
        if (string.IsNullOrEmpty(name))
            return null;

        int dot = name.LastIndexOf('.');
        // dot <= 0 catches both a name with no dot (-1) and a name whose last dot is its first
        // character, as in ".bashrc" (0). The second test rejects "notes.", so an empty extension
        // is never returned.
        if (dot <= 0 || dot == name.Length - 1)
            return null;

        // For "report.pdf" the dot is at 6, so the slice from 7 yields "pdf" without the dot,
        // which matches how the table's keys are written.
        string extension = name[(dot + 1)..];
        // When the name holds a path, the last dot may sit in a directory segment. For
        // "v1.2/readme" the slice is "2/readme", which contains '/', so the result is null instead
        // of a bogus extension. Both separator styles are checked.
        return extension.Contains('/') || extension.Contains('\\') ? null : extension;
    }

    /// <summary>
    /// Built once at type initialization, and both the staging dictionary and the frozen copy use
    /// OrdinalIgnoreCase. Keys are therefore written in lowercase and without a leading dot, to
    /// match ExtensionOf's output. The index-assignment initializer overwrites a repeated key
    /// instead of throwing, so a duplicate entry silently takes the last category listed. "env"
    /// here covers "prod.env", while ".env" in CodeFileNames covers a bare ".env".
    /// </summary>
    static readonly System.Collections.Frozen.FrozenDictionary<string, StorageIconCategory> CategoriesByExtension = new Dictionary<string, StorageIconCategory>(System.StringComparer.OrdinalIgnoreCase)
    {
        // Images.
        ["png"] = StorageIconCategory.Image,
        ["jpg"] = StorageIconCategory.Image,
        ["jpeg"] = StorageIconCategory.Image,
        ["gif"] = StorageIconCategory.Image,
        ["bmp"] = StorageIconCategory.Image,
        ["webp"] = StorageIconCategory.Image,
        ["svg"] = StorageIconCategory.Image,
        ["tif"] = StorageIconCategory.Image,
        ["tiff"] = StorageIconCategory.Image,
        ["ico"] = StorageIconCategory.Image,
        ["icns"] = StorageIconCategory.Image,
        ["heic"] = StorageIconCategory.Image,
        ["heif"] = StorageIconCategory.Image,
        ["avif"] = StorageIconCategory.Image,
        ["psd"] = StorageIconCategory.Image,
        ["eps"] = StorageIconCategory.Image,
        ["raw"] = StorageIconCategory.Image,
        ["cr2"] = StorageIconCategory.Image,
        ["nef"] = StorageIconCategory.Image,
        ["dng"] = StorageIconCategory.Image,

        // Documents.
        ["pdf"] = StorageIconCategory.Document,
        ["doc"] = StorageIconCategory.Document,
        ["docx"] = StorageIconCategory.Document,
        ["odt"] = StorageIconCategory.Document,
        ["rtf"] = StorageIconCategory.Document,
        ["txt"] = StorageIconCategory.Document,
        ["log"] = StorageIconCategory.Document,
        ["md"] = StorageIconCategory.Document,
        ["markdown"] = StorageIconCategory.Document,
        ["rst"] = StorageIconCategory.Document,
        ["xls"] = StorageIconCategory.Document,
        ["xlsx"] = StorageIconCategory.Document,
        ["ods"] = StorageIconCategory.Document,
        ["csv"] = StorageIconCategory.Document,
        ["tsv"] = StorageIconCategory.Document,
        ["ppt"] = StorageIconCategory.Document,
        ["pptx"] = StorageIconCategory.Document,
        ["odp"] = StorageIconCategory.Document,
        ["epub"] = StorageIconCategory.Document,
        ["mobi"] = StorageIconCategory.Document,
        ["djvu"] = StorageIconCategory.Document,

        // Archives. A package format such as nupkg or a disk image such as iso belongs with a container
        // whatever produced it, so technology does not steer the decision there.
        ["zip"] = StorageIconCategory.Archive,
        ["7z"] = StorageIconCategory.Archive,
        ["rar"] = StorageIconCategory.Archive,
        ["tar"] = StorageIconCategory.Archive,
        ["gz"] = StorageIconCategory.Archive,
        ["tgz"] = StorageIconCategory.Archive,
        ["bz2"] = StorageIconCategory.Archive,
        ["tbz2"] = StorageIconCategory.Archive,
        ["xz"] = StorageIconCategory.Archive,
        ["txz"] = StorageIconCategory.Archive,
        ["zst"] = StorageIconCategory.Archive,
        ["lz4"] = StorageIconCategory.Archive,
        ["lzma"] = StorageIconCategory.Archive,
        ["cab"] = StorageIconCategory.Archive,
        ["iso"] = StorageIconCategory.Archive,
        ["dmg"] = StorageIconCategory.Archive,
        ["pkg"] = StorageIconCategory.Archive,
        ["deb"] = StorageIconCategory.Archive,
        ["rpm"] = StorageIconCategory.Archive,
        ["apk"] = StorageIconCategory.Archive,
        ["jar"] = StorageIconCategory.Archive,
        ["war"] = StorageIconCategory.Archive,
        ["nupkg"] = StorageIconCategory.Archive,
        ["whl"] = StorageIconCategory.Archive,
        ["gem"] = StorageIconCategory.Archive,

        // Code. Markup such as html and css, and data such as json and yaml, belong here too; this glyph
        // stands for source text as a whole.
        ["c"] = StorageIconCategory.Code,
        ["h"] = StorageIconCategory.Code,
        ["cc"] = StorageIconCategory.Code,
        ["cpp"] = StorageIconCategory.Code,
        ["cxx"] = StorageIconCategory.Code,
        ["hpp"] = StorageIconCategory.Code,
        ["cs"] = StorageIconCategory.Code,
        ["csproj"] = StorageIconCategory.Code,
        ["fsproj"] = StorageIconCategory.Code,
        ["vbproj"] = StorageIconCategory.Code,
        ["sln"] = StorageIconCategory.Code,
        ["slnx"] = StorageIconCategory.Code,
        ["props"] = StorageIconCategory.Code,
        ["targets"] = StorageIconCategory.Code,
        ["fs"] = StorageIconCategory.Code,
        ["vb"] = StorageIconCategory.Code,
        ["java"] = StorageIconCategory.Code,
        ["kt"] = StorageIconCategory.Code,
        ["kts"] = StorageIconCategory.Code,
        ["scala"] = StorageIconCategory.Code,
        ["gradle"] = StorageIconCategory.Code,
        ["groovy"] = StorageIconCategory.Code,
        ["go"] = StorageIconCategory.Code,
        ["rs"] = StorageIconCategory.Code,
        ["rb"] = StorageIconCategory.Code,
        ["erb"] = StorageIconCategory.Code,
        ["py"] = StorageIconCategory.Code,
        ["pyi"] = StorageIconCategory.Code,
        ["ipynb"] = StorageIconCategory.Code,
        ["php"] = StorageIconCategory.Code,
        ["pl"] = StorageIconCategory.Code,
        ["pm"] = StorageIconCategory.Code,
        ["lua"] = StorageIconCategory.Code,
        ["dart"] = StorageIconCategory.Code,
        ["swift"] = StorageIconCategory.Code,
        ["r"] = StorageIconCategory.Code,
        ["jl"] = StorageIconCategory.Code,
        ["sh"] = StorageIconCategory.Code,
        ["bash"] = StorageIconCategory.Code,
        ["zsh"] = StorageIconCategory.Code,
        ["fish"] = StorageIconCategory.Code,
        ["ps1"] = StorageIconCategory.Code,
        ["psm1"] = StorageIconCategory.Code,
        ["bat"] = StorageIconCategory.Code,
        ["cmd"] = StorageIconCategory.Code,
        ["sql"] = StorageIconCategory.Code,
        ["js"] = StorageIconCategory.Code,
        ["mjs"] = StorageIconCategory.Code,
        ["cjs"] = StorageIconCategory.Code,
        ["jsx"] = StorageIconCategory.Code,
        ["ts"] = StorageIconCategory.Code,
        ["tsx"] = StorageIconCategory.Code,
        ["vue"] = StorageIconCategory.Code,
        ["svelte"] = StorageIconCategory.Code,
        ["html"] = StorageIconCategory.Code,
        ["htm"] = StorageIconCategory.Code,
        ["css"] = StorageIconCategory.Code,
        ["scss"] = StorageIconCategory.Code,
        ["sass"] = StorageIconCategory.Code,
        ["less"] = StorageIconCategory.Code,
        ["json"] = StorageIconCategory.Code,
        ["json5"] = StorageIconCategory.Code,
        ["xml"] = StorageIconCategory.Code,
        ["xaml"] = StorageIconCategory.Code,
        ["axaml"] = StorageIconCategory.Code,
        ["yaml"] = StorageIconCategory.Code,
        ["yml"] = StorageIconCategory.Code,
        ["toml"] = StorageIconCategory.Code,
        ["ini"] = StorageIconCategory.Code,
        ["cfg"] = StorageIconCategory.Code,
        ["conf"] = StorageIconCategory.Code,
        ["config"] = StorageIconCategory.Code,
        ["env"] = StorageIconCategory.Code,
        ["tf"] = StorageIconCategory.Code,
        ["tfvars"] = StorageIconCategory.Code,
        ["proto"] = StorageIconCategory.Code,
        ["graphql"] = StorageIconCategory.Code,
        ["gql"] = StorageIconCategory.Code,
        ["patch"] = StorageIconCategory.Code,
        ["diff"] = StorageIconCategory.Code,
        ["asm"] = StorageIconCategory.Code,
        ["ex"] = StorageIconCategory.Code,
        ["exs"] = StorageIconCategory.Code,
        ["erl"] = StorageIconCategory.Code,
        ["clj"] = StorageIconCategory.Code,
        ["hs"] = StorageIconCategory.Code,
        ["ml"] = StorageIconCategory.Code,
        ["nim"] = StorageIconCategory.Code,
        ["zig"] = StorageIconCategory.Code,
        ["sol"] = StorageIconCategory.Code,
    }.ToFrozenDictionary(System.StringComparer.OrdinalIgnoreCase);

    // Whole names with no extension that still have to read as code rather than an unknown document.
    static readonly System.Collections.Frozen.FrozenSet<string> CodeFileNames = new[]
    {
        "dockerfile",
        "containerfile",
        "makefile",
        "gnumakefile",
        "rakefile",
        "gemfile",
        "procfile",
        "jenkinsfile",
        "vagrantfile",
        "justfile",
        "brewfile",
        ".gitignore",
        ".gitattributes",
        ".gitmodules",
        ".dockerignore",
        ".editorconfig",
        ".env",
        ".npmrc",
        ".nvmrc",
        ".bashrc",
        ".zshrc",
        ".profile",
    }.ToFrozenSet(System.StringComparer.OrdinalIgnoreCase);
}
