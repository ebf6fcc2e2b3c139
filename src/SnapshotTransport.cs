/*
 * Builds snapshot packets for each recipient and decides whether a roster has changed. Correction
 * sends the recipient's own car in full with pads and up to three balls. Visuals sends every other
 * car, visual-only, in packets of six. Both produce shapes that Protocol's snapshot checks accept.
 */
using System.Linq;
namespace BeetleballRocketCars;

internal static class SnapshotTransport
{
    /// <summary>
    /// Compares exactly what a Roster packet puts on the wire: pad positions and only the flag bit
    /// with value 2. Changes to other pad fields therefore do not count, and a null previous roster
    /// never matches.
    /// </summary>
    internal static bool SameLayout(RosterState? previous, bool enabled, CarIdentity[] cars, PadState[] pads, bool allowReset = false)
        => previous is not null && previous.Enabled == enabled &&
            previous.AllowDriverReset == allowReset && previous.Cars.SequenceEqual(cars) &&
            previous.Pads.Length == pads.Length && previous.Pads.Zip(pads).All(pair =>
                pair.First.Position.X == pair.Second.Position.X &&
                pair.First.Position.Y == pair.Second.Position.Y &&
                pair.First.Position.Z == pair.Second.Position.Z &&
                (pair.First.Flags & 2) == (pair.Second.Flags & 2));

    internal static Packet Correction(ulong revision, ulong tick, ulong owner, bool unlimited, CarSnapshot[] cars, PadState[] pads,
        BallSnapshot[]? balls = null)
    {
        // If no car belongs to this owner, local is default and the packet falls back to the Pads
        // role with no cars or balls. Otherwise balls are ordered by squared distance to that car,
        // then by object id, so ties always pick the same three.
        var local = cars.FirstOrDefault(c => c.Owner == owner);
        return new(PacketKind.Snapshot, 0, 0, default, tick, unlimited,
            local == default ? [] : [local with { Full = true }], pads, revision,
            local == default ? SnapshotRole.Pads : SnapshotRole.Correction,
            // Dense information belongs with the recipient-local car. Bundling
            // two full remote poses plus complete pad/ball state makes an
            // otherwise valid correction exceed the datagram budget.
            Balls: local == default ? [] : balls?.OrderBy(b => (b.Position - local.State.Body.Position).LengthSquared)
                .ThenBy(b => b.ObjectId).Take(3).ToArray());
    }

    /// <summary>
    /// Drops the recipient's own car, clears Full and Acknowledged on the rest, and splits them
    /// into groups of six. When there are no other cars, no packets are produced, which matters
    /// because a Visuals packet needs at least one car.
    /// </summary>
    internal static IEnumerable<Packet> Visuals(ulong revision, ulong tick, ulong recipient, CarSnapshot[] cars)
    {
        // Every other car is delivered exactly once at the bounded visual
        // cadence.
        foreach (var chunk in cars.Where(c => c.Owner != recipient).Chunk(Protocol.VisualCarsPerPacket))
            yield return new(PacketKind.Snapshot, 0, 0, default, tick, false,
                chunk.Select(c => c with { Full = false, Acknowledged = 0 }).ToArray(), null,
                revision, SnapshotRole.Visuals);
    }
}
