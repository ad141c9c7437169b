/*
 * Checks that each Settings section applies a choice through the shared preference at once and
 * stores it, so a next start reads it back: style and text size, upload speed limit, language and
 * telemetry, plus the telemetry outbox at start. Each test changes a section, awaits
 * WritesInFlight, checks the live preference, then calls _data.Restart and loads a new Stored
 * wrapper around a new preference from the same data. The outbox test builds the whole service
 * collection twice with a transport that records what it is handed. It sees a waiting delivery
 * dropped while telemetry is off and sent once it is on.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Core;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.Localization;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Services;

/// <summary>
/// The Settings sections that hold a choice of the person's: each applies at once through the shared
/// preference and is read back by the next start, as Program restores it.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class SettingsSectionTests : IDisposable
{
    private readonly DataFolder _data = new();

    /// <summary>
    /// A new store over the same contexts on each read, so restored preferences come from the
    /// database and not from an object the test wrote through.
    /// </summary>
    private UiStateStore State => new(_data.Contexts);

    [Fact]
    public async Task A_style_and_a_text_size_apply_at_once_and_come_back_at_the_next_start()
    {
        var style = new StylePreference();
        var appearance = new AppearancePreference();
        // The section gets the stored wrappers, so a selection changes the live preference and is
        // written as well.
        using var section = new AppearanceSettingsViewModel(new StoredStylePreference(style, State), AvaloniaStyleWatcher.Instance,
            new InlineDispatcher(), NullLogger<AppearanceSettingsViewModel>.Instance, new StoredAppearancePreference(appearance, State));

        section.SelectedStyle = section.Styles.Single(choice => choice.Style == AppearanceStyle.Dark);
        section.SelectedTextSize = section.TextSizes.Single(option => Equals(option.Value, AppearanceTextSize.Larger));
        // Selections apply at once and write in the background; awaited so the restart below finds
        // the writes.
        await section.WritesInFlight;

        Assert.Equal(AppearanceStyle.Dark, style.Selected);
        Assert.Equal(AppearanceTextSize.Larger, appearance.Current.TextSize);
        // No write failed.
        Assert.Null(section.SaveFailureMessage);

        // Acts out a new start over the same stored data.
        _data.Restart();
        var restoredStyle = new StoredStylePreference(new StylePreference(), State);
        var restoredAppearance = new StoredAppearancePreference(new AppearancePreference(), State);
        await restoredStyle.LoadAsync(TestContext.Current.CancellationToken);
        await restoredAppearance.LoadAsync(TestContext.Current.CancellationToken);
        Assert.Equal(AppearanceStyle.Dark, restoredStyle.Selected);
        Assert.Equal(AppearanceTextSize.Larger, restoredAppearance.Current.TextSize);
    }

    [Fact]
    public async Task A_transfer_speed_limit_applies_at_once_and_comes_back_at_the_next_start()
    {
        var bandwidth = TransferBandwidth.Unlimited;
        var section = new TransferSpeedSettingsViewModel(new StoredTransferBandwidth(bandwidth, State), NullLogger<TransferSpeedSettingsViewModel>.Instance);

        // The first choice with a rate is taken, whatever its value; a null BytesPerSecond means
        // no limit.
        section.SelectedUpload = section.UploadChoices.First(choice => choice.BytesPerSecond is not null);
        await section.WritesInFlight;
        Assert.Equal(section.SelectedUpload.BytesPerSecond, bandwidth.UploadBytesPerSecond);
        // Only the upload limit changed; downloads stay unlimited.
        Assert.Null(bandwidth.DownloadBytesPerSecond);

        _data.Restart();
        var restored = new StoredTransferBandwidth(TransferBandwidth.Unlimited, State);
        await restored.LoadAsync(TestContext.Current.CancellationToken);
        Assert.Equal(section.SelectedUpload.BytesPerSecond, restored.UploadBytesPerSecond);
    }

    /// <remarks>On the UI thread, where Settings changes the language: every open screen redraws there.</remarks>
    [AvaloniaFact]
    public async Task A_language_is_spoken_at_once_and_at_the_next_start()
    {
        var preference = new LanguagePreference();
        // Localized follows this preference, so choosing French through the section changes the
        // text every screen reads.
        Localized.Follow(preference);
        try
        {
            using var section = new LanguageSettingsViewModel(new StoredLanguagePreference(preference, State),
                NullLogger<LanguageSettingsViewModel>.Instance);
            section.Choose(Language.French);
            await section.WritesInFlight;

            Assert.Equal(Language.French, Localized.Current);
            // Localized.Of now returns the French entry for the "Refresh" key.
            Assert.Equal(FrenchTranslations.Entries["Refresh"], Localized.Of("Refresh"));

            _data.Restart();
            var restored = new StoredLanguagePreference(new LanguagePreference(), State);
            await restored.LoadAsync(TestContext.Current.CancellationToken);
            Assert.Equal(Language.French, restored.Selected);
        }
        finally
        {
            // The language is process-wide, so a new preference is followed again and later tests
            // do not run in French.
            Localized.Follow(new LanguagePreference());
        }
    }

    [Fact]
    public async Task Telemetry_collects_only_while_turned_on_and_the_choice_is_kept()
    {
        var preference = new TelemetryPreference();
        // The service reads the same preference the section changes, so CanCollect follows each
        // change at once.
        var telemetry = new TelemetryService(preference, NullTelemetrySink.Instance, session: TelemetryEnvironment.TryStartSession("1.0.0"));
        var section = new TelemetrySettingsViewModel(new StoredTelemetryPreference(preference, State), NullLogger<TelemetrySettingsViewModel>.Instance);
        Assert.False(telemetry.CanCollect);

        section.IsEnabled = true;
        await section.WritesInFlight;
        Assert.True(telemetry.CanCollect);

        _data.Restart();
        var restored = new StoredTelemetryPreference(new TelemetryPreference(), State);
        // LoadAsync returns the restored choice, here on.
        Assert.True(await restored.LoadAsync(TestContext.Current.CancellationToken));

        // Turning it off again stops collection at once.
        section.IsEnabled = false;
        await section.WritesInFlight;
        Assert.False(telemetry.CanCollect);
    }

    /// <remarks>The outbox is opened before the choice is restored, as Program starts them.</remarks>
    [Fact]
    public async Task A_delivery_waiting_in_the_outbox_leaves_only_while_telemetry_is_on()
    {
        var outbox = Path.Combine(_data.Path, TelemetryOutbox.FolderName);
        var sent = new List<byte[]>();
        Directory.CreateDirectory(outbox);
        async Task StartAsync()
        {
            // The full service collection with a transport that records what it is handed,
            // disposed at the end of each start.
            await using var services = AppServices.AddAllalinServices(new ServiceCollection())
                .AddSingleton<ITelemetryTransport>(new RecordingTransport(sent)).BuildServiceProvider();
            // Taken before the preference is loaded, in the order Program starts them; awaiting it
            // waits until the waiting files are dealt with.
            var delivered = services.GetRequiredService<TelemetryOutbox>().Delivered;
            await services.GetRequiredService<StoredTelemetryPreference>().LoadAsync(TestContext.Current.CancellationToken);
            await delivered;
        }

        // A delivery waiting while telemetry is off.
        File.WriteAllBytes(Path.Combine(outbox, "1.json"), [1]);
        await StartAsync();
        // Off, so the file is removed without being sent.
        Assert.Empty(sent);
        Assert.Empty(Directory.GetFiles(outbox));

        File.WriteAllBytes(Path.Combine(outbox, "2.json"), [2]);
        // Stored as on before the second start, which restores it.
        await new StoredTelemetryPreference(new TelemetryPreference(), State).SetAsync(true, TestContext.Current.CancellationToken);
        await StartAsync();
        // Only the second delivery, the single byte 2, went out, and the folder is empty again.
        Assert.Equal([2], Assert.Single(sent));
        Assert.Empty(Directory.GetFiles(outbox));
    }

    private sealed class RecordingTransport(List<byte[]> sent) : ITelemetryTransport
    {
        public Task SendAsync(ReadOnlyMemory<byte> delivery, CancellationToken cancellationToken = default)
        {
            // Keeps a copy of each delivery's bytes as an array for the assertions.
            sent.Add(delivery.ToArray());
            return Task.CompletedTask;
        }
    }

    public void Dispose() => _data.Dispose();
}
