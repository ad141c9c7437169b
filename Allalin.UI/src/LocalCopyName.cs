using System.IO;

namespace Allalin.UI;

/// <summary>
/// Picks a name that is free under a folder, for a local copy made <em>beside</em> an existing
/// one.
///
/// <para>
/// A local <em>copy</em> is not required to be a mirror image. Copies accumulate under the same
/// connection, each its own snapshot at the moment it was taken. Naming each one by the
/// remote's name would have every copy after the first asking the same conflict question and,
/// where it was answered the same, quietly not landing at all.
/// </para>
/// </summary>
public static class LocalCopyName
{
    /// <summary>The most copies of one name that are tried before giving up on finding a free one.</summary>
    public const int MostCopiesOfOneName = 1_000;

    /// <summary>
    /// What is added between a name and its extension: <c>report (local copy).csv</c>.
    /// </summary>
    public static string Suffix =>
        Allalin.UI.Localization.Localized.Of(" (local copy)");

    /// <summary>Returns <paramref name="name"/> with the local-copy suffix before its extension.</summary>
    /// <param name="name">The remote name, without folders.</param>
    /// <returns><c>report (local copy).csv</c> for <c>report.csv</c>.</returns>
    /// <exception cref="ArgumentException"><paramref name="name"/> is <see langword="null"/>, empty, or white space.</exception>
    public static string For(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // A leading dot is part of the name, not an extension separator, and so is a
        // trailing one.
        var dot = name.LastIndexOf('.');
        // A dot at index 0 (".bashrc") or at the very end ("notes.") gets the suffix after the
        // whole name. "report.csv" becomes "report (local copy).csv".
        return dot is > 0 && dot != name.Length - 1
            ? name[..dot] + Suffix + name[dot..]
            : name + Suffix;
    }

    /// <summary>
    /// Returns <paramref name="name"/> with the local-copy suffix before its extension, numbered
    /// when it is not the first copy made of that name.
    ///
    /// <para>
    /// The first copy is named exactly as <see cref="For(string)"/> names it. After that each copy
    /// gets its own name.
    /// </para>
    /// </summary>
    /// <remarks>
    /// The number goes inside the parentheses, after <see cref="Suffix"/>'s wording:
    /// <c>report (local copy 2).csv</c>, <c>report (local copy 3).csv</c>. That keeps the
    /// extension outermost and the second copy looking like the first.
    /// </remarks>
    /// <param name="name">The remote name, without folders.</param>
    /// <param name="copyNumber">Which copy this is. <c>1</c> is the first, and has no number.</param>
    /// <returns><c>report (local copy 2).csv</c>, or <c>(local copy 3)</c>; <c>report (local copy).csv</c> for the first.</returns>
    /// <exception cref="ArgumentException"><paramref name="name"/> is <see langword="null"/>, empty, or white space.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="copyNumber"/> is not a positive number.</exception>
    public static string For(string name, int copyNumber)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfLessThan(copyNumber, 1);

        if (copyNumber == 1)
        {
            return For(name);
        }

        // Splice the number in before the closing parenthesis, rather than recompose
        // ` (local copy N)`, so Suffix stays the one place its wording lives.
        var dot = name.LastIndexOf('.');
        // Suffix must end in its closing parenthesis, which is true of the wording in the source
        // language. The number goes just before it, so copy 2 gives " (local copy 2)".
        var counted = Suffix[..^1] + " " + copyNumber + Suffix[^1];
        // The extension is split the same way as in For(name), so numbered and unnumbered copies
        // differ only inside the parentheses.
        return dot is > 0 && dot != name.Length - 1
            ? name[..dot] + counted + name[dot..]
            : name + counted;
    }

    /// <summary>
    /// Returns a path in <paramref name="directory"/> named after <paramref name="name"/> that is
    /// not already taken, or <see langword="null"/> when none of the first
    /// <see cref="MostCopiesOfOneName"/> is free.
    ///
    /// <para>
    /// A folder of that name counts as taken, the same as a file.
    /// </para>
    /// </summary>
    /// <param name="directory">The folder the copy is going in.</param>
    /// <param name="name">The remote name, without folders.</param>
    public static string? FreePathIn(string directory, string name)
    {
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // The names are tried in order, so the first free one is used. Copy 1 is checked first and
        // carries no number.
        for (var copy = 1; copy <= MostCopiesOfOneName; copy++)
        {
            var candidate = Path.Combine(directory, For(name, copy));
            // There is a short gap between this check and the write. A name that is free here can
            // still be taken before the copy lands.
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        // Null means all 1,000 names are taken, and the caller has to deal with that case.
        return null;
    }
}
