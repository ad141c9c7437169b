/*
 * Avalonia application entry point: it loads the XAML styles, then, once the framework is up,
 * wires crash capture, the chosen style and window fitting. With a classic desktop lifetime it
 * resolves MainViewModel, builds MainWindow and hooks a series of optional services. Each of those
 * services is fetched with GetService and skipped when it is not registered. Several hooks wait
 * for the window's first Opened event through a handler that removes itself, so each runs once.
 * StartupTimeline marks follow these steps and are reported once the sidebar's first load ends.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

public class App : Application
{
    /// <summary>
    /// Source of every service. Only MainViewModel is required; the rest are looked up as optional.
    /// </summary>
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        _services = services;
    }

    public override void Initialize()
    {
        StartupTimeline.Mark("avalonia ready");
        AvaloniaXamlLoader.Load(this);
        StartupTimeline.Mark("app styles loaded");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Crash capture is hooked first, so it is in place before any window or handler exists.
        CaptureCrashesOnTheUiThread();
        ApplyTheChosenStyle();
        Views.WindowScreenFit.Install();

        // Under any other lifetime no window is built, and only the base call runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = _services.GetRequiredService<MainViewModel>();
            StartupTimeline.Mark("main view model");
            var window = new MainWindow { DataContext = viewModel };
            StartupTimeline.Mark("main window built");
            // Registered before the window is handed to the lifetime, which is what opens it.
            ReportStartupOnceTheWindowIsUp(window, viewModel);
            desktop.MainWindow = window;
            BringForwardWhenANotificationIsClicked(window);
            AnnounceOperationsAndShowFailedTransfersOnRequest(window, viewModel);
            BringForwardWhenAnotherLaunchAsks(window);
            AskForTheMasterPasswordOnceTheWindowIsUp(window);
            AskAboutInterruptedTransfersOnceTheWindowIsUp(window, viewModel);
            RemindOfSharingInvitationsOnceTheWindowIsUp(window);
            LockTheCredentialsWhenNobodyIsUsingAllalin();
            // Not awaited: it keeps running after this method returns and the base call is made.
            viewModel.InitializeAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void ReportStartupOnceTheWindowIsUp(Avalonia.Controls.Window window, MainViewModel viewModel)
    {
        // Stop the stopwatch where startup actually ends: with the window opened,
        // laid out and the sidebar loaded.
        EventHandler? onOpened = null;
        // The handler removes itself first, so the stopwatch stops on the first Opened event only.
        onOpened = (_, _) =>
        {
            window.Opened -= onOpened;
            StartupTimeline.Mark("window opened");
            // Background priority lets the pending layout pass run before "first layout" is
            // marked.
            Dispatcher.UIThread.Post(
                async () =>
                {
                    StartupTimeline.Mark("first layout");
                    try
                    {
                        await viewModel.Sidebar.FirstLoad;
                    }
                    catch (Exception)
                    {
                        // A failed first load does not stop the startup report.
                    }
                    StartupTimeline.Report("sidebar loaded");
                },
                DispatcherPriority.Background);
        };
        window.Opened += onOpened;
    }

    /// <summary>
    /// Restores a minimized window, then shows and activates it. Notification clicks, second
    /// launches and failed-transfer requests all use it.
    /// </summary>
    internal static void BringForward(Avalonia.Controls.Window window)
    {
        if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
        {
            window.WindowState = Avalonia.Controls.WindowState.Normal;
        }

        window.Show();
        window.Activate();
    }

    private void AskForTheMasterPasswordOnceTheWindowIsUp(Avalonia.Controls.Window window)
    {
        var unlock = _services.GetService<VaultUnlockAtStartup>();
        // Nothing is hooked when no unlock service is registered or the vault is already open.
        if (unlock is null || !unlock.IsLocked)
        {
            return;
        }

        EventHandler? onOpened = null;
        onOpened = (_, _) =>
        {
            window.Opened -= onOpened;
            // The returned task is not awaited, so the handler returns at once.
            unlock.PromptIfLockedAsync();
        };
        window.Opened += onOpened;
    }

    private void AskAboutInterruptedTransfersOnceTheWindowIsUp(
        Avalonia.Controls.Window window,
        MainViewModel viewModel)
    {
        var interrupted = _services.GetService<InterruptedTransfersAtStartup>();
        if (interrupted is null)
        {
            return;
        }

        EventHandler? onOpened = null;
        // The async handler catches its own failures, because nothing awaits an event handler.
        onOpened = async (_, _) =>
        {
            window.Opened -= onOpened;
            // The earlier runs' history is drawn as the window opens, while the question below may
            // still wait for the vault.
            _ = viewModel.TransferQueue.RestoreHistoryAsync();
            try
            {
                // A cancelled answer has made the interrupted Transfers history too, so it is read again.
                if (await interrupted.AskAndApplyAsync() == InterruptedTransfersOutcome.Cancelled)
                {
                    await viewModel.TransferQueue.RestoreHistoryAsync();
                }
            }
            catch (Exception)
            {
                // An answer that could not be applied waits for the next launch.
            }
        };
        window.Opened += onOpened;
    }

    private void RemindOfSharingInvitationsOnceTheWindowIsUp(Avalonia.Controls.Window window)
    {
        var inbox = _services.GetService<SharedConnectionInbox>();
        if (inbox is null)
        {
            return;
        }

        // Off the UI thread, once the window has opened.
        EventHandler? onOpened = null;
        onOpened = (_, _) =>
        {
            window.Opened -= onOpened;
            // Task.Run keeps reading the inbox off the UI thread. Failures are only logged at
            // debug level.
            _ = Task.Run(async () =>
            {
                try
                {
                    await inbox.RemindAsync().ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    Serilog.Log.Debug(error, "Waiting invitations to shared Connections could not be read at startup");
                }
            });
        };
        window.Opened += onOpened;
    }

    /// <summary>
    /// Without an idle lock nothing is hooked. The unlock service is optional and only adds the
    /// renewed password prompt.
    /// </summary>
    private void LockTheCredentialsWhenNobodyIsUsingAllalin()
    {
        var idleLock = _services.GetService<VaultIdleLock>();
        var unlock = _services.GetService<VaultUnlockAtStartup>();
        if (idleLock is null)
        {
            return;
        }

        // Tunnel: the window sees every key and press before anything reacts to it.
        InputElement.KeyDownEvent.AddClassHandler<Avalonia.Controls.TopLevel>(
            (_, _) => idleLock.RecordActivity(),
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // These class handlers cover every TopLevel, so input in any window counts as activity.
        // handledEventsToo means that input a control has already handled still counts.
        InputElement.PointerPressedEvent.AddClassHandler<Avalonia.Controls.TopLevel>(
            (_, _) => idleLock.RecordActivity(),
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: true);
        InputElement.PointerMovedEvent.AddClassHandler<Avalonia.Controls.TopLevel>(
            (_, _) => idleLock.RecordActivity(),
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: true);
        InputElement.PointerWheelChangedEvent.AddClassHandler<Avalonia.Controls.TopLevel>(
            (_, _) => idleLock.RecordActivity(),
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: true);

        // The inactivity event is handled by posting to the UI thread, where the password prompt
        // is shown.
        if (unlock is not null)
        {
            // Once the credentials are locked for inactivity, the password is asked for again.
            idleLock.LockedForInactivity += (_, _) => Dispatcher.UIThread.Post(
                () => unlock.PromptIfLockedAsync());
        }
    }

    private void BringForwardWhenANotificationIsClicked(Avalonia.Controls.Window window)
    {
        var notifications = _services.GetService<SystemNotifications>();
        if (notifications is not null)
        {
            notifications.Activated += (_, _) => BringForward(window);
        }
    }

    /// <summary>
    /// Transfers, syncs and conflicts are announced from here on; a notification's "Show in Transfer
    /// Queue" opens the drawer at its Failed tab.
    /// </summary>
    private void AnnounceOperationsAndShowFailedTransfersOnRequest(Avalonia.Controls.Window window, MainViewModel viewModel)
    {
        var operations = _services.GetService<OperationNotifications>();
        if (operations is not null)
        {
            // Opens the transfer drawer, switches it to the Failed tab and raises the window, all
            // on the UI thread.
            operations.ShowFailedTransfersRequested += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                viewModel.IsTransferQueueExpanded = true;
                viewModel.TransferQueue.SelectTab(TransferQueueTab.Failed);
                BringForward(window);
            });
        }
    }

    private void BringForwardWhenAnotherLaunchAsks(Avalonia.Controls.Window window)
    {
        var activation = _services.GetService<InstanceActivation>();
        if (activation is not null)
        {
            // A second launch only brings this window forward.
            activation.Requested += (_, _) => Dispatcher.UIThread.Post(() => BringForward(window));
        }
    }

    private void ApplyTheChosenStyle()
    {
        // Style is applied before appearance, and each follows its preference only when that
        // preference is registered.
        var style = _services.GetService<StylePreference>();
        if (style is not null)
        {
            AppliedStyle.Follow(this, style);
        }

        var appearance = _services.GetService<AppearancePreference>();
        if (appearance is not null)
        {
            AppliedAppearance.Follow(this, appearance);
        }
    }

    /// <summary>
    /// An exception that escapes a UI event handler ends the dispatcher loop and the
    /// whole program goes with it. Capturing here turns that into a crash report.
    /// </summary>
    private void CaptureCrashesOnTheUiThread()
    {
        var crashCapture = _services.GetService<Allalin.Core.TelemetryCrashHandler>();
        if (crashCapture is null)
        {
            return;
        }

        Dispatcher.UIThread.UnhandledException += (_, args) => crashCapture.Capture(args.Exception, false);
    }
}
