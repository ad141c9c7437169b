namespace Allalin.UI;

/// <summary>
/// What telemetry is about to say about itself, written once so that the prompt that
/// asks and the dialog a user can reread afterwards cannot describe two different
/// programs.
///
/// Keeping the wording out of <see cref="TelemetryConsentViewModel"/> is what makes
/// it testable at all: a view model that built its own sentences would be one a test
/// reads rather than one a user heard, and the rule being enforced here is about the
/// sentences.
/// </summary>
public static class TelemetryDisclosure
{
    public static string Heading => Localization.Localized.Of("Help improve Allalin");

    public static string ToggleLabel => Localization.Localized.Of("Send anonymous usage data");

    /// <summary>
    /// Each sentence here is a promise about behaviour elsewhere; changing the telemetry plumbing
    /// means changing the matching line, and the reverse.
    /// </summary>
    public static string OffByDefaultNotice => Localization.Localized.Of("This is off unless you turn it on, and nothing is sent while it is off.");

    public static string StopsImmediatelyNotice => Localization.Localized.Of("Turning it off stops Allalin sending anything straight away, without a restart.");

    public static string CollectedHeading => Localization.Localized.Of("While this is on, Allalin sends:");

    public static string NeverCollectedHeading => Localization.Localized.Of("Allalin never sends, whether this is on or off:");

    /// <summary>
    /// What is sent, kept to items the plumbing can really back up. A sentence that
    /// wants hedging ("usually", "roughly") is the disclosure getting ahead of the
    /// behaviour, so those are what was cut.
    /// </summary>
    public static IReadOnlyList<string> Collected =>
    [
        Localization.Localized.Of("Counts of which features you use, such as how many transfers you started. Not what you transferred."),
        Localization.Localized.Of("Crash reports, meaning the technical trace of what broke. No file paths and no file contents are included."),
        Localization.Localized.Of("Performance measurements, such as how long a folder took to open.")
    ];

    /// <summary>
    /// What is never sent, each named because it is something Allalin can plausibly
    /// be thought to be taking.
    /// </summary>
    public static IReadOnlyList<string> NeverCollected =>
    [
        Localization.Localized.Of("The names of your files or folders."),
        Localization.Localized.Of("The contents of your files."),
        Localization.Localized.Of("Your credentials. Passwords, keys and passphrases never leave this computer."),
        Localization.Localized.Of("The names of your buckets, containers or remote folders."),
        Localization.Localized.Of("Your IP address, beyond which country you are in.")
    ];
}
