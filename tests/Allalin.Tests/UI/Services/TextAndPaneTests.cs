/*
 * Exercises appearance and the file pane with the services AppServices.AddAllalinServices
 * registers. Start swaps in AnsweringFilePrompts so the pane's questions get answers without a
 * person. Appearance tests set text size and font through the Settings view model, check rendered
 * sizes and fonts, then restart the data folder to see the choice load back. Pane tests open a
 * local folder beside a stored SFTP connection, preview Markdown, copy and paste by keyboard, stop
 * a queued folder delete against a local SSH server, and open a connection with the vault locked.
 * The constructor points the credential store variable at the file store, and Dispose restores it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.Tests.UI.Files;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.Services;

/// <summary>
/// What the window shows of the chosen text size and font and of a Markdown preview, and what the file pane
/// does with a paste into an empty folder, a stopped folder delete and a locked vault, with the services
/// AppServices builds.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class TextAndPaneTests : IDisposable
{
    /// <summary>
    /// Initialized before the constructor body changes the variable, so Dispose can restore the
    /// earlier value.
    /// </summary>
    private readonly string? _previousStore = Environment.GetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE");
    private readonly DataFolder _data = new();

    public TextAndPaneTests() => Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", "file");

    /// <summary>The program's services, with the file pane's questions answered as a person would.</summary>
    private static ServiceProvider Start() =>
        AppServices.AddAllalinServices(new ServiceCollection())
            .AddSingleton<FileActionPrompts>(new AnsweringFilePrompts())
            .BuildServiceProvider();

    /// <summary>A pane as the window opens one, showing the folder of this computer beside a stored connection.</summary>
    private async Task<(FileListViewModel List, ContentViewModel Content, ActiveConnection Local)> LocalPaneAsync(ServiceProvider services, string folder)
    {
        // Stores a workspace with one SFTP connection. The local side is derived from that
        // connection, so the pane shows this computer's folder rather than /srv.
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        // The registered factory yields a fresh ContentViewModel, as each window pane gets.
        var content = services.GetRequiredService<Func<ContentViewModel>>()();
        var local = LocalBrowsing.LocalSideOf(new ActiveConnection(connections[0].Id, ProviderType.Sftp, "/srv", "sftp"), folder);
        await content.FileList.ShowAsync(local);
        return (content.FileList, content, local);
    }

    [AvaloniaFact]
    public async Task Larger_text_and_the_monospaced_font_change_the_window_at_once_and_come_back_at_the_next_start()
    {
        var application = Application.Current!;
        var text = new TextBlock { Text = "Files" };
        // The heading carries the h1 class, so scaling is checked on styled text as well as plain
        // text.
        var heading = new TextBlock { Text = "Files", Classes = { "h1" } };
        var window = new Window { Content = new StackPanel { Children = { text, heading } } };
        window.Show();
        // The baseline sizes are captured after Show, before any preference applies.
        var size = text.FontSize;
        var headingSize = heading.FontSize;
        try
        {
            using (var services = Start())
            {
                // Follow ties the application's appearance to the preference object. The writes
                // made through the settings view model therefore change the window that is already
                // open.
                AppliedAppearance.Follow(application, services.GetRequiredService<AppearancePreference>());
                using var settings = ((DialogSettingsPrompts)services.GetRequiredService<SettingsPrompts>()).CreateSettings(window);
                settings.Appearance.SelectedTextSize = settings.Appearance.TextSizes.Single(option => Equals(option.Value, AppearanceTextSize.Larger));
                settings.Appearance.SelectedFont = settings.Appearance.Fonts.Single(option => Equals(option.Value, AppearanceFont.Monospaced));
                await settings.Appearance.WritesInFlight;
            }

            // Larger scales both the body and the heading sizes by 1.3. Monospaced resolves to the
            // application's mono font resource.
            Assert.Equal(AppliedAppearance.Scaled(size, 1.3), text.FontSize);
            Assert.Equal(AppliedAppearance.Scaled(headingSize, 1.3), heading.FontSize);
            Assert.Equal(application.FindResource(AppliedAppearance.MonoFontFamilyKey), text.FontFamily);

            // Resetting to Default first means the checks after the restart can only pass if the
            // stored choice is loaded back.
            AppliedAppearance.Apply(application, AppearanceCustomization.Default);
            Assert.Equal(size, text.FontSize);
            // Restart begins the next run over the same data folder, so only what was stored
            // carries over.
            _data.Restart();
            using (var services = Start())
            {
                var stored = services.GetRequiredService<StoredAppearancePreference>();
                // Follow is attached before LoadAsync, so the loaded preference is applied as soon
                // as it arrives.
                AppliedAppearance.Follow(application, stored.Preference);
                await stored.LoadAsync(TestContext.Current.CancellationToken);
            }

            Assert.Equal(AppliedAppearance.Scaled(size, 1.3), text.FontSize);
            Assert.Equal(application.FindResource(AppliedAppearance.MonoFontFamilyKey), text.FontFamily);
        }
        finally
        {
            // Restores the default appearance even when an assertion fails, so later tests in the
            // process see normal sizes.
            AppliedAppearance.Apply(application, AppearanceCustomization.Default);
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task A_markdown_preview_draws_its_headings_larger_than_its_text()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_data.Path, "notes")).FullName;
        // Holds one level-1 and one level-2 heading between paragraphs, giving three sizes to
        // compare.
        File.WriteAllText(Path.Combine(folder, "README.md"), "# Title\n\nSome text.\n\n## Part\n\nMore text.\n");
        using var services = Start();
        var (list, _, _) = await LocalPaneAsync(services, folder);

        // Showing the file's properties fills DocumentPreview, which the window below renders.
        await list.ShowPropertiesAsync(list.Items.Single(item => item.Name == "README.md"));
        var window = new Window { Content = new FilePreviewView { DataContext = list.DocumentPreview }, Width = 600, Height = 600 };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var blocks = window.GetVisualDescendants().OfType<SelectableTextBlock>().ToList();
        // Matches a block by its exact text. Single throws if the text is missing or appears more
        // than once.
        double SizeOf(string words) => blocks.Single(block => block.Inlines!.Text == words).FontSize;
        Assert.True(SizeOf("Title") > SizeOf("Part"));
        Assert.True(SizeOf("Part") > SizeOf("Some text."));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_file_copied_with_ctrl_c_is_pasted_with_ctrl_v_into_an_empty_folder_clicked_in()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_data.Path, "here")).FullName;
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "notes");
        var empty = Directory.CreateDirectory(Path.Combine(folder, "empty")).FullName;
        using var services = Start();
        var (list, content, local) = await LocalPaneAsync(services, folder);
        var window = new Window { Content = new ContentView { DataContext = content }, Width = 1000, Height = 600 };
        window.Show();
        var rows = window.GetVisualDescendants().OfType<ListBox>().Single(box => box.Name == "FileRows");
        // Runs pending layout so the list rows exist before one is selected and focused.
        Dispatcher.UIThread.RunJobs();

        rows.SelectedItem = list.Items.Single(item => item.Name == "notes.txt");
        // Focuses the selected row's container so that Ctrl+C goes to the file list.
        rows.ContainerFromItem(rows.SelectedItem!)!.Focus();
        window.KeyPressQwerty(PhysicalKey.C, RawInputModifiers.Control);
        await list.ShowAsync(local, "empty");
        Dispatcher.UIThread.RunJobs();
        // The middle of the row list is blank once the empty folder shows. Clicking there puts
        // focus on the list with no row under the pointer before Ctrl+V.
        var blank = rows.TranslatePoint(new Point(rows.Bounds.Width / 2, rows.Bounds.Height / 2), window)!.Value;
        window.MouseDown(blank, MouseButton.Left);
        window.MouseUp(blank, MouseButton.Left);
        window.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.Control);

        // The paste finishes in the background, so the test polls for the file rather than
        // checking once.
        await DrawerWindowTests.Until(() => File.Exists(Path.Combine(empty, "notes.txt")));
        window.Close();
    }

    /// <remarks>
    /// Four slow uploads take every worker, so the delete's files fill the queue and the next one waits for
    /// room, as a folder of some thousand files does; Stop is pressed then.
    /// </remarks>
    [AvaloniaFact]
    public async Task A_folder_delete_stopped_while_its_files_are_queued_leaves_nothing_queued_or_to_resume()
    {
        // Six more files than the queue holds, so at least one delete can't be queued while the
        // rest wait.
        const int Files = TransferEngineOptions.DefaultQueueCapacity + 6;
        var name = "stop-" + Guid.NewGuid().ToString("N")[..10];
        // The folder lies in the SSH test user's home, so the local disk and the SFTP view show
        // the same files and Directory.GetFiles can count what survived.
        var disk = Directory.CreateDirectory(Path.Combine("/home/allalintest", name)).FullName;
        var doomed = Directory.CreateDirectory(Path.Combine(disk, "doomed")).FullName;
        File.SetUnixFileMode(disk, (UnixFileMode)0x1FF);
        File.SetUnixFileMode(doomed, (UnixFileMode)0x1FF);
        for (var index = 0; index < Files; index++)
        {
            File.WriteAllText(Path.Combine(doomed, $"{index:D4}.txt"), "x");
        }

        var (_, connections) = await _data.WorkspaceWithAsync(Connection.Create(ProviderType.Sftp, "vault:sftp", string.Empty));
        var sftp = new ActiveConnection(connections[0].Id, ProviderType.Sftp, string.Empty, "sftp");
        var filler = Path.Combine(_data.Path, "filler.bin");
        File.WriteAllBytes(filler, new byte[1024 * 1024]);
        try
        {
            using (var services = Start())
            {
                // The host's public key line is split into its key type and base64 key, and
                // trusted before any connection is made.
                var line = File.ReadAllText("/tmp/allalin-sshd/host_ed25519.pub").Split(' ');
                services.GetRequiredService<KnownHostsFile>().Trust(SshHostKey.FromBase64(Pane.SftpHost, Pane.SftpPort, line[0], line[1]));
                // Password credentials for the test SSH account are saved under the connection's
                // id.
                await services.GetRequiredService<ICredentialStore>().SaveAsync(sftp.ConnectionId, new Dictionary<string, string>
                {
                    ["Host"] = Pane.SftpHost, ["Port"] = Pane.SftpPort.ToString(), ["Username"] = "allalintest",
                    ["AuthMethod"] = "Password", ["Password"] = "allalin-test-password",
                }, TestContext.Current.CancellationToken);
                var queue = services.GetRequiredService<TransferQueueController>();
                // A limit of 64 KiB per second keeps the 1 MiB uploads running long enough to hold
                // the workers while the delete queues.
                services.GetRequiredService<TransferBandwidth>().Set(64 * 1024, null);
                var uploads = new List<Guid>();
                for (var index = 0; index < 4; index++)
                {
                    uploads.Add((await queue.EnqueueAsync(sftp.ConnectionId, TransferOperation.Upload, filler, $"{name}/f{index}.bin")).TransferId);
                }

                var list = services.GetRequiredService<Func<ContentViewModel>>()().FileList;
                await list.ShowAsync(sftp, name);
                // The delete is started but not awaited, so the test can press Stop while its
                // files are still queued.
                var deleting = list.DeleteAsync(list.Items.Single(item => item.Name == "doomed"));
                // Waits until there are more remote deletes than the queue's capacity.
                await DrawerWindowTests.Until(() => queue.GetStatuses().Count(status => status.Operation == TransferOperation.DeleteRemote) > TransferEngineOptions.DefaultQueueCapacity);

                // Stop is pressed on the pane's one queued edit. Then the uploads are cancelled so
                // that the workers are freed.
                list.QueuedEdits.Single().StopCommand.Execute(null);
                uploads.ForEach(upload => queue.Cancel(upload));
                await deleting;
                await DrawerWindowTests.Until(() => list.QueuedEdits.Count == 0 && queue.GetStatuses().All(status => status.IsFinished));
                // Every file is still on disk, so no delete went through after Stop.
                Assert.Equal(Files, Directory.GetFiles(doomed).Length);
                // The queue writes each settled state in the background, as a person's next start would find it.
                var store = services.GetRequiredService<TransferQueueRepository>();
                // Polls up to 100 times, 50 ms apart, which is about five seconds, until no
                // interrupted transfers remain stored.
                for (var wait = 0; wait < 100 && (await store.ListInterruptedAsync(TestContext.Current.CancellationToken)).Count > 0; wait++)
                {
                    await Task.Delay(50, TestContext.Current.CancellationToken);
                }

                // The list is disposed inside the using block, before the services it depends on.
                await list.DisposeAsync();
            }

            _data.Restart();
            using (var nextStart = Start())
            {
                // The next start must find nothing to offer for resuming.
                Assert.Equal(0, (await nextStart.GetRequiredService<InterruptedTransfersAtStartup>().Prepared).Count);
            }
        }
        finally
        {
            // The server-side folder is removed even when the test fails.
            Directory.Delete(disk, recursive: true);
        }
    }

    [Fact]
    public async Task A_connection_opened_while_the_vault_is_locked_says_where_to_unlock_it()
    {
        using var services = Start();
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var store = (EncryptedFileCredentialStore)services.GetRequiredService<CredentialVault>().Store;
        // Sets a master password in two steps. The prepared state is disposed once it has been
        // committed.
        using (var pending = await store.PrepareMasterPasswordAsync("correct horse battery", TestContext.Current.CancellationToken))
        {
            await store.CommitMasterPasswordAsync(pending, TestContext.Current.CancellationToken);
        }

        // LockNowAsync must report that it locked the vault. Only then does the failure message
        // below reflect a locked store.
        Assert.True(await services.GetRequiredService<VaultIdleLock>().LockNowAsync(TestContext.Current.CancellationToken));
        var list = services.GetRequiredService<Func<ContentViewModel>>()().FileList;
        await list.ShowAsync(new ActiveConnection(connections[0].Id, ProviderType.Sftp, "/srv", "sftp"));

        // The pane's load failure shows the store's locked message, which says where to unlock the
        // vault.
        Assert.Equal(EncryptedFileCredentialStore.LockedMessage, list.LoadFailureMessage);
    }

    public void Dispose()
    {
        _data.Dispose();
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", _previousStore);
    }
}
