namespace Allalin.Core;

/// <summary>
/// One run of the application as telemetry sees it: a fresh id per run, the build's version, the
/// operating system and the process architecture. Nothing here names the user or the machine.
/// </summary>
public sealed class TelemetrySessionContext
{
    /// <summary>The longest version text a session carries.</summary>
    public const int MaximumAppVersionLength = 32;

    private TelemetrySessionContext(Guid sessionId, string appVersion, TelemetryOsPlatform platform, TelemetryArchitecture architecture, DateTimeOffset startedAt)
    {
        SessionId = sessionId;
        AppVersion = appVersion;
        Platform = platform;
        Architecture = architecture;
        StartedAt = startedAt;
    }

    public Guid SessionId { get; }

    public string AppVersion { get; }

    public TelemetryOsPlatform Platform { get; }

    public TelemetryArchitecture Architecture { get; }

    public DateTimeOffset StartedAt { get; }

    /// <summary>
    /// Starts a session. The version must be short version text (ASCII letters, digits, dots and
    /// hyphens, starting with a digit), and the platform and architecture must be known, or it throws.
    /// </summary>
    public static TelemetrySessionContext StartSession(
        string appVersion,
        TelemetryOsPlatform platform,
        TelemetryArchitecture architecture,
        TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appVersion);
        if (appVersion.Length > MaximumAppVersionLength || !char.IsAsciiDigit(appVersion[0]) ||
            !appVersion.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '-'))
        {
            throw new ArgumentException("The version must be short version text such as 1.4.2.", nameof(appVersion));
        }

        if (platform == TelemetryOsPlatform.Unknown || !Enum.IsDefined(platform))
        {
            throw new ArgumentOutOfRangeException(nameof(platform), platform, "A session needs a known platform.");
        }

        if (architecture == TelemetryArchitecture.Unknown || !Enum.IsDefined(architecture))
        {
            throw new ArgumentOutOfRangeException(nameof(architecture), architecture, "A session needs a known architecture.");
        }

        return new TelemetrySessionContext(Guid.NewGuid(), appVersion, platform, architecture, (timeProvider ?? TimeProvider.System).GetUtcNow());
    }

    public override string ToString() =>
        $"TelemetrySessionContext {{ SessionId = {SessionId}, AppVersion = {AppVersion}, {Platform}, {Architecture} }}";
}
