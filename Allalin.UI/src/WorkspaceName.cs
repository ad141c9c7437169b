using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// Validation of a Workspace name.
/// <para>
/// One rule, shared wherever a Workspace is named so the places never
/// disagree: a Workspace name is required and capped at
/// <see cref="MaximumLength"/>.
/// </para>
/// </summary>
public static class WorkspaceName
{
    /// <summary>
    /// The longest name a Workspace may carry.
    /// </summary>
    public const int MaximumLength = 120;

    /// <summary>The sentence shown when the name is left blank.</summary>
    public static string BlankText => Localized.Of("Give this workspace a name.");

    /// <summary>The sentence shown when the name is too long.</summary>
    public static string TooLongText =>
        Localized.Format("A workspace name can be at most {0} characters long.", MaximumLength);

    /// <summary>
    /// The name as it should be stored: leading and trailing space removed,
    /// never <see langword="null"/>.
    /// </summary>
    public static string Normalize(string? name) => name?.Trim() ?? string.Empty;

    /// <summary>
    /// A sentence describing why the name cannot be used, in UI-ready text, or
    /// <see langword="null"/> when it is acceptable.
    /// </summary>
    public static string? Validate(string? name)
    {
        // Both checks run on the trimmed name, so "   " is blank and 121 characters with spaces
        // around them trimmed to 120 pass.
        var normalized = Normalize(name);

        if (normalized.Length == 0)
        {
            return BlankText;
        }

        // Length counts UTF-16 code units, so characters outside the BMP count as two toward the
        // 120 limit.
        if (normalized.Length > MaximumLength)
        {
            return TooLongText;
        }

        return null;
    }

    /// <summary>
    /// <see langword="true" /> when <paramref name="name" /> may be stored as a
    /// Workspace's name.
    /// </summary>
    public static bool IsUsable(string? name) => Validate(name) is null;

    /// <summary>
    /// <see langword="true" /> when two names are the same Workspace name,
    /// ignoring case and surrounding space.
    /// </summary>
    public static bool AreTheSameName(string? left, string? right) =>
        string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
}
