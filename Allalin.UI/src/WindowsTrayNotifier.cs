/*
 * Shows native notifications through Shell_NotifyIcon, driven from a hidden window whose message
 * loop runs on a dedicated STA background thread. The first ShowAsync call starts that thread
 * through EnsureStartedAsync and waits on _ready for the window. Under _sync, it then adds the
 * icon if it is missing and sends a Modify carrying the balloon text. The loop thread turns icon
 * callbacks into activation events, re-adds the icon after a shell restart, and ends on WM_CLOSE.
 * Dispose removes the icon, posts that close and briefly joins the thread.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Allalin.UI;

/// <summary>
/// Raises native notifications in the Windows notification area (<see
/// href="https://learn.microsoft.com/windows/win32/api/shellapi/nf-shellapi-shell_notifyiconw">
/// Shell_NotifyIcon</see>).
/// <para>
/// A notification icon must be handled on a thread that pumps messages, so a
/// hidden window and its message loop run on a dedicated background thread.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsTrayNotifier : SystemNotifier
{
    /// <summary>How long the first notification waits for the icon to appear.</summary>
    public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Paired with the hidden window's handle, this identifies the icon. Add, Modify and Delete
    /// must all use the same pair, which NewData always fills in.
    /// </summary>
    private const uint IconId = 1;

    /// <summary>The callback message the icon sends to the hidden window (WM_APP + 1).</summary>
    private const uint TrayIconMessage = 0x8001;

    /// <summary>NIN_SELECT: the icon was selected with the mouse.</summary>
    private const int NotifyIconSelect = 0x400;

    /// <summary>NIN_KEYSELECT: the icon was selected with the keyboard.</summary>
    private const int NotifyIconKeySelect = 0x401;

    /// <summary>NIN_BALLOONUSERCLICK: the user clicked the notification.</summary>
    private const int NotifyIconBalloonUserClick = 0x405;

    /// <summary>NIF_SHOWTIP: show the standard tooltip.</summary>
    private const uint ShowTipFlag = 0x80;

    private readonly ILogger<WindowsTrayNotifier> _logger;

    /// <summary>
    /// The native procedure. Held in a field so the delegate is rooted for as
    /// long as the notifier's native window is alive.
    /// </summary>
    private WindowsTrayNativeMethods.WindowProcedure? _procedure;

    private Thread? _thread;
    private nint _window;
    private nint _icon;
    private bool _ownsIcon;
    private bool _iconAdded;
    /// <summary>
    /// The registered TaskbarCreated message id, set on the loop thread. It stays zero if
    /// registration fails, and HandleMessage then ignores it.
    /// </summary>
    private uint _taskbarCreated;
    /// <summary>
    /// Incremented under _sync only when a notification is shown, so the first shown gets 1. A
    /// failed show uses up no id.
    /// </summary>
    private long _lastId;
    /// <summary>
    /// Written under _sync but read by the loop thread through Interlocked.Read, so the 64-bit
    /// value is never read torn.
    /// </summary>
    private long _lastShownId;
    private bool _disposed;
    private readonly object _sync = new();
    /// <summary>
    /// Set to true once the window exists, or to false if setup threw. TrySetResult means only the
    /// first outcome sticks. Continuations run asynchronously, so awaiting callers never resume on
    /// the message loop thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// A fresh GUID per instance gives each notifier its own window class name, so two instances
    /// never collide in RegisterClassExW.
    /// </summary>
    private readonly string _className =
        $"AllalinNotificationArea.{Guid.NewGuid():N}";

    /// <summary>Creates a notifier.</summary>
    public WindowsTrayNotifier(ILogger<WindowsTrayNotifier> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <inheritdoc />
    public override string Description => "the Windows notification area";

    /// <inheritdoc />
    public override async Task<long?> ShowAsync(
        NativeNotification notification,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notification);

        // This is false when the notifier is disposed, when setup failed or when start-up timed
        // out. The caller then gets null instead of an id.
        if (!await EnsureStartedAsync(cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        lock (_sync)
        {
            // The icon is added lazily on the first show, on the caller's thread, while _sync is
            // held.
            if (_disposed || !EnsureIconAdded())
            {
                return null;
            }

            var data = NewData();
            data.uFlags = WindowsTrayNativeMethods.Nif.Info;
            // The caps 63 and 255 are one less than the NOTIFYICONDATAW title and text buffers of
            // 64 and 256 characters, which leaves room for the terminator.
            data.szInfoTitle = BalloonText.Fit(notification.Title, 63);
            data.szInfo = BalloonText.Fit(notification.Message, 255);
            data.dwInfoFlags = BalloonText.FlagsFor(notification);

            if (!WindowsTrayNativeMethods.Shell_NotifyIconW(
                    WindowsTrayNativeMethods.Nim.Modify,
                    ref data))
            {
                _logger.LogWarning(
                    "The Windows notification area did not show \"{Title}\" (error {Error})",
                    notification.Title,
                    Marshal.GetLastWin32Error());
                return null;
            }

            // For example, after two successful shows the third returns 3. The balloon-click
            // handler then reports id 3 as well.
            return _lastShownId = ++_lastId;
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        nint window;
        lock (_sync)
        {
            // Dispose runs its cleanup only once, and later calls return here.
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_iconAdded)
            {
                // Delete only needs the hWnd and uID that NewData supplies.
                var data = NewData();
                WindowsTrayNativeMethods.Shell_NotifyIconW(
                    WindowsTrayNativeMethods.Nim.Delete,
                    ref data);
                _iconAdded = false;
            }

            // Only an icon extracted from the executable is destroyed here. The stock icon from
            // LoadIconW is left alone.
            if (_ownsIcon && _icon != 0)
            {
                WindowsTrayNativeMethods.DestroyIcon(_icon);
            }

            _icon = 0;
            // The handle is copied under the lock, but the posting and joining happen outside it.
            // The loop thread may itself need _sync when it handles TaskbarCreated, and joining
            // while holding the lock could then deadlock.
            window = _window;
        }

        // The message loop ends when WM_DESTROY posts WM_QUIT, and the thread
        // does its own cleanup in the finally block of RunMessageLoop. Waiting
        // a moment is enough.
        if (window != 0)
        {
            WindowsTrayNativeMethods.PostMessageW(
                window,
                WindowsTrayNativeMethods.WindowMessageTypes.Close,
                0,
                0);
            // The wait is bounded. A thread still running after two seconds is left behind, and
            // since it is a background thread it does not hold up process exit.
            _thread?.Join(TimeSpan.FromSeconds(2));
        }
    }

    private async Task<bool> EnsureStartedAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return false;
            }

            // The thread is created once. Later callers just await the same _ready task.
            if (_thread is null)
            {
                _thread = new Thread(RunMessageLoop)
                {
                    IsBackground = true,
                    Name = "Allalin notification area"
                };
                // The apartment state must be set before Start.
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
            }
        }

        try
        {
            // A timeout is caught and reported as false. Cancellation throws
            // OperationCanceledException to the caller. _ready may still complete later, so a
            // later call can succeed.
            return await _ready.Task.WaitAsync(StartTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("The Windows notification area did not start in time");
            return false;
        }
    }

    private void RunMessageLoop()
    {
        // A null module name returns the handle of the process's own executable.
        var instance = WindowsTrayNativeMethods.GetModuleHandleW(null);

        try
        {
            // The delegate goes into the field before its function pointer is taken, so the native
            // window never calls a collected delegate.
            _procedure = HandleMessage;

            var windowClass = new WindowsTrayNativeMethods.WindowClass
            {
                cbSize = (uint)Marshal.SizeOf<WindowsTrayNativeMethods.WindowClass>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_procedure),
                hInstance = instance,
                lpszClassName = _className
            };

            if (WindowsTrayNativeMethods.RegisterClassExW(ref windowClass) == 0)
            {
                throw new InvalidOperationException(
                    $"RegisterClassEx failed with {Marshal.GetLastWin32Error()}.");
            }

            // The shell broadcasts this message to top-level windows when the taskbar is created
            // again.
            _taskbarCreated = WindowsTrayNativeMethods.RegisterWindowMessageW("TaskbarCreated");

            // The window has style 0, a size of zero and no parent. That makes it an invisible
            // top-level window, the kind that receives broadcasts such as TaskbarCreated.
            _window = WindowsTrayNativeMethods.CreateWindowExW(
                0,
                _className,
                ApplicationName,
                0,
                0, 0, 0, 0,
                nint.Zero,
                nint.Zero,
                instance,
                nint.Zero);

            if (_window == 0)
            {
                throw new InvalidOperationException(
                    $"CreateWindowEx failed with {Marshal.GetLastWin32Error()}.");
            }

            // This is signalled only after _window is set, so NewData never hands Shell_NotifyIcon
            // a zero handle once a show proceeds.
            _ready.TrySetResult(true);

            // GetMessageW returns 0 for WM_QUIT and -1 on error. Testing for greater than zero
            // ends the loop in both cases.
            while (WindowsTrayNativeMethods.GetMessageW(out var message, 0, 0, 0) > 0)
            {
                WindowsTrayNativeMethods.TranslateMessage(ref message);
                WindowsTrayNativeMethods.DispatchMessageW(ref message);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The Windows notification area could not be set up");
            // If the loop throws after _ready was already set to true, this call has no effect.
            _ready.TrySetResult(false);
        }
        finally
        {
            // The class is unregistered after the window is gone, on the failure paths as well.
            WindowsTrayNativeMethods.UnregisterClassW(_className, instance);
        }
    }

    private nint HandleMessage(nint window, uint message, nint wParam, nint lParam)
    {
        try
        {
            if (message == TrayIconMessage)
            {
                // Under icon version 4, set in EnsureIconAdded, the low word of lParam carries the
                // event. For example, 0x00010405 decodes to 0x405, a balloon click.
                switch ((int)(lParam & 0xFFFF))
                {
                    case NotifyIconSelect:
                    case NotifyIconKeySelect:
                        // Selecting the icon itself relates to no notification, so id 0 is raised.
                        RaiseActivated(0, DefaultActionKey);
                        break;

                    case NotifyIconBalloonUserClick:
                        // The most recently shown id is what gets reported.
                        RaiseActivated(Interlocked.Read(ref _lastShownId), DefaultActionKey);
                        break;
                }

                return 0;
            }

            // The non-zero check keeps a failed registration from matching message 0.
            if (message == _taskbarCreated && _taskbarCreated != 0)
            {
                // The shell restarted (Explorer does this, and it loses every
                // notification area icon). Put ours back.
                lock (_sync)
                {
                    // The icon is restored only if it had been added. Clearing the flag forces a
                    // fresh Add. If that Add fails, the flag stays false and the next ShowAsync
                    // tries again.
                    if (_iconAdded && !_disposed)
                    {
                        _iconAdded = false;
                        EnsureIconAdded();
                    }
                }

                return 0;
            }

            switch (message)
            {
                // Dispose posts WM_CLOSE. DestroyWindow then produces WM_DESTROY, whose quit
                // message ends the loop.
                case WindowsTrayNativeMethods.WindowMessageTypes.Close:
                    WindowsTrayNativeMethods.DestroyWindow(window);
                    return 0;
                case WindowsTrayNativeMethods.WindowMessageTypes.Destroy:
                    WindowsTrayNativeMethods.PostQuitMessage(0);
                    return 0;
            }
        }
        catch (Exception exception)
        {
            // Exceptions are logged instead of being thrown back through the native callback, and
            // the message falls through to default handling.
            _logger.LogWarning(exception, "The Windows notification area could not handle a message");
        }

        return WindowsTrayNativeMethods.DefWindowProcW(window, message, wParam, lParam);
    }

    // ---- Native icon ------------------------------------------------------

    private bool EnsureIconAdded()
    {
        // Callers hold _sync.
        if (_iconAdded)
        {
            return true;
        }

        if (_icon == 0)
        {
            // The icon is loaded once and reused when the icon is re-added after a shell restart.
            _icon = LoadApplicationIcon(out _ownsIcon);
        }

        var data = NewData();
        // The Message flag routes icon events to the window as TrayIconMessage. ShowTipFlag keeps
        // the standard tooltip under version 4.
        data.uFlags = WindowsTrayNativeMethods.Nif.Message
                    | WindowsTrayNativeMethods.Nif.Icon
                    | WindowsTrayNativeMethods.Nif.Tip
                    | ShowTipFlag;
        data.uCallbackMessage = TrayIconMessage;
        data.hIcon = _icon;
        data.szTip = ApplicationName;

        if (!WindowsTrayNativeMethods.Shell_NotifyIconW(WindowsTrayNativeMethods.Nim.Add, ref data))
        {
            _logger.LogWarning(
                "Allalin's notification area icon could not be added (error {Error})",
                Marshal.GetLastWin32Error());
            return false;
        }

        // SetVersion is sent only after a successful Add, and its result is ignored. Version 4
        // sets the lParam layout that HandleMessage decodes.
        data.uVersion = WindowsTrayNativeMethods.NotifyIconVersion.Vista;
        WindowsTrayNativeMethods.Shell_NotifyIconW(WindowsTrayNativeMethods.Nim.SetVersion, ref data);

        _iconAdded = true;
        return true;
    }

    /// <summary>
    /// Every Shell_NotifyIcon call starts from this structure with its size, window and icon id set
    /// and its text fields empty. Callers then add the flags they need.
    /// </summary>
    private WindowsTrayNativeMethods.NotifyIconData NewData() =>
        new()
        {
            cbSize = (uint)Marshal.SizeOf<WindowsTrayNativeMethods.NotifyIconData>(),
            hWnd = _window,
            uID = IconId,
            szTip = string.Empty,
            szInfo = string.Empty,
            szInfoTitle = string.Empty
        };

    /// <summary>
    /// Allalin's own executable icon. Falls back to the generic application
    /// icon.
    /// </summary>
    private static nint LoadApplicationIcon(out bool owned)
    {
        owned = false;

        var processPath = Environment.ProcessPath;
        // Index 0 with a count of 1 asks for the first icon in both sizes, and the return value is
        // the number of icons extracted.
        if (processPath is not null &&
            WindowsTrayNativeMethods.ExtractIconExW(processPath, 0, out var largeIcon, out var smallIcon, 1) > 0)
        {
            // When both sizes arrive, the small one is kept and the large one destroyed, so only
            // the kept handle is owned.
            if (largeIcon != 0 && smallIcon != 0)
            {
                WindowsTrayNativeMethods.DestroyIcon(largeIcon);
            }

            var icon = smallIcon != 0 ? smallIcon : largeIcon;
            if (icon != 0)
            {
                owned = true;
                return icon;
            }
        }

        // This is the shared stock application icon, so owned stays false.
        return WindowsTrayNativeMethods.LoadIconW(0, WindowsTrayNativeMethods.IdiApplication);
    }
}
