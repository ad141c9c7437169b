using Allalin.Core;
using Allalin.UI.Views;

namespace Allalin.UI.Previews;

/// <summary>
/// How each file type is previewed: the extensions sorted into reader families, and
/// the limits no preview is read past.
/// </summary>
public static class FilePreviewFormats
{
    /// <summary>How much of a text file a preview reads. A log file is read from its start.</summary>
    public const long MaximumTextBytes = 1L << 20;

    /// <summary>
    /// How much of a delimited file a preview reads.
    /// </summary>
    /// <remarks>
    /// Larger than a text preview's limit, so that a normal export is not cut off after
    /// only its first rows.
    /// </remarks>
    public const long MaximumDelimitedBytes = 4L << 20;

    /// <summary>How much of a PDF a preview reads before it gives up on a document it cannot reach the end of.</summary>
    public const long MaximumPdfBytes = 64L << 20;

    /// <summary>How much of a Word document a preview reads before it gives up on drawing it.</summary>
    public const long MaximumOfficeBytes = 32L << 20;

    /// <summary>What is shown while a preview is still being read.</summary>
    public static string LoadingText => StorageItemPreview.LoadingText;

    /// <summary>What is shown when a file is too large to read at all.</summary>
    public static string TooLargeText => Allalin.UI.Localization.Localized.Of("This file is too large to preview.");

    /// <summary>What is shown when a file holds nothing.</summary>
    public static string EmptyText => Allalin.UI.Localization.Localized.Of("This file is empty, so there is nothing to preview.");

    /// <summary>What is shown when a provider cannot be asked for a file's read URL.</summary>
    public static string UnavailableText => Allalin.UI.Localization.Localized.Of("Allalin could not fetch a preview of this file.");

    /// <summary>What is shown when a file cannot be read.</summary>
    public static string UnreadableText => Allalin.UI.Localization.Localized.Of("Allalin could not read this file. It may be damaged or saved in a format Allalin does not understand.");

    /// <summary>What is shown when a file cannot be read because it is encrypted.</summary>
    public static string PasswordProtectedText => Allalin.UI.Localization.Localized.Of("This file is password protected, so Allalin cannot preview it.");

    /// <summary>What is shown when a text preview finds nothing it can read as text.</summary>
    public static string BinaryText => Allalin.UI.Localization.Localized.Of("This file does not look like text, so Allalin cannot preview it.");

    /// <summary>What is shown beside a preview of only the start of a file.</summary>
    public static string TruncatedText => Allalin.UI.Localization.Localized.Of("Only the beginning of this file is shown.");

    /// <summary>
    /// What is shown beside a document preview read as plain text.
    /// </summary>
    /// <remarks>
    /// The preview takes the words and nothing else: the page layout, the pictures and
    /// the text boxes do not survive extracting the text, and a reader seeing words in
    /// one line might reasonably think that is how the document reads. Phrased as a
    /// plain statement rather than an apology, because the preview is still useful.
    /// </remarks>
    public static string PlainTextOnlyText => Allalin.UI.Localization.Localized.Of("Only the text of this document is shown, not its formatting.");

    /// <summary>What is shown for a file with no extension to decide its format by.</summary>
    public static string NoExtensionText => Allalin.UI.Localization.Localized.Of("Allalin cannot preview a file without an extension.");

    /// <summary>What is shown for an extension this preview cannot read.</summary>
    /// <param name="extension">The extension, without its dot.</param>
    public static string UnsupportedText(string extension) => Allalin.UI.Localization.Localized.Format("Allalin cannot preview .{0} files.", extension);

    /// <summary>What is shown beside a spreadsheet read only from its first cells.</summary>
    /// <param name="rows">Rows per sheet maximum.</param>
    /// <param name="columns">Columns per row maximum.</param>
    public static string SheetsTruncatedText(int rows, int columns) =>
        Allalin.UI.Localization.Localized.Format("Only the first {0} rows and {1} columns of a sheet are shown.", rows, columns);

    /// <summary>What is shown beside a presentation read only from its first slides.</summary>
    /// <param name="slides">Slides maximum.</param>
    public static string SlidesTruncatedText(int slides) => Allalin.UI.Localization.Localized.Format("Only the first {0} slides are shown.", slides);

    /// <summary>
    /// Built once when the class is first used and only read after that, so lookups from several
    /// preview workers need no lock.
    /// </summary>
    private static readonly Dictionary<string, FilePreviewKind> KindsByExtension = Build();

    /// <summary>What preview a file gets, judged on nothing but its kind and its name.</summary>
    /// <remarks>
    /// No file is opened to reach the answer: which reader applies is decided entirely
    /// by the extension, so the answer does not move between two opens of the same folder.
    /// </remarks>
    /// <param name="item">The item whose preview is asked for.</param>
    /// <returns>
    /// Its preview kind. <see cref="FilePreviewKind.None"/> for anything that is not a
    /// file: a folder or a bucket has no content to preview.
    /// </returns>
    public static FilePreviewKind KindOf(StorageItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (item.Kind != StorageItemKind.File)
        {
            return FilePreviewKind.None;
        }

        // Images are caught before the extension table is consulted, so an extension the image
        // preview accepts never falls through to a document reader.
        if (StorageItemPreview.IsPreviewable(item))
        {
            return FilePreviewKind.Image;
        }

        string? extension = StorageIcons.ExtensionOf(item.Name);

        // A name with no extension, or one missing from the table, comes out as Unsupported rather
        // than None, so the detail view still shows a note saying why there is no preview.
        return extension is not null && KindsByExtension.TryGetValue(extension, out FilePreviewKind kind) ? kind : FilePreviewKind.Unsupported;
    }

    /// <summary>What the preview section of an unsupported file's detail says it is.</summary>
    public static string UnsupportedNoteFor(StorageItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        string? extension = StorageIcons.ExtensionOf(item.Name);

        // The extension is lowercased only for display, so "Allalin cannot preview .PNG files"
        // reads the same as ".png"; the lookup itself ignores case.
        return extension is null ? NoExtensionText : UnsupportedText(extension.ToLowerInvariant());
    }

    /// <summary>
    /// Whether a file's preview is read as separated text, which decides its limit and
    /// the reader it is sent to.
    /// </summary>
    /// <param name="name">The file's name: a CSV and an XLSX share a kind and have nothing else in common.</param>
    public static bool IsDelimited(string name)
    {
        string? extension = StorageIcons.ExtensionOf(name);

        // Compared without regard to case to match the table, so "DATA.CSV" is delimited just as
        // "data.csv" is.
        return extension is not null
            && (extension.Equals("csv", StringComparison.OrdinalIgnoreCase) || extension.Equals("tsv", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>How much of a file a preview of this kind will read before it gives up on it.</summary>
    /// <param name="name">The file's name: a CSV is read further than a spreadsheet.</param>
    public static long LimitFor(FilePreviewKind kind, string name) => kind switch
    {
        FilePreviewKind.Image => 8L << 20,
        FilePreviewKind.Text or FilePreviewKind.Markdown => MaximumTextBytes,
        FilePreviewKind.Spreadsheet when IsDelimited(name) => MaximumDelimitedBytes,
        FilePreviewKind.Pdf => MaximumPdfBytes,
        _ => MaximumOfficeBytes,
    };

    /// <summary>
    /// Whether a preview of this kind can still be shown when only the start of the
    /// file was read.
    /// </summary>
    /// <param name="name">The file's name: a CSV can be cut short, a workbook cannot.</param>
    public static bool MayBeCutShort(FilePreviewKind kind, string name) =>
        kind is FilePreviewKind.Text or FilePreviewKind.Markdown
        || kind is FilePreviewKind.Spreadsheet && IsDelimited(name);

    /// <summary>
    /// Every extension is lowercase here; the comparer makes that irrelevant to lookups.
    /// </summary>
    private static Dictionary<string, FilePreviewKind> Build()
    {
        // Case-insensitive keys mean "README.MD" and "readme.md" both map to Markdown without each
        // spelling being listed.
        Dictionary<string, FilePreviewKind> kinds = new(StringComparer.OrdinalIgnoreCase);

        // Everything a text reader will make sense of on its own, which is most of what
        // a developer keeps and far more than the extensions anyone thinks to list.
        Add(kinds, FilePreviewKind.Text,
            "txt", "text", "log",
            "json", "jsonl", "xml", "yaml", "yml", "toml", "ini", "cfg", "conf", "env", "properties",
            "html", "htm", "css", "scss", "js", "mjs", "ts", "tsx", "jsx",
            "cs", "csproj", "fsproj", "vbproj", "sln", "slnx", "props", "targets", "axaml", "xaml",
            "py", "rb", "go", "rs", "java", "kt", "swift",
            "c", "h", "cpp", "hpp", "php",
            "sh", "bash", "zsh", "ps1", "bat", "cmd",
            "sql", "gradle", "tf", "dockerfile", "gitignore", "editorconfig",
            "srt", "vtt");

        Add(kinds, FilePreviewKind.Markdown, "md", "markdown", "mdown", "mkd");
        Add(kinds, FilePreviewKind.Pdf, "pdf");

        // The Office formats, one reader each.
        Add(kinds, FilePreviewKind.WordDocument, "docx", "docm", "dotx", "dotm");
        // The older binary format gets its own kind because it is sent to a separate reader from
        // the zipped formats above.
        Add(kinds, FilePreviewKind.LegacyWordDocument, "doc", "dot");
        // CSV and TSV share the Spreadsheet kind with the workbooks, so the size limit, the
        // cut-short rule and the parser all have to ask IsDelimited again to tell them apart.
        Add(kinds, FilePreviewKind.Spreadsheet, "xlsx", "xlsm", "xltx", "xltm", "xls", "xlsb", "csv", "tsv");
        Add(kinds, FilePreviewKind.Presentation, "pptx", "pptm", "ppsx", "potx");

        return kinds;
    }

    private static void Add(Dictionary<string, FilePreviewKind> kinds, FilePreviewKind kind, params string[] extensions)
    {
        foreach (string extension in extensions)
        {
            // The indexer assigns rather than adds, so an extension listed twice does not throw;
            // the later entry wins.
            kinds[extension] = kind;
        }
    }
}
