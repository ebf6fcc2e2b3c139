/*
 * Tests for the prediction state that lives outside packets. CommandQueue is the host's buffer of
 * a driver's timed inputs, PredictionHistory records sent inputs so After can replay the unapplied
 * ones, and RosterTracker keeps the current roster and its pad cooldowns.
 */
using Xunit;

namespace BeetleballRocketCars.Tests;

public class NetworkTests
{
    static readonly Controls Forward = new() { Throttle = 1 }, Left = new() { Steer = -1 };
    /// <summary>
    /// Flag 1 marks a pad available and flag 2 marks it large (see ProtocolTests), so the default
    /// is an available small pad.
    /// </summary>
    static PadState Small(float cooldown = 0, uint flags = 1) => new() { Position = new(0, 0, 0), Cooldown = cooldown, Flags = flags };

    [Fact]
    public void TheHostQueueAcknowledgesHoldsWhenStarvedAndReleasesWhenStale()
    {
        CommandQueue queue = new();
        Assert.True(queue.Accept([new(1, Forward, 2), new(2, Left, 1)]));
        // A sequence already accepted is refused.
        Assert.False(queue.Accept([new(1, Forward, 2)]));
        // Each Step runs one tick: input 1 lasts two ticks and input 2 lasts one.
        Assert.Equal(Forward, queue.Step(true));
        Assert.Equal((1u, (byte)1), (queue.Sequence, queue.AppliedTicks));
        Assert.Equal(Forward, queue.Step(true));
        Assert.Equal(Left, queue.Step(true));
        Assert.Equal((2u, (byte)1), (queue.Sequence, queue.AppliedTicks));
        // Starved, it holds the last controls without counting past the input's ticks.
        Assert.Equal(Left, queue.Step(true));
        Assert.Equal((2u, (byte)1), (queue.Sequence, queue.AppliedTicks));
        // Step(false) returns default controls.
        Assert.Equal(default, queue.Step(false));
    }

    [Fact]
    public void TheHostQueueKeepsAtMost120TicksDroppingTheOldest()
    {
        CommandQueue queue = new();
        // At twelve ticks each, 72 ticks of Forward and 60 of Left make 132, over the 120-tick
        // limit. Input 1's 12 ticks are dropped, so the first Step runs sequence 2.
        queue.Accept(Enumerable.Range(1, 6).Select(i => new PredictedInput((uint)i, Forward, 12)).ToArray());
        queue.Accept(Enumerable.Range(7, 5).Select(i => new PredictedInput((uint)i, Left, 12)).ToArray());
        queue.Step(true);
        Assert.Equal(2u, queue.Sequence);
    }

    [Fact]
    public void AfterReplaysTheUnappliedRemainderAndNothingAlreadyApplied()
    {
        PredictionHistory history = new();
        history.Add(1, Forward, 2);
        history.Add(2, Left, 3);
        history.Add(3, Forward, 1);
        // After(2, 1) means one of sequence 2's three ticks was applied, so two remain, followed
        // by sequence 3.
        Assert.Equal(new PredictedInput[] { new(2, Left, 2), new(3, Forward, 1) }, history.After(2, 1));
        // With all three ticks applied, only sequence 3 remains.
        Assert.Equal(new PredictedInput[] { new(3, Forward, 1) }, history.After(2, 3));
        history.Add(4, Left, 2);
        // Recent(6) lists only 3 and 4, nothing up to the fully applied sequence 2.
        Assert.Equal(new uint[] { 3, 4 }, history.Recent(6).Select(i => i.Sequence));
    }

    [Fact]
    public void AStaleRosterRevisionIsRefused()
    {
        RosterTracker tracker = new();
        RosterState roster = new(2, true, [new(1, 101, 0, 7)], [Small()]);
        Assert.True(tracker.Apply(roster, 0));
        // Revision 2 arriving again is stale, since only a newer revision replaces Current.
        Assert.False(tracker.Apply(roster with { Enabled = false }, 1));
        Assert.Same(roster, tracker.Current);
        // Generation 7 comes from the roster's car for owner 1. An owner missing from the roster
        // reads 0.
        Assert.Equal((7ul, 0ul), (tracker.Generation(1), tracker.Generation(2)));
        CarSnapshot car = new(1, 101, 0, 0, ProtocolTests.Car());
        // The car is admitted only with 2, the current roster revision, and only for the object
        // the roster lists.
        Assert.True(tracker.Admits(car, 2));
        Assert.False(tracker.Admits(car, 1));
        Assert.False(tracker.Admits(car with { ObjectId = 102 }, 2));
    }

    [Fact]
    public void PadCooldownsNeedTheRostersShapeAndRunOutInTheDisplay()
    {
        RosterTracker tracker = new();
        tracker.Apply(new(1, true, [], [Small(), new() { Position = new(500, 0, 0), Flags = 3 }]), 0);
        Packet Pads(params PadState[] pads) => new(PacketKind.Snapshot, Pads: pads, Revision: 1, Role: SnapshotRole.Pads);
        // A pad snapshot must match the roster's count of two pads.
        Assert.False(tracker.Cooldowns(Pads(Small(4, 0)), 10));
        Assert.True(tracker.Cooldowns(Pads(Small(4, 0), Small(0, 1)), 10));
        // The roster's large bit wins over the snapshot's flags.
        Assert.Equal(new uint[] { 0, 3 }, tracker.Pads().Select(p => p.Flags));
        // A cooldown of 4 received at time 10 has 2 left at 12, and the pad stays unavailable. At
        // 14.5 the cooldown has run out and flag 1 is back.
        var soon = tracker.DisplayPads(12);
        Assert.Equal(2, soon[0].Cooldown, 3);
        Assert.Equal(0u, soon[0].Flags & 1);
        var later = tracker.DisplayPads(14.5f);
        Assert.Equal(0, later[0].Cooldown);
        Assert.Equal(1u, later[0].Flags & 1);
    }
}
