namespace Allalin.Core;

/// <summary>
/// Shared Connection paths are relative paths with slash separators; the root is the empty path.
/// </summary>
public static class SharedConnectionPath
{
    public const string Root = "";
    public const int MaximumLength = 1024;
    public const int MaximumNameLength = 255;

    /// <summary>
    /// Null or longer than 1024 characters is invalid; the empty path is the root and valid.
    /// Otherwise every slash-separated part must be a valid name, so a leading, trailing or doubled
    /// slash yields an empty part and fails, as in "a//b".
    /// </summary>
    public static bool IsValid(string path)
    {
        if (path is null || path.Length > MaximumLength)
        {
            return false;
        }
        if (path.Length == 0)
        {
            return true;
        }
        foreach (var component in path.Split('/'))
        {
            if (!IsValidName(component))
            {
                return false;
            }
        }
        return true;
    }

    public static bool IsValidName(string name)
    {
        // "." and ".." are refused so a shared path can never step out of the folder it names.
        if (string.IsNullOrEmpty(name) || name.Length > MaximumNameLength
            || name == "." || name == "..")
        {
            return false;
        }
        foreach (var character in name)
        {
            // A backslash is refused as well, so no part can act as a separator on storage that
            // splits on it.
            if (character == '/' || character == '\\' || char.IsControl(character))
            {
                return false;
            }
        }
        return HasValidSurrogates(name);
    }

    /// <summary>
    /// The enclosing folder of a path; a top-level item's parent is the root.
    /// </summary>
    public static string ParentOf(string path)
    {
        var separator = path.LastIndexOf('/');
        return separator < 0 ? Root : path[..separator];
    }

    /// <summary>
    /// The final name of a path.
    /// </summary>
    public static string NameOf(string path)
        => path[(path.LastIndexOf('/') + 1)..];

    /// <summary>
    /// The path of <paramref name="name"/> inside <paramref name="folder"/>.
    /// </summary>
    public static string Join(string folder, string name)
        => folder.Length == 0 ? name : $"{folder}/{name}";

    /// <summary>
    /// Whether <paramref name="path"/> is <paramref name="folder"/> itself or inside it.
    /// Every path is within the root.
    /// </summary>
    public static bool IsWithin(string path, string folder)
        => folder.Length == 0 || path == folder || path.StartsWith(folder + "/", StringComparison.Ordinal);

    /// <summary>
    /// A high surrogate must be followed directly by a low one; a lone half of a pair, at any
    /// position, makes the name invalid.
    /// </summary>
    private static bool HasValidSurrogates(string text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index])
                && index + 1 < text.Length
                && char.IsLowSurrogate(text[index + 1]))
            {
                // Skips the low half of a valid pair so it is not judged again on its own.
                index++;
            }
            else if (char.IsSurrogate(text[index]))
            {
                return false;
            }
        }
        return true;
    }
}
