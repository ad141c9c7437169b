namespace Allalin.Core;

/// <summary>
/// One stack frame of a crash, reduced to the type and method it ran in and its IL offset: no file,
/// no line, nothing a name could carry from the machine.
/// </summary>
public sealed record TelemetryStackFrame
{
    /// <summary>What a missing or unusable name is reported as.</summary>
    public const string UnknownMember = "<unknown>";

    /// <summary>The longest name a frame keeps.</summary>
    public const int MaximumNameLength = 256;

    private TelemetryStackFrame(string declaringType, string method, int ilOffset)
    {
        DeclaringType = declaringType;
        Method = method;
        IlOffset = ilOffset;
    }

    public string DeclaringType { get; }

    public string Method { get; }

    /// <summary>The IL offset within the method, or -1 when it is not known.</summary>
    public int IlOffset { get; }

    public static TelemetryStackFrame Create(string? declaringType, string? method, int ilOffset) =>
        new(SanitizeMember(declaringType), SanitizeMember(method), ilOffset < 0 ? -1 : ilOffset);

    /// <summary>
    /// A type or member name as it may be sent: generic arguments in brackets (which carry assembly
    /// names and versions) are cut off, any character that cannot be part of a .NET name is dropped,
    /// and the rest is cut to <see cref="MaximumNameLength"/>. Nothing usable left gives <see cref="UnknownMember"/>.
    /// </summary>
    public static string SanitizeMember(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return UnknownMember;

        var bracket = name.IndexOf('[');
        var kept = bracket >= 0 ? name[..bracket] : name;
        var cleaned = new string(kept.Where(character =>
            char.IsLetterOrDigit(character) || character is '_' or '.' or '`' or '+' or '<' or '>').ToArray());
        if (cleaned.Length > MaximumNameLength)
            cleaned = cleaned[..MaximumNameLength];
        return cleaned.Length == 0 ? UnknownMember : cleaned;
    }

    public override string ToString() => $"{DeclaringType}.{Method}+{IlOffset}";
}
