/*
 * Drives the Settings window headlessly in three ways: from a view model put together by hand out
 * of the telemetry, About, appearance, language and sync sections, from the one
 * DialogSettingsPrompts.CreateSettings builds over the full AppServices container, and through the
 * Security tab's paired-device sharing editor. Each test shows the window, then acts on its named
 * controls or the view model's commands. It then checks which tabs and panels are visible and what
 * reached the stores. Tests that build AppServices first point ALLALIN_CREDENTIAL_STORE at the
 * file store and restore the earlier value in finally. The xUnit collection keeps these
 * process-wide changes from overlapping with other tests in the same collection.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.Localization;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.Services;

/// <summary>
/// The Settings window over the sections DialogSettingsPrompts builds, each bound to its own store.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class SettingsWindowTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own data folder, and
    /// Dispose removes it afterwards.
    /// </summary>
    private readonly DataFolder _data = new();

    [AvaloniaFact]
    public async Task The_settings_window_shows_the_sections_it_was_given_and_their_choices_reach_their_stores()
    {
        // Every Stored* wrapper below writes through this one UiStateStore, so the window's
        // choices land in the test's own database. style and schedule are kept in variables so the
        // test can read what reached them.
        var state = new UiStateStore(_data.Contexts);
        var style = new StylePreference();
        var schedule = new SyncSchedule();
        var dispatcher = new InlineDispatcher();
        // The update check gets null where UpdateCheckTests passes this build's version, and its
        // dismissal is kept in the same UI state store.
        var updates = new UpdateAvailability(new HttpUpdateCheck(null, UpdateCheckOptions.Default, NullLogger<HttpUpdateCheck>.Instance),
            new StoredUpdateDismissal(state, NullLogger<StoredUpdateDismissal>.Instance), NullLogger<UpdateAvailability>.Instance);
        // The sections DialogSettingsPrompts builds when only the Data services are at hand.
        using var viewModel = new SettingsViewModel(
            new TelemetrySettingsViewModel(new StoredTelemetryPreference(new TelemetryPreference(), state), NullLogger<TelemetrySettingsViewModel>.Instance),
            new AboutViewModel(AppVersion.Create(1, 0, 0), updates, new PlatformDownloadPageLauncher(NullLogger<PlatformDownloadPageLauncher>.Instance),
                dispatcher, NullLogger<AboutViewModel>.Instance, null),
            new AppearanceSettingsViewModel(new StoredStylePreference(style, state), AvaloniaStyleWatcher.Instance, dispatcher,
                NullLogger<AppearanceSettingsViewModel>.Instance, new StoredAppearancePreference(new AppearancePreference(), state)),
            new LanguageSettingsViewModel(new StoredLanguagePreference(new LanguagePreference(), state), NullLogger<LanguageSettingsViewModel>.Instance),
            new SyncSettingsViewModel(new StoredSyncSchedule(schedule, state), NullLogger<SyncSettingsViewModel>.Instance,
                new SyncFilterSettingsViewModel(new ConnectionRepository(_data.Contexts), NullLogger<SyncFilterSettingsViewModel>.Instance)),
            null, null, null, null, null, null);
        var settings = SettingsWindow.For(viewModel);
        settings.Show();

        Assert.Equal(SettingsViewModel.Title, settings.Title);
        Assert.False(settings.FindControl<TabItem>("TerminalTab")!.IsVisible);
        Assert.False(settings.FindControl<TabItem>("SecurityTab")!.IsVisible);
        // The sync filter panel shows because SyncSettingsViewModel was given a
        // SyncFilterSettingsViewModel.
        Assert.True(settings.FindControl<StackPanel>("SyncFiltersPanel")!.IsVisible);

        // Choices are made on the controls, not on the view model, so it is the bindings that must
        // carry them to the stores.
        var styles = settings.FindControl<ComboBox>("AppearanceStyleCombo")!;
        styles.SelectedItem = styles.Items.OfType<StyleChoice>().Single(choice => choice.Style == AppearanceStyle.Dark);
        settings.FindControl<ToggleSwitch>("SyncToggle")!.IsChecked = true;
        // Only the appearance writes are awaited before the preference objects are read. The
        // schedule assertion relies on the toggle's change being visible without a wait.
        await viewModel.Appearance.WritesInFlight;

        Assert.Equal(AppearanceStyle.Dark, style.Selected);
        Assert.True(schedule.IsEnabled);
        settings.Close();
    }

    [AvaloniaFact]
    public void Settings_built_by_AppServices_holds_every_section_and_each_tab_shows()
    {
        // The process-wide store choice is saved, then set to the file store before
        // AppServices.Build resolves anything. The finally block puts it back, even when the value
        // was unset.
        var previousStore = Environment.GetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE");
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", "file");
        try
        {
            using var services = AppServices.Build();
            // Builds the schema in the container's database before any section reads or writes
            // through it.
            AppDatabase.Migrate(services);
            // An owner window is shown because both CreateSettings and Show take one.
            var owner = new Window();
            owner.Show();

            var prompts = Assert.IsType<DialogSettingsPrompts>(services.GetRequiredService<SettingsPrompts>());
            using var viewModel = prompts.CreateSettings(owner);
            var settings = SettingsWindow.For(viewModel);
            settings.Show(owner);

            // With the full container, every optional section is present, unlike the hand-built
            // view model in the first test.
            Assert.True(viewModel.HasTerminal);
            Assert.True(viewModel.HasSecurity);
            Assert.True(viewModel.HasTrustedHosts);
            Assert.True(viewModel.HasDevices);
            Assert.True(viewModel.HasExport);
            Assert.True(viewModel.HasImport);
            var tabs = settings.FindControl<TabControl>("SettingsTabs")!;
            // Every tab must be visible and selectable. RunJobs lets the dispatcher apply each
            // selection before IsSelected is read.
            foreach (var tab in tabs.Items.OfType<TabItem>())
            {
                Assert.True(tab.IsVisible, tab.Name);
                tabs.SelectedItem = tab;
                Dispatcher.UIThread.RunJobs();
                Assert.True(tab.IsSelected, tab.Name);
            }

            // IsEffectivelyVisible also needs every ancestor to be visible, so this checks that
            // the panel is really on screen, not only flagged visible.
            Assert.True(settings.FindControl<StackPanel>("TransferSpeedPanel")!.IsEffectivelyVisible);
            Assert.Equal(viewModel.About.VersionText, settings.FindControl<TextBlock>("AboutVersionText")!.Text);
            // The trusted-hosts and devices panels sit under the Security tab, so it is selected
            // and the dispatcher drained before their effective visibility is checked.
            tabs.SelectedItem = settings.FindControl<TabItem>("SecurityTab");
            Dispatcher.UIThread.RunJobs();
            Assert.True(settings.FindControl<StackPanel>("TrustedHostsPanel")!.IsEffectivelyVisible);
            Assert.True(settings.FindControl<StackPanel>("DevicesPanel")!.IsEffectivelyVisible);

            settings.Close();
            owner.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", previousStore);
        }
    }

    [AvaloniaFact]
    public async Task A_paired_devices_sharing_permissions_open_under_its_row_and_what_is_chosen_is_granted()
    {
        var previousStore = Environment.GetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE");
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", "file");
        try
        {
            using var services = AppServices.Build();
            AppDatabase.Migrate(services);
            // The stored S3 connection gives the workspace exactly one scope that can be shared,
            // which the Single below relies on.
            var (workspace, _) = await _data.WorkspaceWithAsync(Connection.Create(ProviderType.AmazonS3, "vault:s3", string.Empty));
            // A second vault, with a random 32-byte key, produces another device's public
            // identity. That identity is then trusted as "Laptop" in the container's store.
            using var laptopVault = EncryptedFileCredentialStore.OpenOrCreate(Path.Combine(_data.Path, "laptop.vault"), RandomNumberGenerator.GetBytes(32));
            var laptop = await new DeviceIdentityStore(laptopVault).GetPublicIdentityAsync(TestContext.Current.CancellationToken);
            await services.GetRequiredService<TrustedDeviceStore>().TrustAsync(laptop, "Laptop", TestContext.Current.CancellationToken);
            var owner = new Window();
            owner.Show();
            using var viewModel = Assert.IsType<DialogSettingsPrompts>(services.GetRequiredService<SettingsPrompts>()).CreateSettings(owner);
            var settings = SettingsWindow.For(viewModel);
            settings.Show(owner);
            // The Security tab is selected first. Then the devices section's load is awaited
            // before its rows are read. Devices is non-null because the full container supplies
            // it.
            settings.FindControl<TabControl>("SettingsTabs")!.SelectedItem = settings.FindControl<TabItem>("SecurityTab");
            await viewModel.Devices!.Loading;

            var row = Assert.Single(viewModel.Devices.Devices);
            // Toggling sharing opens the row's permission editor. Its permissions load
            // asynchronously, and RunJobs lets layout catch up before the visible editors are
            // counted.
            row.ToggleSharingCommand.Execute(null);
            await row.PermissionsLoading!;
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(2, settings.GetVisualDescendants().OfType<SharingAccessEditor>().Count(editor => editor.IsEffectivelyVisible));
            // The one workspace gives one scope. Choosing ReadOnly there and applying should write
            // exactly one grant.
            var scope = Assert.Single(row.Sharing!.Scopes);
            scope.SelectedRole = scope.RoleOptions.Single(option => option.Role == SharingRole.ReadOnly);
            await row.Sharing.ApplyCommand.ExecuteAsync(null);

            // The grant is looked up by the laptop's device id together with the time the row
            // records it was paired. It must name the workspace and the ReadOnly role.
            var grant = Assert.Single(await services.GetRequiredService<SharingGrantRepository>().ListForDeviceAsync(
                new SharingPeer(laptop.DeviceId, row.Device.PairedAt), TestContext.Current.CancellationToken));
            Assert.Equal((workspace, SharingRole.ReadOnly), (grant.WorkspaceId!.Value, grant.Role));
            settings.Close();
            owner.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", previousStore);
        }
    }

    public void Dispose() => _data.Dispose();
}
