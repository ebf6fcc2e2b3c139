using Il2Cpp;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using Xunit;

namespace BeetleballRocketCars.Tests;

public class LeaseTests
{
    [Fact]
    public void ALeaseMovesTheBeetleToTheCarAndHandsItBackOnDispose()
    {
        Native.Load(Path.Combine(AppContext.BaseDirectory, "BeetleballRocketSim.dll"));
        var beetle = new GameObject("Beetle");
        try
        {
            var renderer = beetle.AddComponent<MeshRenderer>();
            beetle.AddComponent<NetworkObject>().Spawn(100, 0);
            beetle.AddComponent<NetworkRigidbody>();
            var actor = beetle.AddComponent<BeetleActor>();
            actor.RB = beetle.AddComponent<Rigidbody>();
            actor.RB.linearVelocity = new(1, 0, 0);
            var lease = new AvatarLease(actor, 0, 0, 1);
            Assert.True(actor.RB.isKinematic);
            Assert.Equal(Vector3.zero, actor.RB.linearVelocity);
            Assert.False(renderer.enabled);

            var state = ProtocolTests.Car();
            state.Body.Position = new(100, 200, 50);
            lease.Apply(state);
            Assert.Equal(new Vector3(2, 0.5f, 1), actor.RB.position);
            var car = Assert.Single(GameObject.All, o => o.name == "Rocket Cars Octane");
            Assert.Equal(new Vector3(2, 0.5f, 1), car.transform.position);
            Assert.Equal(new F3(100, 200, 50), lease.RecoveryPose.Position);

            lease.Dispose();
            Assert.True(renderer.enabled);
            Assert.False(actor.RB.isKinematic);
            Assert.DoesNotContain(GameObject.All, o => o.name == "Rocket Cars Octane");
        }
        finally
        {
            UnityEngine.Object.Destroy(beetle);
        }
    }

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
