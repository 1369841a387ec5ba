using FCModHub.Services;

namespace FCModHub.Tests;

public sealed class ExperimentalGateTests
{
    /// <summary>
    /// ReleasePolicy keeps both gates unavailable in this build, so a request to turn them on is
    /// ignored: no event, no new generation, and the disabled token stays cancelled.
    /// </summary>
    [Fact]
    public void Gates_StayOff_WhenEnablingIsRequested()
    {
        IExperimentalFeatureGate sharing = new ExperimentalFeatureGate();
        IGameplayBuilderFeatureGate builder = new GameplayBuilderFeatureGate();
        var changes = 0;
        sharing.Changed += (_, _) => changes++;
        builder.Changed += (_, _) => changes++;

        sharing.SetEnabled(true);
        builder.SetEnabled(true);

        Assert.Equal((false, false, 0L, true),
            (sharing.IsAvailable, sharing.IsEnabled, sharing.Generation, sharing.DisabledToken.IsCancellationRequested));
        Assert.Equal((false, false, 0L, true),
            (builder.IsAvailable, builder.IsEnabled, builder.Generation, builder.DisabledToken.IsCancellationRequested));
        Assert.Equal(0, changes);
    }
}
