/*
 * Creates one expiring download link for a file on an active connection and can copy it to an
 * optional clipboard. The chosen lifetime and the path go to ShareLinks, and the returned URL
 * fills Link. Link then decides whether the expiry picker, Create and Copy are offered. Forget
 * cancels a creation still running and clears the link, which offers creation again.
 */
namespace Allalin.UI.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.UI.Localization;

/// <summary>
/// The "Share link" dialog: choose how long the link lasts, create it, copy it. The link is a capability,
/// so it is held only while the dialog is open and dropped by <see cref="Forget"/>.
/// </summary>
public sealed partial class ShareLinkViewModel : ViewModelBase
{
    private readonly ShareLinks _shareLinks;
    private readonly ActiveConnection _connection;
    private readonly string _path;
    private readonly SystemClipboard? _clipboard;

    public ShareLinkViewModel(ShareLinks shareLinks, ActiveConnection connection, string path, string name, SystemClipboard? clipboard = null)
    {
        ArgumentNullException.ThrowIfNull(shareLinks);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _shareLinks = shareLinks;
        _connection = connection;
        _path = path;
        _clipboard = clipboard;
        Name = name;
        // Starts at the second choice, one day; ExpiryChoices is already set before this body
        // runs.
        SelectedExpiry = ExpiryChoices[1];
    }

    /// <summary>The file's name.</summary>
    public string Name { get; }

    public string Heading => Localized.Format("Share \"{0}\"", Name);

    public string HeadingToolTip => _path;

    public string Explanation => Localized.Of(
        "Anyone who has the link can download this file until it expires, without signing in.");

    public string ExpiryLabel => Localized.Of("Link lasts");

    public string CreateLabel => Localized.Of("Create link");

    public string CopyLabel => Localized.Of("Copy link");

    public string CloseLabel => Localized.Of("Close");

    public string LinkAccessibleName => Localized.Of("Share link");

    /// <summary>The lifetimes offered, all within what a share link may last.</summary>
    public IReadOnlyList<ShareLinkExpiry> ExpiryChoices { get; } =
    [
        new(TimeSpan.FromHours(1), () => Localized.Of("1 hour")),
        new(TimeSpan.FromDays(1), () => Localized.Of("1 day")),
        new(ShareLinkLifetime.Maximum, () => Localized.Of("7 days")),
    ];

    [ObservableProperty]
    public partial ShareLinkExpiry SelectedExpiry { get; set; }

    /// <summary>
    /// Each change of Link re-checks both commands and both derived flags. Creating a link turns
    /// Create off and Copy on, and Forget reverses that.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLink))]
    [NotifyPropertyChangedFor(nameof(IsChoosingExpiry))]
    [NotifyCanExecuteChangedFor(nameof(CopyCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    public partial string? Link { get; private set; }

    [ObservableProperty]
    public partial string? ExpiresDescription { get; private set; }

    [ObservableProperty]
    public partial string? Status { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailure))]
    public partial string? Failure { get; private set; }

    /// <summary>
    /// Only Create depends on this; Copy depends only on Link and the clipboard.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    public partial bool IsBusy { get; private set; }

    public bool HasLink => Link is not null;

    public bool HasFailure => Failure is not null;

    /// <summary>The expiry is chosen until a link exists.</summary>
    public bool IsChoosingExpiry => Link is null;

    /// <summary>
    /// Allows one link per open dialog: Create stays off once a link exists, until Forget clears
    /// it.
    /// </summary>
    private bool CanCreate => !IsBusy && Link is null;

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        Failure = null;
        Status = Localized.Of("Creating the link...");
        try
        {
            // The token belongs to the command, and Forget cancels it through
            // CreateCommand.Cancel.
            var result = await _shareLinks.CreateAsync(_connection, _path, SelectedExpiry.Lifetime, cancellationToken);
            if (!result.IsSuccess)
            {
                // A refused creation shows the service's message and leaves Link null, so Create
                // is offered again.
                Failure = result.ErrorMessage;
                Status = null;
                return;
            }

            Link = result.GetUrl().AbsoluteUri;
            ExpiresDescription = Localized.Format("Expires {0}", VersionHistoryRow.FormatWhen(result.ExpiresAt));
            Status = Localized.Of("The link is ready.");
        }
        catch (OperationCanceledException)
        {
            // A cancelled creation shows no status; Failure was already cleared at the start.
            Status = null;
        }
        finally
        {
            // Reset in every outcome, so Create can run again when no link was made.
            IsBusy = false;
        }
    }

    private bool CanCopy => Link is not null && _clipboard is not null;

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task CopyAsync(CancellationToken cancellationToken)
    {
        // Checked again because Execute can be called without consulting CanCopy.
        if (Link is not { } link || _clipboard is null)
        {
            return;
        }

        // When SetTextAsync returns false, the status asks the user to select and copy the link by
        // hand.
        Status = await _clipboard.SetTextAsync(link, cancellationToken)
            ? Localized.Of("The link is on the clipboard.")
            : Localized.Of("The link could not be put on the clipboard; select it and copy it instead.");
    }

    /// <summary>Drops the link from memory and stops a creation still running.</summary>
    public void Forget()
    {
        // Cancels first so a creation in flight stops; clearing Link then turns Create and the
        // expiry picker back on.
        CreateCommand.Cancel();
        Link = null;
        ExpiresDescription = null;
    }
}

/// <summary>One lifetime the share link dialog offers.</summary>
public sealed class ShareLinkExpiry(TimeSpan lifetime, Func<string> label)
{
    public TimeSpan Lifetime { get; } = lifetime;

    /// <summary>
    /// Calls the label on every use, so a list showing this choice picks up the current language.
    /// </summary>
    public override string ToString() => label();
}
