/*
 * Checks that DeriveKey gives the same key for the same password and parameters, treats a composed
 * and a decomposed é alike but plain "cafe" differently, and refuses an empty password and
 * VaultKdfParameters.None.
 */
using Allalin.Security;
using Xunit;

namespace Allalin.Tests.Security;

public class VaultKeyDerivationTests
{
    [Fact]
    public void Same_password_and_salt_give_the_same_key_and_composed_accents_match()
    {
        // All three derivations share one parameters object, so only the password differs between
        // them.
        var parameters = VaultKdfParameters.CreateForNewVault();

        var composed = VaultKeyDerivation.DeriveKey("caf\u00e9", parameters);
        var decomposed = VaultKeyDerivation.DeriveKey("cafe\u0301", parameters);
        var other = VaultKeyDerivation.DeriveKey("cafe", parameters);

        Assert.Equal(composed, decomposed);
        Assert.NotEqual(composed, other);
    }

    [Fact]
    public void Empty_password_and_unsupported_algorithm_are_refused()
    {
        Assert.Throws<ArgumentException>(() => VaultKeyDerivation.DeriveKey("", VaultKdfParameters.CreateForNewVault()));
        Assert.Throws<NotSupportedException>(() => VaultKeyDerivation.DeriveKey("pw", VaultKdfParameters.None));
    }
}
