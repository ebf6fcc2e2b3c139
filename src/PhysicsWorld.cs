namespace BeetleballRocketCars;

/// <summary>
/// One native world: the arena meshes, cars, boost pads, balls and beetle proxies. The mod owns
/// at most one; disposing it destroys the native world exactly once.
/// </summary>
internal sealed class PhysicsWorld : IDisposable
{
    internal IntPtr Handle { get; private set; }

    /// <summary>
    /// The lowest Z of the imported arena. Positive infinity until a mesh is added, so
    /// ArenaRecovery never fires in a world without an arena.
    /// </summary>
    internal float LowestSolid { get; private set; } = float.PositiveInfinity;

    internal PhysicsWorld()
    {
        Native.Check(Native.rc_world_create(out var handle));
        Handle = handle;
    }

    /// <summary>Adds static arena triangles (simulator units); ArenaImport calls it per part.</summary>
    internal void AddMesh(F3[] vertices, int[] indices)
    {
        Native.Check(Native.rc_mesh_add(Handle, vertices, vertices.Length, indices, indices.Length));
        // Only vertices that some triangle uses are solid.
        foreach (var index in indices) LowestSolid = MathF.Min(LowestSolid, vertices[index].Z);
    }

    /// <summary>Returns the native car id, always above 0.</summary>
    internal int AddCar(int preset, int team, CarState state)
    {
        Native.Check(Native.rc_car_add(Handle, preset, team, state, out var id));
        return id;
    }

    internal void Input(int id, Controls controls) => Native.Check(Native.rc_car_input(Handle, id, controls));

    internal void Step(int ticks, bool unlimitedBoost) => Native.Check(Native.rc_world_step(Handle, ticks, unlimitedBoost ? 1 : 0));

    internal CarState State(int id)
    {
        Native.Check(Native.rc_car_state(Handle, id, out var state));
        return state;
    }

    /// <summary>Every native pad, in the world's order (the order rc_pad_set indexes).</summary>
    internal PadState[] Pads()
    {
        Native.Check(Native.rc_pad_count(Handle, out var count));
        var pads = new PadState[count];
        for (var i = 0; i < count; i++) Native.Check(Native.rc_pad_get(Handle, i, out pads[i]));
        return pads;
    }

    /// <summary>
    /// Mirrors the host's pads in a driver's world. The layout is rebuilt only when a position or
    /// the large bit differs, so an unchanged layout keeps its pads; cooldowns and flags are then
    /// taken from the host every time.
    /// </summary>
    internal void SyncPads(PadState[] pads)
    {
        var current = Pads();
        if (current.Length != pads.Length || current.Zip(pads).Any(pair =>
                pair.First.Position.X != pair.Second.Position.X || pair.First.Position.Y != pair.Second.Position.Y ||
                pair.First.Position.Z != pair.Second.Position.Z || (pair.First.Flags & 2) != (pair.Second.Flags & 2)))
        {
            Native.Check(Native.rc_pad_clear(Handle));
            foreach (var pad in pads) Native.Check(Native.rc_pad_add(Handle, pad.Position, (pad.Flags & 2) == 0 ? 0 : 1));
        }
        for (var i = 0; i < pads.Length; i++) Native.Check(Native.rc_pad_set(Handle, i, pads[i]));
    }

    /// <summary>
    /// Puts the host's balls into a driver's world before a replay, so replayed ticks collide with
    /// them. Snapshots carry no ball orientation, so each is placed with the identity basis; balls
    /// in `known` that the snapshot no longer carries are removed.
    /// </summary>
    internal void ReplayBalls(BallSnapshot[] balls, HashSet<ulong> known)
    {
        foreach (var ball in balls)
        {
            var body = Body.Identity;
            body.Position = ball.Position;
            body.Velocity = ball.Velocity;
            body.AngularVelocity = ball.AngularVelocity;
            Native.Check(Native.rc_ball_set(Handle, ball.ObjectId, body, ball.Radius));
            known.Add(ball.ObjectId);
        }
        foreach (var stale in known.Where(id => !balls.Any(b => b.ObjectId == id)).ToArray())
        {
            Native.Check(Native.rc_ball_remove(Handle, stale));
            known.Remove(stale);
        }
    }

    public void Dispose()
    {
        if (Handle == IntPtr.Zero) return;
        var handle = Handle;
        // Cleared first, so a failing destroy is never retried on a freed world.
        Handle = IntPtr.Zero;
        Native.Check(Native.rc_world_destroy(handle));
    }
}
