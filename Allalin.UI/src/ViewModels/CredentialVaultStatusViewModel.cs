namespace Allalin.UI.ViewModels;

using System;
using Allalin.Security;
using Allalin.UI.Localization;

/// <summary>
/// The credential vault's current state as the sidebar shows it: whether credentials are kept
/// in the OS key ring or, when that is unavailable, in Allalin's own encrypted file.
/// </summary>
public class CredentialVaultStatusViewModel : ViewModelBase
{
    /// <summary>The key ring indicator's label.</summary>
    public static string SystemKeyringText => Localized.Of("Credentials: system keyring");

    /// <summary>The fallback indicator's label.</summary>
    public static string EncryptedFileText => Localized.Of("Credentials: encrypted file");

    /// <summary>The key ring indicator's tooltip.</summary>
    public static string SystemKeyringDetail => Localized.Of("Allalin is keeping credentials in this computer's own keyring.");

    /// <summary>The fallback indicator's tooltip.</summary>
    public static string EncryptedFileDetail => Localized.Of("This computer's keyring is not available, so Allalin is keeping credentials in its own encrypted file instead.");

    public CredentialVaultStatusViewModel(CredentialVault vault)
    {
        ArgumentNullException.ThrowIfNull(vault);

        // Read once: the indicator doesn't follow a vault that changes backend after this view
        // model is built.
        IsUsingFallback = vault.IsUsingFallback;
        IndicatorText = IsUsingFallback ? EncryptedFileText : SystemKeyringText;
        // TrimEnd drops the trailing space left when the fallback reason is empty, so the tooltip
        // never ends in whitespace.
        DetailText = IsUsingFallback
            ? (EncryptedFileDetail + " " + vault.FallbackReason).TrimEnd()
            : SystemKeyringDetail;

        // The texts are captured here in the current language, so a language change refreshes only
        // the bindings, not these stored strings.
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>Whether credentials are going to the encrypted file instead of the OS key ring, so the sidebar can draw the warning indicator.</summary>
    public bool IsUsingFallback { get; }

    /// <summary>The indicator's label for the backend in use.</summary>
    public string IndicatorText { get; }

    /// <summary>The indicator's tooltip, with the fallback's reason when there is one.</summary>
    public string DetailText { get; }
}
