/*
 * Pins ChallengeFor to a known verifier and challenge pair, and checks that SameState accepts only
 * the identical value, refusing both null and a second fresh state.
 */
using Allalin.Providers;
using Xunit;

namespace Allalin.Tests.Providers;

public class OAuthPkceTests
{
    [Fact]
    public void Challenge_is_the_RFC_7636_S256_value()
    {
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM",
            OAuthPkce.ChallengeFor("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
    }

    [Fact]
    public void State_comparison_needs_the_same_value()
    {
        var state = OAuthPkce.CreateState();
        Assert.True(OAuthPkce.SameState(state, state));
        Assert.False(OAuthPkce.SameState(state, null));
        Assert.False(OAuthPkce.SameState(state, OAuthPkce.CreateState()));
    }
}
