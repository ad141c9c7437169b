/*
 * Builds a window whose view model comes from a host entry, snippet, secret provider, entry store
 * and editing reporter; the parameterless constructor only loads the markup.
 */
using Avalonia.Controls;
using Iciclecreek.Avalonia.Terminal;
using Allalin.Core.Interfaces;
using Allalin.Core.Models;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Modal-ish window that streams snippet output through Avalonia.Terminal.
/// </summary>
public partial class RunSnippetDialog : Window
{
    public RunSnippetDialog()
    {
        InitializeComponent();
    }

    public RunSnippetDialog(
        VaultEntry host,
        Snippet snippet,
        ISecretProvider secretProvider,
        IEntryStore entryStore,
        VaultEditingReporter vaultEditing) : this()
    {
        // Runs after this() has called InitializeComponent, so the view model is assigned to an
        // already loaded visual tree.
        DataContext = new RunSnippetDialogViewModel(host, snippet, secretProvider, entryStore, vaultEditing);
    }
}
