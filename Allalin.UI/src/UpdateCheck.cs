using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// Asks whether a newer version of the application is available, kept behind an abstraction the window
/// talks to rather than in the view model.
/// </summary>
/// <remarks>
/// <para>
/// A check that cannot be made is a check that went unanswered, never one that said there was nothing new:
/// the result is then <see cref="UpdateCheckResult.CouldNotCheck"/>.
/// </para>
/// <para>
/// Implementations are safe for concurrent <see cref="CheckAsync"/> calls from one shared instance.
/// </para>
/// </remarks>
public abstract class UpdateCheck
{
    /// <summary>
    /// Makes the check. Every way it can fail is mapped to an outcome.
    /// </summary>
    /// <exception cref="OperationCanceledException">
    /// <paramref name="cancellationToken"/> was cancelled - the one thing a caller is expected to let
    /// propagate rather than treat as any other outcome.
    /// </exception>
    public abstract Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Where <see cref="UpdateCheckOptions.Default">the desktop application</see> looks for a newer version,
/// and the options that say how a look is made.
/// </summary>
/// <remarks>
/// Two addresses: a <em>version document</em> this application fetches to compare a version number, and a
/// <em>download page</em> a person is sent to.
/// </remarks>
public sealed class UpdateCheckOptions
{
    /// <summary>
    /// Where the <see cref="UpdateCheckOptions.Default">desktop application</see> asks for the version that
    /// is on offer.
    /// </summary>
    public const string DefaultVersionEndpoint = "https://downloads.product.example/releases/latest.json";

    /// <summary>
    /// Where <see cref="UpdateCheckResult.DownloadPage">the desktop application's announcement</see> sends
    /// its user - a page in a browser.
    /// </summary>
    public const string DefaultDownloadPage = "https://downloads.product.example/";

    /// <summary>
    /// How long a check may take before it is given up on.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The production site's version document and download page, in the usual options.</summary>
    public static UpdateCheckOptions Default { get; } = Create(
        new Uri(DefaultVersionEndpoint),
        new Uri(DefaultDownloadPage));

    /// <summary>
    /// Private, so every instance has passed Create's validation.
    /// </summary>
    private UpdateCheckOptions(Uri versionEndpoint, Uri downloadPage, TimeSpan timeout)
    {
        VersionEndpoint = versionEndpoint;
        DownloadPage = downloadPage;
        Timeout = timeout;
    }

    /// <summary>Where the version document is fetched from.</summary>
    public Uri VersionEndpoint { get; }

    /// <summary>Where an available version is announced: a browser is sent here.</summary>
    public Uri DownloadPage { get; }

    /// <summary>How long the whole check may take.</summary>
    public TimeSpan Timeout { get; }

    /// <summary>
    /// A set of options, validating everything up front: both addresses must pass
    /// <see cref="DownloadPageLauncher.IsOpenablePage"/>, and the timeout must be positive.
    /// </summary>
    /// <param name="timeout">How long the whole check may take; defaults to <see cref="DefaultTimeout"/>.</param>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="ArgumentException">
    /// An address is not an absolute <c>http</c> or <c>https</c> address.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">The timeout is not positive.</exception>
    public static UpdateCheckOptions Create(Uri versionEndpoint, Uri downloadPage, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(versionEndpoint);
        ArgumentNullException.ThrowIfNull(downloadPage);

        // Both addresses use the same rule: IsOpenablePage, an absolute http or https address.
        if (!DownloadPageLauncher.IsOpenablePage(versionEndpoint))
        {
            throw new ArgumentException(
                "The version endpoint must be an absolute http or https address.", nameof(versionEndpoint));
        }

        if (!DownloadPageLauncher.IsOpenablePage(downloadPage))
        {
            throw new ArgumentException(
                "The download page must be an absolute http or https address.", nameof(downloadPage));
        }

        // Null takes the ten-second default, and zero or negative is rejected.
        var chosen = timeout ?? DefaultTimeout;
        if (chosen <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(timeout), chosen, "An update check must be given some time to answer in.");
        }

        return new UpdateCheckOptions(versionEndpoint, downloadPage, chosen);
    }

    /// <summary>
    /// Lists all three values, so a logged options object shows exactly where a check went and how
    /// long it could take.
    /// </summary>
    public override string ToString() =>
        $"UpdateCheckOptions {{ VersionEndpoint = {VersionEndpoint}, DownloadPage = {DownloadPage}, Timeout = {Timeout} }}";
}

/// <summary>
/// What a version check found, built for the window's banner and details screen.
/// </summary>
public sealed class UpdateCheckResult
{
    /// <summary>What is said when a check could not be completed.</summary>
    public static string CouldNotCheckText
    {
        get { return Localized.Of("Allalin could not check for updates this time. It will try again the next time it starts."); }
    }

    /// <summary>
    /// A delegate rather than a string, so the message is produced on each read in the localization
    /// current at that moment, not the one current when the result was made.
    /// </summary>
    private readonly Func<string> _message;

    private UpdateCheckResult(
        UpdateCheckOutcome outcome,
        AppVersion? current,
        AppVersion? available,
        Uri? downloadPage,
        Func<string> message)
    {
        Outcome = outcome;
        Current = current;
        Available = available;
        DownloadPage = downloadPage;
        _message = message;
    }

    /// <summary>What the check concluded.</summary>
    public UpdateCheckOutcome Outcome { get; }

    /// <summary>The version this build is, when it is known; given to <see cref="CouldNotCheck"/> only when
    /// the caller knows it already.</summary>
    public AppVersion? Current { get; }

    /// <summary>The version that is available; set only when
    /// <see cref="Outcome"/> is <see cref="UpdateCheckOutcome.UpdateAvailable"/>.</summary>
    public AppVersion? Available { get; }

    /// <summary>
    /// Where the person is to be sent to take the update; set only when <see cref="Outcome"/> is
    /// <see cref="UpdateCheckOutcome.UpdateAvailable"/>.
    /// </summary>
    public Uri? DownloadPage { get; }

    /// <summary>The sentence to show for the outcome.</summary>
    public string Message => _message();

    /// <summary>Whether the check found a version newer than the one installed - the one case that shows.</summary>
    public bool IsUpdateAvailable => Outcome == UpdateCheckOutcome.UpdateAvailable;

    /// <summary>
    /// The application is current: <paramref name="current"/> is the newest version published.
    /// </summary>
    public static UpdateCheckResult UpToDate(AppVersion current) =>
        new(UpdateCheckOutcome.UpToDate, current, null, null,
            () => Localized.Format("Allalin {0} is up to date.", current));

    /// <summary>
    /// Something newer <paramref name="available"/> is published than the running <paramref name="current"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="ArgumentException">
    /// <paramref name="available"/> is not newer than <paramref name="current"/>, or
    /// <paramref name="downloadPage"/> is not an absolute http or https address.
    /// </exception>
    public static UpdateCheckResult UpdateAvailable(AppVersion current, AppVersion available, Uri downloadPage)
    {
        ArgumentNullException.ThrowIfNull(downloadPage);
        // A version that is not newer is rejected, so a result with IsUpdateAvailable set never
        // points at the running version or an older one.
        if (!available.IsNewerThan(current))
        {
            throw new ArgumentException(
                $"An update can only be announced for a version newer than the one running, and {available} is not newer than {current}.",
                nameof(available));
        }

        // The same check the options use, so the announced download page can always be opened in a
        // browser.
        if (!DownloadPageLauncher.IsOpenablePage(downloadPage))
        {
            throw new ArgumentException(
                "An update can only be announced with an absolute http or https download page behind it.", nameof(downloadPage));
        }

        return new UpdateCheckResult(
            UpdateCheckOutcome.UpdateAvailable, current, available, downloadPage,
            () => Localized.Format("Allalin {0} is available. You are running {1}.", available, current));
    }

    /// <summary>
    /// The check could not be made - never the finding that the application is current; see
    /// <see cref="CouldNotCheckText"/>. <paramref name="current"/> is set only when the caller already
    /// knows it.
    /// </summary>
    public static UpdateCheckResult CouldNotCheck(AppVersion? current) =>
        new(UpdateCheckOutcome.CouldNotCheck, current, null, null, () => CouldNotCheckText);

    /// <summary>
    /// Reads Message, so it too is localized at the moment it is called.
    /// </summary>
    public override string ToString() =>
        $"UpdateCheckResult {{ Outcome = {Outcome}, Message = {Message} }}";
}
