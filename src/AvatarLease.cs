using Il2Cpp;
using Unity.Netcode.Components;
using UnityEngine;

namespace BeetleballRocketCars;

/// <summary>
/// The mod's hold on a beetle while it is a car: the beetle is frozen and hidden, follows the
/// car's pose so players without the mod still see it there, and is handed back on Dispose.
/// </summary>
internal sealed class AvatarLease : IDisposable
{
    static readonly Color Blue = new(0.1f, 0.35f, 1f);
    static readonly Color Orange = new(1f, 0.45f, 0.05f);

    readonly GameObject visual;
    // Keyed by instance id, since two interop wrappers of one renderer are not equal objects.
    readonly Dictionary<int, Renderer> hidden = [];
    // The beetle leaves physics too, as the mod's own visuals do: the car body stands there.
    readonly Dictionary<int, Collider> disabled = [];
    readonly bool kinematic, authority;
    readonly ulong owner;
    Body? recovery;
    bool disposed;

    internal AvatarLease(BeetleActor actor, int nativeId, int preset, ulong generation)
    {
        Actor = actor;
        ObjectId = actor.NetworkObjectId;
        NativeId = nativeId;
        Preset = preset;
        Generation = generation;
        // What the hand-back in Dispose is decided from.
        kinematic = actor.RB.isKinematic;
        authority = actor.HasAuthority;
        owner = actor.OwnerClientId;
        visual = CarVisual.Create(preset, actor.Team == TeamType.Blue ? Blue : Orange);
        try
        {
            Suspend();
        }
        catch
        {
            // The caller never gets the lease to dispose, so the visual and the hold go here; the
            // original failure is the one reported.
            try { Dispose(); } catch { }
            throw;
        }
    }

    internal BeetleActor Actor { get; }
    internal ulong ObjectId { get; }
    internal int NativeId { get; }
    internal int Preset { get; }
    internal ulong Generation { get; set; }
    internal CarState Last { get; private set; }
    internal Controls Input { get; set; }
    internal float LastInputTime { get; set; }
    internal float LastHelloTime { get; set; }
    internal float LastSnapshotTime { get; set; }
    internal float LastResetTime { get; set; }
    internal RemotePlayback Playback { get; } = new();
    internal CommandQueue Commands { get; } = new();

    /// <summary>Where a fallen car respawns; until set, the first state applied.</summary>
    internal Body RecoveryPose
    {
        get => recovery ?? Last.Body;
        set => recovery = value;
    }

    /// <summary>
    /// Also called after the game's ResetToInitialState, which may undo the hold. Velocities are
    /// cleared before the body turns kinematic, where Unity ignores them.
    /// </summary>
    internal void Suspend()
    {
        var body = Actor.RB;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.isKinematic = true;
        // Only renderers that were showing are recorded, so Dispose leaves hidden ones hidden.
        foreach (var renderer in Actor.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || !renderer.enabled)
                continue;
            hidden[renderer.GetInstanceID()] = renderer;
            renderer.enabled = false;
        }
        foreach (var collider in Actor.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || !collider.enabled)
                continue;
            disabled[collider.GetInstanceID()] = collider;
            collider.enabled = false;
        }
    }

    internal void Apply(CarState state)
    {
        Last = state;
        recovery ??= state.Body;
        var position = Units.ToUnity(state.Body.Position, 100f);
        var rotation = Quaternion.LookRotation(Units.ToUnity(state.Body.Forward, 1f), Units.ToUnity(state.Body.Up, 1f));
        Actor.RB.position = position;
        Actor.RB.rotation = rotation;
        Actor.transform.position = position;
        Actor.transform.rotation = rotation;
        visual.transform.position = position;
        visual.transform.rotation = rotation;
        CarVisual.Update(visual, state, Preset);
    }

    /// <summary>
    /// Each step runs even if another fails. The kinematic setting follows RestorePhysicsPolicy,
    /// because Netcode may have changed the beetle's authority while it was a car.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        RestoreBatch restore = new();
        restore.Run(() => CarVisual.Release(visual));
        foreach (var renderer in hidden.Values)
            restore.Run(() => { if (renderer != null) renderer.enabled = true; });
        hidden.Clear();
        foreach (var collider in disabled.Values)
            restore.Run(() => { if (collider != null) collider.enabled = true; });
        disabled.Clear();
        restore.Run(() =>
        {
            if (Actor == null || Actor.RB == null)
                return;
            var network = Actor.GetComponent<NetworkRigidbody>();
            Actor.RB.isKinematic = RestorePhysicsPolicy.Kinematic(kinematic, authority, Actor.HasAuthority,
                Actor.OwnerClientId != owner, network != null && network.AutoUpdateKinematicState,
                Actor.IsSpawned, network != null && network.AutoSetKinematicOnDespawn);
        });
        restore.ThrowIfFailed();
    }
}
