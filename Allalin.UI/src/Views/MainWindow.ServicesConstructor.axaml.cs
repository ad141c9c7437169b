/*
 * Builds the main window from ten services and copies the server status message to the clipboard.
 * The parameterless constructor resolves each service through AppServices.Resolve and chains to
 * the full constructor. That constructor stores the services, builds the component tree, runs the
 * wiring steps in a fixed order and then subscribes the window's direct child controls to property
 * changes. The copy handler checks its text and hands it to a background clipboard task whose
 * failures are dropped.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Iciclecreek.Avalonia.Terminal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Markdig;
using OpenMcdf;
using SkiaSharp;
using Allalin.Core.Environment;
using Allalin.Core.Abstractions;
using Allalin.Core.Interfaces;
using Allalin.Core.Models;
using Allalin.Data;
using Allalin.Data.Services;
using Allalin.Security.Credentials;
using Allalin.Security.Encryption;
using Allalin.UI.Layout;
using Allalin.UI.Shell;
using Allalin.UI.State;

namespace Allalin.UI.Views;

public partial class MainWindow : Window
{
    private readonly IShellDataService _shellData;
    private readonly ISecretResolver _secretResolver;
    private readonly IExecutionRunner _processRunner;
    private readonly IConnectionConfigurationService _connectionConfig;
    private readonly IEnvironmentReader _environmentReader;
    private readonly IEncryptionProvider _encryptionProvider;
    private readonly ICredentialManager _credentialManager;
    private readonly IEnvironmentPathService _environmentPathService;
    private readonly IMemorySessionKeyStore _memorySessionKeyStore;
    private readonly global::Allalin.Core.Abstractions.IClipboardService _clipboardService;

    public MainWindow()
        : this(AppServices.Resolve<IShellDataService>(), AppServices.Resolve<ISecretResolver>(), AppServices.Resolve<IExecutionRunner>(), AppServices.Resolve<IConnectionConfigurationService>(), AppServices.Resolve<IEnvironmentReader>(), AppServices.Resolve<IEncryptionProvider>(), AppServices.Resolve<ICredentialManager>(), AppServices.Resolve<IEnvironmentPathService>(), AppServices.Resolve<IMemorySessionKeyStore>(), AppServices.Resolve<global::Allalin.Core.Abstractions.IClipboardService>())
    {
    }

    public MainWindow(
        IShellDataService shellData,
        ISecretResolver secretResolver,
        IExecutionRunner processRunner,
        IConnectionConfigurationService connectionConfig,
        IEnvironmentReader environmentReader,
        IEncryptionProvider encryptionProvider,
        ICredentialManager credentialManager,
        IEnvironmentPathService environmentPathService,
        IMemorySessionKeyStore memorySessionKeyStore,
        global::Allalin.Core.Abstractions.IClipboardService clipboardService)
    {
        // Fields are assigned before InitializeComponent and the wiring calls, so any of those
        // steps that reads a field finds it already set.
        _shellData = shellData;
        _secretResolver = secretResolver;
        _processRunner = processRunner;
        _connectionConfig = connectionConfig;
        _environmentReader = environmentReader;
        _encryptionProvider = encryptionProvider;
        _credentialManager = credentialManager;
        _environmentPathService = environmentPathService;
        _memorySessionKeyStore = memorySessionKeyStore;
        _clipboardService = clipboardService;

        // This must run first, because the wiring steps and the loop below work on the controls it
        // creates.
        InitializeComponent();
        ApplyWindowHeader();
        ApplySystemThemePreference();
        WireLiveShellChrome();
        WireShellChrome();
        WireCrudHome();
        WireHtmlPreview();
        WireChecksumView();
        WireMarkdownView();
        WireSpreadsheetView();
        WireEncryptedView();
        WireBinaryUtilityView();
        WireLocalAccountUtilityView();
        WireSortUtilityView();
        WireRelations();

        // Only controls whose Parent is the window itself are taken, so nested descendants get no
        // handler.
        foreach (var control in this.GetVisualDescendants()
            .OfType<Control>()
            .Where(c => ReferenceEquals(c.Parent, this)))
        {
            control.PropertyChanged += OnPageControlPropertyChanged;
        }
    }

    private void OnCopyFirstServerStatusMessageClicked(object? sender, RoutedEventArgs e)
    {
        // If the message block is null, null is passed on and CopyText does nothing.
        CopyText(ServerStatusBarMessageBlock?.Text);
    }

    private void CopyText(string? text)
    {
        // Blank text such as "   " or an empty message is not copied, so the clipboard keeps its
        // contents.
        if (_clipboardService is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The task is discarded, so the click handler returns without waiting for the copy to
        // finish.
        _ = CopyToClipboardAsync(text);
    }

    private async Task CopyToClipboardAsync(string text)
    {
        // Any exception from the clipboard service is caught and dropped, so the discarded task
        // never faults and a failed copy shows nothing.
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, and nothing after
            // the await touches the UI.
            await _clipboardService.SetTextAsync(text, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
