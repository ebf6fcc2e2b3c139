using Xunit;

namespace BeetleballRocketCars.Tests;

public class LeaseTests
{
    [Fact]
    public void RestoredPhysicsFollowsDespawnThenAuthorityThenTheOriginal()
    {
        // Despawned with kinematic-on-despawn wins over everything; spawned, that setting is moot.
        Assert.True(RestorePhysicsPolicy.Kinematic(false, true, true, false, true, false, true));
        Assert.False(RestorePhysicsPolicy.Kinematic(false, true, true, false, false, true, true));
        // Auto-updated bodies whose role or authority changed are kinematic only without authority.
        Assert.False(RestorePhysicsPolicy.Kinematic(true, true, true, true, true, true, false));
        Assert.True(RestorePhysicsPolicy.Kinematic(false, true, false, false, true, true, false));
        // Otherwise the original setting comes back.
        Assert.True(RestorePhysicsPolicy.Kinematic(true, true, false, true, false, true, false));
        Assert.False(RestorePhysicsPolicy.Kinematic(false, true, true, false, true, true, false));
    }
}
