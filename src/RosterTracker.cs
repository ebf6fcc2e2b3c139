namespace BeetleballRocketCars;

/// <summary>
/// A driver's view of the host's roster. Snapshots are checked against it, so only cars and pads
/// of the layout the driver knows are ever applied.
/// </summary>
internal sealed class RosterTracker
{
    PadState[] pads = [];
    float received;

    internal RosterState? Current { get; private set; }

    /// <summary>
    /// Rosters go reliably but may still cross a reconnect; a revision that is not newer would
    /// bring back a layout the host has left.
    /// </summary>
    internal bool Apply(RosterState roster, float now)
    {
        if (roster is null || Current is { } current && roster.Revision <= current.Revision)
            return false;
        Current = roster;
        // A roster carries no cooldowns: its pads start available until a snapshot says otherwise.
        pads = [.. roster.Pads];
        received = now;
        return true;
    }

    internal bool Contains(ulong owner, ulong objectId, int preset) =>
        Current?.Cars.Any(car => car.Owner == owner && car.ObjectId == objectId && car.Preset == preset) == true;

    internal ulong Generation(ulong owner) =>
        Current?.Cars.FirstOrDefault(car => car.Owner == owner).Generation ?? 0;

    internal bool Admits(CarSnapshot car, ulong revision) =>
        Current?.Revision == revision && Contains(car.Owner, car.ObjectId, car.Preset);

    internal PadState[] Pads() => [.. pads];

    /// <summary>
    /// Snapshot pads carry only cooldowns and flags, matched to the roster's pads by index, so a
    /// snapshot with another count belongs to another layout and is refused; the size stays the
    /// roster's.
    /// </summary>
    internal bool Cooldowns(Packet snapshot, float now)
    {
        if (Current is not { } roster || snapshot.Pads is not { } incoming || incoming.Length != roster.Pads.Length)
            return false;
        pads = [.. roster.Pads];
        for (var i = 0; i < pads.Length; i++)
        {
            pads[i].Cooldown = incoming[i].Cooldown;
            pads[i].Flags = incoming[i].Flags & ~2u | roster.Pads[i].Flags & 2;
        }
        received = now;
        return true;
    }

    /// <summary>
    /// Between snapshots the cooldowns count down locally, so a pad lights up again on time even
    /// when no snapshot brings the news.
    /// </summary>
    internal PadState[] DisplayPads(float now)
    {
        var elapsed = Math.Max(0, now - received);
        var display = Pads();
        for (var i = 0; i < display.Length; i++)
        {
            display[i].Cooldown = Math.Max(0, display[i].Cooldown - elapsed);
            if (display[i].Cooldown <= 0)
                display[i].Flags |= 1;
        }
        return display;
    }

    internal void Clear()
    {
        Current = null;
        pads = [];
        received = 0;
    }
}
