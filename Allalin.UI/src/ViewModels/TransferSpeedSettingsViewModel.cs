using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One way of answering "how fast?" in the transfer speed settings: no limit at all, or a
/// limit in bytes per second.
/// </summary>
/// <param name="BytesPerSecond"><c>null</c> means transfers are not limited.</param>
public sealed record TransferSpeedChoice(long? BytesPerSecond)
{
    /// <summary>The words for this choice, in whichever language is showing now.</summary>
    public string Label => LabelFor(BytesPerSecond);

    /// <summary>The words for the choice that means no limit, wherever they are shown.</summary>
    public static string UnlimitedText => Localized.Of("Unlimited");

    /// <summary>
    /// The words for a limit in bytes per second, such as <c>256 KB/s</c> or <c>1 MB/s</c>, or
    /// "Unlimited" when there is no limit. A limit that is not a whole number of megabytes is
    /// shown in kilobytes instead of being rounded.
    /// </summary>
    public static string LabelFor(long? bytesPerSecond)
    {
        if (bytesPerSecond is not { } speed)
        {
            return UnlimitedText;
        }

        // Megabytes are used only for an exact multiple of 1048576, so 2097152 reads "2 MB/s"
        // while 1572864 reads "1536 KB/s"; anything under 1024 becomes "0 KB/s" by integer
        // division.
        return speed >= 1024L * 1024L && speed % (1024L * 1024L) is 0
            ? Localized.Format("{0} MB/s", (speed / (1024L * 1024L)).ToString(System.Globalization.CultureInfo.InvariantCulture))
            : Localized.Format("{0} KB/s", (speed / 1024L).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <inheritdoc />
    public override string ToString() => Label;
}

/// <summary>
/// The settings page where someone chooses how fast transfers may go up and down.
///
/// It is a page rather than a dialog of its own: a transfer already under way adopts a new limit
/// the instant it is chosen.
/// </summary>
public partial class TransferSpeedSettingsViewModel : ViewModelBase
{
    private readonly StoredTransferBandwidth _stored;
    private readonly ILogger<TransferSpeedSettingsViewModel> _logger;
    private readonly object _sync = new();

    /// <summary>The words shown as the title of the page, whichever language is selected now.</summary>
    public static string Heading => Localized.Of("Transfer speed");

    /// <summary>The words explaining what the limits do, whichever language is selected now.</summary>
    public static string Explanation => Localized.Of(
        "Limit how fast Allalin uploads and downloads, so transfers leave room for everything else on your network. Each limit is shared by every transfer running in that direction.");

    /// <summary>The words labelling the choice of uploading speed, whichever language is selected now.</summary>
    public static string UploadLabel => Localized.Of("Maximum upload speed");

    /// <summary>The words labelling the choice of downloading speed, whichever language is selected now.</summary>
    public static string DownloadLabel => Localized.Of("Maximum download speed");

    /// <summary>The words telling somebody that a change takes effect at once, whichever language is selected now.</summary>
    public static string AppliesNotice => Localized.Of("A change applies at once, including to transfers that are already running.");

    /// <summary>The words shown when a changed limit could not be remembered, whichever language is selected now.</summary>
    public static string SaveFailureText => Localized.Of("Allalin could not remember these speed limits, so they will be back to unlimited the next time Allalin starts. They do apply for the rest of this session.");

    /// <summary>The limits somebody may choose between, besides having no limit at all.</summary>
    public static IReadOnlyList<long?> OfferedLimits { get; } =
    [
        null,
        128L * 1024L, 256L * 1024L, 512L * 1024L,
        1024L * 1024L, 2L * 1024L * 1024L, 5L * 1024L * 1024L,
        10L * 1024L * 1024L, 20L * 1024L * 1024L, 50L * 1024L * 1024L, 100L * 1024L * 1024L,
    ];

    /// <summary>
    /// True while Rebuild assigns the selections, so the change callbacks do not save values that
    /// only came from loading or relabelling.
    /// </summary>
    private bool _seeding;
    /// <summary>
    /// The tail of the chain of saves; every new save waits on it, and it is only read or replaced
    /// under _sync.
    /// </summary>
    private Task _writes = Task.CompletedTask;

    /// <exception cref="ArgumentNullException">A required part is missing.</exception>
    public TransferSpeedSettingsViewModel(StoredTransferBandwidth stored, ILogger<TransferSpeedSettingsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(logger);

        _stored = stored;
        _logger = logger;
        Rebuild(stored.UploadBytesPerSecond, stored.DownloadBytesPerSecond);
        RedrawWhenTheLanguageChanges();
    }

    /// <inheritdoc cref="Heading"/>
    public string HeadingText => Heading;

    /// <inheritdoc cref="Explanation"/>
    public string ExplanationText => Explanation;

    /// <inheritdoc cref="UploadLabel"/>
    public string UploadText => UploadLabel;

    /// <inheritdoc cref="DownloadLabel"/>
    public string DownloadText => DownloadLabel;

    /// <inheritdoc cref="AppliesNotice"/>
    public string AppliesText => AppliesNotice;

    /// <summary>The ways offered when sending, already translated for the language in use now.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<TransferSpeedChoice> UploadChoices { get; private set; } = [];

    /// <summary>The ways offered when downloading, already translated for the language in use now.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<TransferSpeedChoice> DownloadChoices { get; private set; } = [];

    [ObservableProperty]
    public partial TransferSpeedChoice? SelectedUpload { get; set; }

    [ObservableProperty]
    public partial TransferSpeedChoice? SelectedDownload { get; set; }

    /// <summary>
    /// Words for somebody whose changed limit could not be remembered, so that the limit being lost
    /// the next time the application starts is never silent; <c>null</c> once a limit has been remembered.
    /// </summary>
    [ObservableProperty]
    public partial string? SaveFailureMessage { get; private set; }

    /// <summary>
    /// Lets a test wait for a limit being remembered rather than guess how long that takes, which
    /// somebody choosing a limit never has to do.
    /// </summary>
    internal Task WritesInFlight
    {
        get
        {
            lock (_sync)
            {
                return _writes;
            }
        }
    }

    /// <summary>
    /// The choices to offer, with the value somebody already has included even when it is not one
    /// of the offered limits.
    /// 
    /// A limit somebody wrote by hand is kept as it is, so the page must be able to show it.
    /// </summary>
    internal static IReadOnlyList<TransferSpeedChoice> ChoicesIncluding(long? bytesPerSecond)
    {
        // The value is clamped before it is added, so the entry added here is the same one Rebuild
        // later searches for with the same clamp; otherwise First would throw.
        long? current = TransferBandwidth.Clamp(bytesPerSecond);
        // Distinct stops a stored value that matches an offered limit from being listed twice, and
        // sorting null as long.MinValue keeps the no-limit choice first.
        return OfferedLimits
            .Append(current)
            .Distinct()
            .OrderBy(limit => limit ?? long.MinValue)
            .Select(limit => new TransferSpeedChoice(limit))
            .ToList();
    }

    /// <inheritdoc />
    protected override void RedrawForLanguage()
    {
        // A choice chosen means the same number of bytes whatever it is called, so the words can be replaced
        // while the choice stays.
        long? upload = SelectedUpload?.BytesPerSecond ?? _stored.UploadBytesPerSecond;
        // A selected choice wins over the stored value, so a limit chosen but not yet saved
        // survives a change of language.
        long? download = SelectedDownload?.BytesPerSecond ?? _stored.DownloadBytesPerSecond;

        // Rebuild replaces the choice lists, so the selections must be taken before this call,
        // while they still point into the old lists.
        Rebuild(upload, download);

        base.RedrawForLanguage();
    }

    private void Rebuild(long? upload, long? download)
    {
        // The flag is cleared in finally, so an exception here cannot leave saving switched off
        // for good.
        _seeding = true;
        try
        {
            UploadChoices = ChoicesIncluding(upload);
            DownloadChoices = ChoicesIncluding(download);
            // Upload is selected before download, so a change of upload alone would see the old
            // download; Remember relies on _seeding, not on this order.
            SelectedUpload = UploadChoices.First(choice => choice.BytesPerSecond == TransferBandwidth.Clamp(upload));
            SelectedDownload = DownloadChoices.First(choice => choice.BytesPerSecond == TransferBandwidth.Clamp(download));
        }
        finally
        {
            _seeding = false;
        }
    }

    partial void OnSelectedUploadChanged(TransferSpeedChoice? value) => Remember();

    partial void OnSelectedDownloadChanged(TransferSpeedChoice? value) => Remember();

    /// <summary>
    /// Takes the choice just made and remembers it as the new limit.
    /// 
    /// Several quick changes queue in the order they were made, so an older write cannot land after
    /// a newer one and leave a session with a different limit than it is now showing.
    /// </summary>
    private void Remember()
    {
        // Both selections are needed to save one pair, and a null one only shows up in the middle
        // of a rebuild.
        if (_seeding || SelectedUpload is null || SelectedDownload is null)
        {
            return;
        }

        // An earlier warning is cleared as soon as a new save is queued; a failure of that save
        // sets it again.
        SaveFailureMessage = null;
        long? upload = SelectedUpload.BytesPerSecond;
        long? download = SelectedDownload.BytesPerSecond;

        lock (_sync)
        {
            // Each save awaits the save before it, so writes reach the store in the order the
            // choices were made.
            _writes = SaveAfterAsync(_writes, upload, download);
        }
    }

    private async Task SaveAfterAsync(Task previousWrite, long? upload, long? download)
    {
        // Any failure of the earlier save is caught inside that save, so this await does not throw
        // and the chain keeps going.
        await previousWrite;

        try
        {
            // No cancellation is passed, so a queued save still runs even after the page has
            // closed.
            await _stored.SetAsync(upload, download, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // The remembered limits could not be updated for next time, so owning up to this session's limit not
            // surviving the next start is never missed.
            _logger.LogWarning(exception, "The transfer speed limits could not be persisted");
            // Set after an await, so this can happen away from the thread that made the choice.
            SaveFailureMessage = SaveFailureText;
        }
    }
}
