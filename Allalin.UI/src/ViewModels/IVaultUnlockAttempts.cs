using System.Threading;
using System.Threading.Tasks;
using Allalin.Security;

namespace Allalin.UI.ViewModels;

/// <summary>
///     Seams for the two things an unlock can be tried through.
/// </summary>
public interface IVaultUnlockAttempts
{
    /// <summary>
    /// Each way returns a VaultUnlockResult, so both report the same way.
    /// </summary>
    Task<VaultUnlockResult> WithMasterPasswordAsync(string masterPassword, CancellationToken cancellationToken = default);
    Task<VaultUnlockResult> WithRecoveryKeyAsync(string typedRecoveryKey, CancellationToken cancellationToken = default);
}
