/*
 * Checks licence plans through LicensedFeatureGate, which reads the plan from a stub provider that
 * returns a fixed plan. It covers the Free plan's limits and feature access, a plan that lacks a
 * feature, and the lookup of a plan by its id.
 */
using Allalin.Core;
using Xunit;

namespace Allalin.Tests.Core;

public class LicenceTests
{
    private sealed class License(LicensePlan plan) : ILicenseProvider
    {
        public LicensePlan Plan => plan;
    }

    [Fact]
    public void The_free_plan_caps_workspaces_and_connections_and_gates_no_feature()
    {
        var gate = new LicensedFeatureGate(new License(LicensePlans.Free));

        Assert.Equal(new PlanLimits(1, 5), LicensePlans.Free.Limits);
        Assert.True(gate.Check(Feature.Sync).IsAllowed);
        Assert.Equal(PlanLimits.None, LicensePlans.Unlimited.Limits);
    }

    [Fact]
    public void A_plan_without_a_feature_refuses_it_with_its_name()
    {
        // This plan keeps the Free id and name but lists only SplitView among its features, so
        // Sync is refused and the reason must carry the plan's name.
        var plan = new LicensePlan(LicensePlanId.Free, "Free", LicensePlans.Free.Limits, [Feature.SplitView]);
        var gate = new LicensedFeatureGate(new License(plan));

        var access = gate.Check(Feature.Sync);

        Assert.False(access.IsAllowed);
        Assert.Contains("Free", access.Reason);
        Assert.Throws<ArgumentOutOfRangeException>(() => LicensePlans.For(LicensePlanId.None));
    }
}
