/*
 * Drives the notification center, the conflict dialog and the telemetry crash handler with the
 * services AppServices builds, over a data folder of the test's own and the file credential store.
 * The two window tests run on the headless UI thread and run its queued jobs after each step, so
 * the views catch up with their view models. The crash test needs no window. The constructor sets
 * the credential store variable before building the services, and Dispose restores it after the
 * services and data folder are gone.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Core;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.Services;

/// <summary>
/// What the window itself shows of notifications and conflicts, and what a crash leaves for telemetry,
/// with the services AppServices builds.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class InWindowTests : IDisposable
{
    private readonly string? _previousStore = Environment.GetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE");
    private readonly DataFolder _data = new();
    private readonly ServiceProvider _services;

    public InWindowTests()
    {
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", "file");
        _services = AppServices.Build();
        AppDatabase.Migrate(_services);
    }

    [AvaloniaFact]
    public async Task A_notification_becomes_a_card_in_the_window_whose_action_runs_and_dismisses_it()
    {
        var center = _services.GetRequiredService<NotificationCenterViewModel>();
        var notifications = _services.GetRequiredService<SystemNotifications>();
        center.IsWindowActive = true;
        var view = new NotificationCenterView { DataContext = center };
        var window = new Window { Content = view };
        window.Show();
        var retried = 0;

        notifications.Show(NotificationRequest.Error("Upload failed", "report.pdf could not be uploaded.")
            .WithAction("Retry", () => retried++));
        await notifications.DeliveriesInFlight;
        // Runs the jobs the delivery posted to the UI thread, so Cards and the ItemsControl
        // showing them are up to date.
        Dispatcher.UIThread.RunJobs();

        var card = Assert.Single(center.Cards);
        Assert.Equal(1, view.FindControl<ItemsControl>("NotificationCards")!.ItemCount);
        Assert.True(card.HasAction);
        // Running the card's action also dismisses it, checked below once the posted work has run.
        card.RunActionCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(1, retried);
        Assert.Empty(center.Cards);
        window.Close();
    }

    [AvaloniaFact]
    public void The_conflict_dialog_offers_the_choices_the_copies_allow_and_closes_on_the_one_taken()
    {
        // Both sides changed since the baseline and the two copies differ in size and time, so the
        // verdict is a conflict.
        var finding = new ConflictDetectionResult(ConflictVerdict.Conflict, SyncSideChange.Changed, SyncSideChange.Changed,
            SyncFileState.Present(18, DateTimeOffset.UtcNow), SyncFileState.Present(21, DateTimeOffset.UtcNow.AddMinutes(-5)),
            new SyncBaseline(6, null, null, null, DateTimeOffset.UtcNow.AddHours(-1)));
        var conflict = ConflictDetails.Create(Guid.NewGuid(), "docs/notes.txt", finding, DateTimeOffset.UtcNow,
            Path.Combine(_data.Path, "notes.txt"), "Reports");
        var viewModel = new ConflictResolutionViewModel(conflict, _services.GetRequiredService<ConflictPreviewSource>(),
            NullLogger<ConflictResolutionViewModel>.Instance);
        var dialog = ConflictResolutionDialog.For(viewModel);
        dialog.Show();

        var keepBoth = dialog.FindControl<Button>("KeepBothButton")!;
        Assert.True(keepBoth.Command!.CanExecute(null));
        // Executing the button's command records the choice and closes the dialog.
        keepBoth.Command.Execute(null);

        Assert.Equal(ConflictResolutionChoice.KeepBoth, viewModel.Choice);
        Assert.False(dialog.IsVisible);
    }

    [Fact]
    public async Task A_crash_is_recorded_and_flushed_only_while_telemetry_is_on()
    {
        var telemetry = _services.GetRequiredService<TelemetryService>();
        var crashes = _services.GetRequiredService<TelemetryCrashHandler>();
        // Telemetry starts off, so Capture declines the crash and queues nothing.
        Assert.False(crashes.Capture(new InvalidOperationException("off")));

        // Switching on the preference the provider holds makes the handler capture at once.
        _services.GetRequiredService<TelemetryPreference>().Set(true);
        Assert.True(crashes.Capture(new InvalidOperationException("on")));
        Assert.Equal(1, telemetry.QueuedCount);

        // Flushing sends the one queued crash and leaves the queue empty.
        await telemetry.FlushAsync(TestContext.Current.CancellationToken);
        Assert.Equal(0, telemetry.QueuedCount);
    }

    public void Dispose()
    {
        _services.Dispose();
        _data.Dispose();
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", _previousStore);
    }
}
