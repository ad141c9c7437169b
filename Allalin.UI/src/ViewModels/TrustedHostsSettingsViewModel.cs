using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Providers;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The list of SSH servers somebody has chosen to trust, with the choice of forgetting each one.
/// 
/// It reads the same <see cref="KnownHostsFile"/> the connection checks a server against, so forgetting a
/// server here and revisiting the account asks about it again rather than connecting silently.
/// </summary>
public sealed partial class TrustedHostsSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly KnownHostsFile _hostKeys;
    private readonly Func<SshHostKey, Task<bool>> _confirmRemoval;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<TrustedHostsSettingsViewModel> _logger;
    private bool _disposed;

    /// <exception cref="ArgumentNullException">A required part is missing.</exception>
    public TrustedHostsSettingsViewModel(
        KnownHostsFile hostKeys,
        Func<SshHostKey, Task<bool>> confirmRemoval,
        IUiDispatcher dispatcher,
        ILogger<TrustedHostsSettingsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(hostKeys);
        ArgumentNullException.ThrowIfNull(confirmRemoval);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);

        _hostKeys = hostKeys;
        _confirmRemoval = confirmRemoval;
        _dispatcher = dispatcher;
        _logger = logger;

        // The handler is subscribed before the first Load, so a change made during that read still
        // triggers another load.
        _hostKeys.Changed += OnHostKeysChanged;
        Load();
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>The servers somebody trusts, in the order they were added.</summary>
    public ObservableCollection<TrustedHostRowViewModel> Hosts { get; } = [];

    /// <inheritdoc cref="SshHostKeyText.TrustedHostsHeading"/>
    public string Heading => SshHostKeyText.TrustedHostsHeading;

    /// <inheritdoc cref="SshHostKeyText.TrustedHostsExplanation"/>
    public string Explanation => SshHostKeyText.TrustedHostsExplanation;

    /// <inheritdoc cref="SshHostKeyText.NoTrustedHostsText"/>
    public string EmptyText => SshHostKeyText.NoTrustedHostsText;

    /// <summary>Whether there is nothing to show, which is the usual case rather than a problem.</summary>
    public bool HasNoHosts => Hosts.Count == 0 && FailureMessage is null;

    /// <summary>
    /// The reason the list could not be read or changed, or <c>null</c> when it could be.
    /// 
    /// A failure is shown beside an empty list rather than hiding it, since somebody who cannot
    /// remove a server must not be left believing the display is the whole story.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoHosts))]
    public partial string? FailureMessage { get; private set; }

    /// <summary>
    /// Reads the trusted hosts from disk; failing safe on a list that cannot be read.
    /// 
    /// Shown as empty alongside an explanation; it does not throw, since a settings page that cannot open is
    /// no help to somebody trying to recover what is wrong.
    /// </summary>
    public void Load()
    {
        // Rows are cleared before the read, so a failed read leaves an empty list next to the
        // message rather than rows that may be stale.
        Hosts.Clear();

        try
        {
            foreach (SshHostKey key in _hostKeys.List())
            {
                Hosts.Add(new TrustedHostRowViewModel(key, RemoveAsync));
            }

            FailureMessage = null;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The trusted SSH hosts could not be read");
            FailureMessage = SshHostKeyText.TrustedHostsUnreadableText;
        }

        // HasNoHosts depends on Hosts.Count as well, and the FailureMessage notification alone
        // does not fire when only the rows change.
        OnPropertyChanged(nameof(HasNoHosts));
    }

    /// <summary>
    /// Asks somebody to confirm, then forgets the server.
    /// 
    /// Nothing happens once this view has closed, when the row is no longer listed, or when somebody
    /// declines the confirmation.
    /// </summary>
    public async Task RemoveAsync(TrustedHostRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // The confirmation is awaited only once the other checks pass; the page can still close
        // while it is open, and the removal then goes ahead.
        if (_disposed || !Hosts.Contains(row) || !await _confirmRemoval(row.Key))
        {
            return;
        }

        try
        {
            _hostKeys.Remove(row.Key);
            _logger.LogInformation("Stopped trusting the SSH host key {Key}", row.Key);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The SSH host key {Key} could not be removed from the trusted list", row.Key);
            // The list is not reloaded here, so the row stays visible next to the message.
            FailureMessage = SshHostKeyText.RemoveFailedText;
            return;
        }

        // The list is reloaded from the file, not the row removed locally, so the list matches
        // what was actually written.
        Load();
    }

    /// <summary>Stops reacting once this view is open no more.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unsubscribing lets the file stop holding on to this view; callbacks already posted still
        // check _disposed.
        _hostKeys.Changed -= OnHostKeysChanged;
        StopRedrawingWhenTheLanguageChanges();
    }

    /// <inheritdoc />
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();

        foreach (TrustedHostRowViewModel row in Hosts)
        {
            // Row text comes from the current language each time it is read, so the rows are asked
            // to notify again.
            row.RefreshLocalizedText();
        }
    }

    private void OnHostKeysChanged(object? sender, EventArgs args)
    {
        // The file may be rewritten from another thread, so the list is only rebuilt on the interface thread.
        _dispatcher.Post(() =>
        {
            if (!_disposed)
            {
                // A load posted before Dispose can run after it, and it is skipped then.
                Load();
            }
        });
    }
}

/// <summary>One trusted server, as a row in the settings page.</summary>
public sealed partial class TrustedHostRowViewModel : ViewModelBase
{
    private readonly Func<TrustedHostRowViewModel, Task> _remove;

    /// <exception cref="ArgumentNullException">A required part is missing.</exception>
    public TrustedHostRowViewModel(SshHostKey key, Func<TrustedHostRowViewModel, Task> remove)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(remove);

        Key = key;
        _remove = remove;
    }

    /// <summary>The server this row stands for.</summary>
    public SshHostKey Key { get; }

    /// <summary>Which hosts the key was seen for, for instance <c>[files.example.com]:2222</c>.</summary>
    public string Host => Key.HostPattern;

    /// <summary>The kind of key the server presents.</summary>
    public string KeyType => Key.Algorithm;

    /// <summary>The server's host key fingerprint.</summary>
    public string Fingerprint => Key.Fingerprint;

    /// <inheritdoc cref="SshHostKeyText.RemoveText"/>
    public string RemoveText => SshHostKeyText.RemoveText;

    /// <summary>The stable name for the remove command of this host key.</summary>
    public string RemoveName => SshHostKeyText.RemoveNameFor(Key);

    /// <summary>Everything about the row for somebody who cannot see it, said in one piece.</summary>
    public string AccessibleName => $"{Host}, {KeyType}, {Fingerprint}";

    /// <summary>Stops trusting this host key.</summary>
    [RelayCommand]
    private Task Remove() => _remove(this);
}
