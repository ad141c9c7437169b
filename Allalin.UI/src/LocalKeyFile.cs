using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// A key file picked on this computer for a connection: where the picker starts, and why a picked file cannot be used.
/// </summary>
public static class LocalKeyFile
{
    /// <summary>The folder of the path already typed, when it exists, so the picker opens near it; otherwise null.</summary>
    public static string? StartFolderFor(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            return folder is not null && Directory.Exists(folder) ? folder : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>Why <paramref name="path"/> cannot be used as a key file, or null when it can be read.</summary>
    public static string? DescribeProblem(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            return Localized.Of("Allalin could not tell where that file is. Choose a file on this computer.");
        }

        if (Directory.Exists(path))
        {
            return Localized.Of("That is a folder. Choose the private key file inside it.");
        }

        if (!File.Exists(path))
        {
            return Localized.Of("That file is no longer there. Choose another one.");
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return Localized.Of("This account is not allowed to read that file. Choose another one, or change its permissions.");
        }
        catch (IOException)
        {
            return Localized.Of("Allalin could not read that file. Choose another one.");
        }
    }
}
