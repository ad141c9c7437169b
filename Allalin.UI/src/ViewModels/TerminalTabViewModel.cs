using System.Text;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Porta.Pty;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// A terminal in the workspace tab strip: a local shell, or a shell on an SSH connection. It
/// starts its session, keeps what the session writes (as far back as the scrollback allows), and
/// types snippets into it.
/// </summary>
public sealed partial class TerminalTabViewModel : ShellTabViewModel
{
    private readonly TerminalStarter _start;
    private readonly IUiDispatcher _dispatcher;
    private readonly int _scrollback;
    private readonly TerminalPreferences? _preferences;
    private readonly CancellationTokenSource _closing = new();
    private readonly StringBuilder _output = new();
    private int _lines;
    private TerminalInput? _input;
    private bool _disposed;

    /// <param name="title">What the tab is called: the shell's name, or the SSH connection's.</param>
    /// <param name="shellName">The shell's name, or SSH for a shell on a connection.</param>
    /// <param name="start">Starts the session at a size.</param>
    /// <param name="remoteConnectionId">The SSH connection the shell runs on, or null for a local shell.</param>
    /// <param name="scrollback">How many lines of output are kept.</param>
    /// <param name="dispatcher">Where what the session writes is shown.</param>
    /// <param name="preferences">The text size and colours the terminal is drawn with, followed as they change.</param>
    public TerminalTabViewModel(
        string title,
        string shellName,
        TerminalStarter start,
        Guid? remoteConnectionId,
        int scrollback,
        IUiDispatcher dispatcher,
        Action<ShellTabViewModel> select,
        Action<ShellTabViewModel> close,
        Action<ShellTabViewModel, int>? move = null,
        TerminalPreferences? preferences = null) : base(select, close, move)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(shellName);
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(dispatcher);

        Title = title;
        ShellName = shellName;
        _start = start;
        RemoteConnectionId = remoteConnectionId;
        _scrollback = Math.Max(1, scrollback);
        _dispatcher = dispatcher;
        _preferences = preferences;
        if (_preferences is not null)
        {
            _preferences.Changed += OnPreferencesChanged;
        }
    }

    public override string Title { get; }

    public string ShellName { get; }

    /// <summary>The SSH connection the shell runs on, or null for a local shell.</summary>
    public Guid? RemoteConnectionId { get; }

    public bool IsRemote => RemoteConnectionId is not null;

    /// <summary>Where the session is.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLive))]
    public partial TerminalTabState State { get; private set; }

    /// <summary>The session's pseudo-terminal, while there is one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLive))]
    public partial IPtyConnection? Connection { get; private set; }

    /// <summary>What the session has written, escape sequences and all.</summary>
    [ObservableProperty]
    public partial string Output { get; private set; } = string.Empty;

    /// <summary>Why the session could not start or went away, or null while there is nothing to say.</summary>
    [ObservableProperty]
    public partial string? Problem { get; private set; }

    /// <summary>The text size chosen in the settings, or null for the terminal's own.</summary>
    public double? TextSize => _preferences?.Current.TextSize;

    /// <summary>The background chosen in the settings, or null to follow the theme.</summary>
    public Color? BackgroundColor => TerminalSettings.ToColor(_preferences?.Current.BackgroundColor);

    /// <summary>The text colour chosen in the settings, or null to follow the theme.</summary>
    public Color? TextColor => TerminalSettings.ToColor(_preferences?.Current.TextColor);

    /// <summary>Whether the session is running and takes input.</summary>
    public bool IsLive => State == TerminalTabState.Running && Connection is not null;

    /// <summary>Starts the session; a failure leaves the tab <see cref="TerminalTabState.Failed"/> with the reason.</summary>
    public async Task StartAsync(int columns = TerminalSessions.DefaultColumns, int rows = TerminalSessions.DefaultRows)
    {
        IPtyConnection connection;
        try
        {
            connection = await _start(columns, rows, _closing.Token);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            Problem = exception is TerminalStartException ? exception.Message : Localized.Format("The terminal could not start: {0}", exception.Message);
            State = TerminalTabState.Failed;
            return;
        }

        if (_disposed)
        {
            connection.Dispose();
            return;
        }

        _input = TerminalInput.Direct(connection);
        connection.ProcessExited += OnProcessExited;
        Connection = connection;
        State = TerminalTabState.Running;
        _ = Task.Run(() => ReadAsync(connection));
    }

    /// <summary>Types a snippet into the session, pressing Return after it when <paramref name="runNow"/> is set.</summary>
    public async Task<SnippetSendResult> SendSnippetAsync(string command, bool runNow, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (!IsLive || _input is not { } input)
        {
            return SnippetSendResult.NotConnected;
        }

        var keystrokes = runNow
            ? SnippetKeystrokes.ForRun(command, input.BracketedPasteMode)
            : SnippetKeystrokes.ForPaste(command, input.BracketedPasteMode);
        if (keystrokes is null)
        {
            return SnippetKeystrokes.Clean(command).Trim().Length == 0
                ? SnippetSendResult.Empty
                : SnippetSendResult.MultilineNeedsBracketedPaste;
        }

        try
        {
            await input.SendAsync(keystrokes, cancellationToken);
            return SnippetSendResult.Sent;
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            return SnippetSendResult.Failed;
        }
    }

    /// <summary>Ends the session: the shell is stopped and its pseudo-terminal closed.</summary>
    public override void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _closing.Cancel();
        if (_preferences is not null)
        {
            _preferences.Changed -= OnPreferencesChanged;
        }

        if (Connection is { } connection)
        {
            connection.ProcessExited -= OnProcessExited;
            try
            {
                connection.Kill();
            }
            catch (Exception exception) when (exception is InvalidOperationException or IOException)
            {
                // The shell had already ended.
            }

            connection.Dispose();
        }
    }

    /// <summary>Keeps what the session writes until its output ends.</summary>
    private async Task ReadAsync(IPtyConnection connection)
    {
        var decoder = Encoding.UTF8.GetDecoder();
        var bytes = new byte[8192];
        var characters = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
        try
        {
            int read;
            while ((read = await connection.ReaderStream.ReadAsync(bytes, _closing.Token)) > 0)
            {
                var count = decoder.GetChars(bytes, 0, read, characters, 0);
                var text = new string(characters, 0, count);
                _dispatcher.Post(() => Append(text));
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The session's output ended with the session.
        }
    }

    private void Append(string text)
    {
        _output.Append(text);
        _lines += text.Count(character => character == '\n');
        if (_lines > _scrollback)
        {
            // The oldest lines go, so no more than the scrollback is kept.
            var cut = 0;
            for (; _lines > _scrollback; _lines--)
            {
                while (_output[cut++] != '\n')
                {
                }
            }

            _output.Remove(0, cut);
        }

        Output = _output.ToString();
    }

    /// <summary>A choice made in the settings reaches the open terminal at once.</summary>
    private void OnPreferencesChanged(object? sender, EventArgs args) => _dispatcher.Post(() =>
    {
        OnPropertyChanged(nameof(TextSize));
        OnPropertyChanged(nameof(BackgroundColor));
        OnPropertyChanged(nameof(TextColor));
    });

    private void OnProcessExited(object? sender, PtyExitedEventArgs args) => _dispatcher.Post(() =>
    {
        if (_disposed)
        {
            return;
        }

        // A shell on a connection that ends without an exit status went with its connection.
        State = IsRemote && args.ExitCode < 0 ? TerminalTabState.ConnectionLost : TerminalTabState.Exited;
        Problem = State == TerminalTabState.ConnectionLost
            ? Localized.Of("The SSH connection of this terminal closed.")
            : null;
    });
}
