using System.Text;

namespace Allalin.UI;

/// <summary>How a snippet's text travels to a shell: a bracketed paste when
/// the terminal supports one, otherwise the text typed line by line with a
/// Return after each line.</summary>
public static class SnippetKeystrokes
{
    /// <summary>What a paste capability begins and ends a bracketed paste with.</summary>
    public const string PasteStart = "\x1b[200~";
    public const string PasteEnd = "\x1b[201~";

    /// <summary>The Return keystroke.</summary>
    public const string Enter = "\r";

    /// <summary>Strips what is not command text: line endings become line
    /// feeds (NormalizeLineEndings), trailing whitespace after the last line is
    /// dropped (those bytes would press Return by themselves), and control
    /// characters other than tab and line feed are removed.</summary>
    public static string Clean(string command)
    {
        // TrimEnd runs before control characters are stripped, so whitespace left behind by a
        // removed control character can still end the result.
        string normalized = Allalin.Core.SnippetRules.NormalizeLineEndings(command).TrimEnd();
        StringBuilder cleaned = new(normalized.Length);
        foreach (char character in normalized)
        {
            // Tabs stay (Makefiles and most code forms need them); control
            // bytes are rejected outright rather than passed on to the shell.
            if (character is '\t' or '\n' || !char.IsControl(character))
            {
                cleaned.Append(character);
            }
        }
        return cleaned.ToString();
    }

    /// <summary>True when the command is more than one line.</summary>
    public static bool IsMultiline(string command)
    {
        return Clean(command).Contains('\n');
    }

    /// <summary>
    /// What to write when the command is inserted for editing: a bracketed
    /// paste when the capability supports one, otherwise the typed text of a
    /// single line. Null means there is nothing to send (or a multi-line
    /// command cannot be inserted without running it).
    /// </summary>
    public static string? ForPaste(string command, bool bracketedPaste)
    {
        string cleaned = Clean(command);
        // A command made only of whitespace and tabs sends nothing.
        if (cleaned.Trim().Length == 0)
        {
            return null;
        }

        if (bracketedPaste)
        {
            // Inside the paste, each line feed becomes the carriage return a terminal sends for
            // Return. The closing marker keeps the shell from running those lines.
            return PasteStart + cleaned.Replace('\n', '\r') + PasteEnd;
        }

        // Without bracketed paste a line feed inside a paste can still land as
        // a run, so a multi-line command is refused rather than risked.
        return cleaned.Contains('\n') ? null : Typed(cleaned);
    }

    /// <summary>What to write when the command runs without leaving the shell.</summary>
    /// <remarks>A multi-line command with bracketed paste goes as one paste
    /// followed by one Return; otherwise each line is typed and followed by a
    /// Return.</remarks>
    public static string? ForRun(string command, bool bracketedPaste)
    {
        string cleaned = Clean(command);
        if (cleaned.Trim().Length == 0)
        {
            return null;
        }

        if (bracketedPaste && cleaned.Contains('\n'))
        {
            return PasteStart + cleaned.Replace('\n', '\r') + PasteEnd + Enter;
        }

        // For example, "a\nb" becomes "a\rb\r", so each line runs as it is typed.
        return string.Join(Enter, cleaned.Split('\n').Select(Typed)) + Enter;
    }

    // Tabs travel as spaces.
    private static string Typed(string line)
    {
        // Tabs are typed as spaces because a raw tab would set off completion in the shell. Inside
        // a bracketed paste, tabs are left as they are.
        return line.Replace('\t', ' ');
    }
}
