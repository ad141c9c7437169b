using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.Providers;
using Allalin.Security;
using Allalin.UI.Localization;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Styled, app-themed Yes/No question for an action the user must confirm before it
/// happens. Open modally via ShowDialog<bool?>; result is true when the user
/// confirms.
/// </summary>
public partial class ConfirmationDialog : Window
{
    public ConfirmationDialog()
    {
        // Must run before the buttons are touched below, since CancelButton and ConfirmButton are
        // only assigned by the generated XAML loader.
        InitializeComponent();

        // Enter on a destructive confirmation stays the safe default (Cancel receives
        // initial focus), matching the convention for destructive confirmations.
        DialogKeyboard.FocusWhenOpened(this, () => CancelButton);

        // The XAML button labels are untranslated defaults, so apply the live
        // translation directly.
        CancelButton.Content = CancelLabel;
        // Set here, before any factory runs. Factories that assign their own verb afterwards
        // replace this; those that don't (ForDelete, ForSnippetDelete, ForTunnelDelete,
        // ForSnippetPackageDelete) keep "Delete".
        ConfirmButton.Content = ConfirmLabel;
    }

    /// <summary>The dialog's cancel-button label ("Cancel").</summary>
    public static string CancelLabel => Localized.Of("Cancel");

    /// <summary>
    /// The confirm-button label for an ordinary destructive confirmation ("Delete").
    /// Dialogs with an action-specific verb (e.g. "Disconnect") override
    /// <see cref="ConfirmButton"/>'s content after construction.
    /// </summary>
    public static string ConfirmLabel => Localized.Of("Delete");

    /// <summary>Question for deleting <paramref name="itemName"/> at <paramref name="path"/>.</summary>
    public static ConfirmationDialog ForDelete(string itemName, string path)
    {
        var d = new ConfirmationDialog();
        d.QuestionText.Text = Localized.Format("Delete \"{0}\"?", itemName);
        d.DetailText.Text   = Localized.Format("{0} will be removed from the remote storage. This cannot be undone.", path);
        return d;
    }

    /// <summary>
    /// Confirms deleting a remote folder. The question, detail and confirm-button text
    /// come from <see cref="FolderDeletionNotice"/>, built from the counted files and
    /// whether the count stopped short of the real total.
    /// </summary>
    public static ConfirmationDialog ForFolderDelete(string folderName, string folderPath, int fileCount, bool moreThanCounted)
    {
        // Nested member initializers such as QuestionText = { Text = ... } set properties on the
        // existing named controls rather than replacing them. They run after the constructor, so
        // InitializeComponent has already created those controls.
        var d = new ConfirmationDialog
        {
            QuestionText =
            {
                Text = FolderDeletionNotice.QuestionFor(folderName, fileCount),
            },
            DetailText =
            {
                Text = FolderDeletionNotice.DetailFor(folderPath, fileCount, moreThanCounted),
            },
        };
        // Replaces the default "Delete" label from the constructor. It has to come after
        // construction, or the constructor would overwrite it.
        d.ConfirmButton.Content = FolderDeletionNotice.ConfirmLabel;
        return d;
    }

    /// <summary>Confirms removing a saved connection definition; nothing at the remote is
    /// touched.</summary>
    public static ConfirmationDialog ForConnectionRemoval(string connectionName)
    {
        // Title is set only by the factories that name their action. ForDelete and ForFolderDelete
        // keep the XAML title "Confirm", which is not translated by the constructor.
        var d = new ConfirmationDialog
        {
            Title = Localized.Of("Remove connection"),
            QuestionText =
            {
                Text = Localized.Format("Remove \"{0}\"?", connectionName),
            },
            DetailText =
            {
                Text = Localized.Of(
                    "Allalin will forget how to reach this location and delete its saved credentials "
                    + "from this computer's credential store. Nothing stored at the remote end is touched. "
                    + "This cannot be undone."),
            },
        };
        // Uses "Remove" rather than the default "Delete", because only the local definition and
        // its saved credentials go away.
        d.ConfirmButton.Content = Localized.Of("Remove");
        return d;
    }

    /// <summary>
    /// Confirms forgetting a remote's SSH host key from the known-hosts trust store.
    /// </summary>
    public static ConfirmationDialog ForTrustedHostKeyRemoval(SshHostKey key) => new()
    {
        Title = SshHostKeyText.RemoveTitle,
        QuestionText =
        {
            Text = SshHostKeyText.RemoveQuestionFor(key),
        },
        DetailText =
        {
            Text = SshHostKeyText.RemoveDetail,
        },
        ConfirmButton =
        {
            Content = SshHostKeyText.RemoveText,
        },
    };

    /// <summary>
    /// Reads device.Name, so a null device throws here, before any window exists.
    /// </summary>
    public static ConfirmationDialog ForTrustedDeviceRemoval(TrustedDevice device) => new()
    {
        Title = DevicePairingText.RemoveTitle,
        QuestionText =
        {
            Text = DevicePairingText.RemoveQuestionFor(device.Name),
        },
        DetailText =
        {
            Text = DevicePairingText.RemoveDetail,
        },
        ConfirmButton =
        {
            Content = DevicePairingText.RemoveText,
        },
    };

    /// <summary>
    /// The title and the confirm button share SharingText.StopText, so they always read the same.
    /// </summary>
    public static ConfirmationDialog ForStopSharing(
        string connectionName,
        string deviceName) => new()
    {
        Title = SharingText.StopText,
        QuestionText =
        {
            Text = SharingText.StopQuestionFor(
                connectionName,
                deviceName),
        },
        DetailText =
        {
            Text = SharingText.StopQuestionDetail,
        },
        ConfirmButton =
        {
            Content = SharingText.StopText,
        },
    };

    /// <summary>
    /// The title and the confirm button share WorkspaceSharingText.RemoveText.
    /// </summary>
    public static ConfirmationDialog ForWorkspaceRecipientRemoval(
        string workspaceName,
        string deviceName) => new()
    {
        Title = WorkspaceSharingText.RemoveText,
        QuestionText =
        {
            Text = WorkspaceSharingText.RemoveQuestionFor(
                workspaceName,
                deviceName),
        },
        DetailText =
        {
            Text = WorkspaceSharingText.RemoveQuestionDetail,
        },
        ConfirmButton =
        {
            Content = WorkspaceSharingText.RemoveText,
        },
    };

    /// <summary>
    /// Confirms removing the protect-logins master password.
    /// </summary>
    public static ConfirmationDialog ForMasterPasswordRemoval() => new()
    {
        Title = MasterPasswordSettingsViewModel.RemoveTitle,
        QuestionText =
        {
            Text = MasterPasswordSettingsViewModel.RemoveQuestion,
        },
        DetailText =
        {
            Text = MasterPasswordSettingsViewModel.RemoveDetail,
        },
        ConfirmButton =
        {
            Content = MasterPasswordSettingsViewModel.RemoveLabel,
        },
    };

    /// <summary>
    /// Confirms permanently deleting a workspace. The detail line is built from the
    /// workspace's connection count.
    /// </summary>
    public static ConfirmationDialog ForWorkspaceDeletion(string workspaceName, int connectionCount)
    {
        var d = new ConfirmationDialog
        {
            Title = WorkspaceDeletionNotice.Title,
            QuestionText =
            {
                Text = WorkspaceDeletionNotice.QuestionFor(workspaceName),
            },
            DetailText =
            {
                Text = WorkspaceDeletionNotice.DetailFor(connectionCount),
            },
        };
        d.ConfirmButton.Content = WorkspaceDeletionNotice.ConfirmLabel;
        return d;
    }

    /// <summary>
    /// Confirms overwriting existing remote items by uploading over them. See
    /// <see cref="UploadOverwriteNotice"/> for the question and detail text.
    /// </summary>
    public static ConfirmationDialog ForUploadOverwrite(IReadOnlyList<string> itemNames, string folderPath)
    {
        var d = new ConfirmationDialog
        {
            Title = UploadOverwriteNotice.Title,
            QuestionText =
            {
                Text = UploadOverwriteNotice.QuestionFor(itemNames),
            },
            DetailText =
            {
                Text = UploadOverwriteNotice.DetailFor(itemNames, folderPath),
            },
        };
        d.ConfirmButton.Content = UploadOverwriteNotice.ConfirmLabel;
        return d;
    }

    /// <summary>
    /// Confirms restoring a file to an older version. See
    /// <see cref="VersionRestoreNotice"/> for the shared source of that text.
    /// </summary>
    public static ConfirmationDialog ForVersionRestore(VersionRestoreRequest request)
    {
        var d = new ConfirmationDialog
        {
            Title = VersionRestoreNotice.Title,
            QuestionText =
            {
                Text = VersionRestoreNotice.QuestionFor(request),
            },
            DetailText =
            {
                Text = VersionRestoreNotice.DetailFor(request),
            },
        };
        d.ConfirmButton.Content = VersionRestoreNotice.ConfirmLabel;
        return d;
    }

    public static ConfirmationDialog ForSnippetDelete(string snippetName)
    {
        // Keeps the constructor's default "Delete" confirm label and the default danger styling.
        var d = new ConfirmationDialog();
        d.Title = Localized.Of("Delete snippet");
        d.QuestionText.Text = Localized.Format("Delete \"{0}\"?", snippetName);
        d.DetailText.Text = Localized.Of("The snippet will be removed from this computer. This cannot be undone.");
        return d;
    }

    public static ConfirmationDialog ForTunnelDelete(string tunnelName, bool isRunning)
    {
        var d = new ConfirmationDialog();
        d.Title = Localized.Of("Delete tunnel");
        d.QuestionText.Text = Localized.Format("Delete the tunnel \"{0}\"?", tunnelName);
        // A running tunnel gets a detail line that also says it will be stopped. Both branches end
        // with the same cannot-be-undone warning.
        d.DetailText.Text = isRunning
            ? Localized.Of("The tunnel is running. It will be stopped and its definition removed from this computer. This cannot be undone.")
            : Localized.Of("Its definition will be removed from this computer. This cannot be undone.");
        return d;
    }

    public static ConfirmationDialog ForSnippetPackageDelete(string packageName, int snippetCount)
    {
        var d = new ConfirmationDialog();
        d.Title = Localized.Of("Delete package");
        d.QuestionText.Text = Localized.Format("Delete the package \"{0}\"?", packageName);
        // Only exactly 1 uses the singular wording. Zero and every other count use the plural
        // form, for example 0 gives "Its 0 snippets are kept...".
        d.DetailText.Text = snippetCount == 1
            ? Localized.Of("Its one snippet is kept and moves out of the package.")
            : Localized.Format("Its {0} snippets are kept and move out of the package.", snippetCount);
        return d;
    }

    /// <summary>
    /// Confirms a snippet run. Shown when the snippet opts into always asking, and when a
    /// destructive line needs confirmation even though the snippet does not.
    /// </summary>
    public static ConfirmationDialog ForSnippetRun(SnippetRunConfirmation confirmation)
    {
        var d = new ConfirmationDialog();
        d.Title = Localized.Of("Run snippet");
        d.QuestionText.Text = Localized.Format("Run \"{0}\" in {1}?", confirmation.SnippetName, confirmation.TargetName);
        // Destructive parts take priority over the always-ask wording. With parts ["rm", "kill"]
        // the detail reads "...stop things (rm, kill)...". With an empty list, the always-ask text
        // is shown instead.
        d.DetailText.Text = confirmation.DestructiveParts.Count > 0
            ? Localized.Format(
                "This command can delete, overwrite or stop things ({0}). It runs in that terminal as soon as you confirm.",
                string.Join(", ", confirmation.DestructiveParts))
            : Localized.Of("This snippet is marked to always ask before it runs. It runs in that terminal as soon as you confirm.");
        // Shows the exact command to be run, selectable so the user can copy it. The block's
        // MaxHeight of 220 and its inner ScrollViewer keep a long command from stretching the
        // dialog.
        d.CommandText.Text = confirmation.Command;
        // The command block is hidden in the XAML, so only snippet runs show it.
        d.CommandBlock.IsVisible = true;
        // Still styled with the danger class, so a run confirmation looks as cautionary as a
        // delete.
        d.ConfirmButton.Content = Localized.Of("Run");
        return d;
    }

    /// <summary>
    /// Confirm returns true and Cancel returns false. Closing any other way, such as the title bar,
    /// leaves ShowDialog&lt;bool?&gt; with null, so callers should act only on true.
    /// </summary>
    private void OnConfirm(object? sender, RoutedEventArgs args) => Close(true);
    private void OnCancel(object? sender, RoutedEventArgs args)  => Close(false);
}
