/*
 * Tests for the wire protocol. Protocol.Encode throws InvalidDataException on any packet that
 * breaks its limits, TryDecode returns false on malformed or oversized datagrams, and valid
 * packets survive the round trip intact. The helpers build valid packets, and each test bends one
 * field at a time. Units is checked for its axis and scale mapping between Unity and the
 * simulator.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace BeetleballRocketCars.Tests;

public class ProtocolTests
{
    internal static CarState Car(float boost = 33)
    {
        // Height 17 in simulator units is 0.17 in Unity, at the scale of 100 checked in the last
        // test.
        var state = new CarState { Body = Body.Identity, Boost = boost };
        state.Body.Position = new(0, 0, 17);
        return state;
    }

    static Controls Drive(float throttle = 1) => new() { Throttle = throttle, Steer = -0.5f, Jump = 1 };
    /// <summary>
    /// Arguments in order: owner, object id 100 + owner, preset 1, acknowledged sequence 5, car
    /// state, full flag, applied ticks 2.
    /// </summary>
    static CarSnapshot Snapshot(ulong owner, bool full = true) => new(owner, 100 + owner, 1, 5, Car(), full, 2);
    static BallSnapshot Ball(ulong id) => new(id, new(0, id, 93), new(10, 0, 0), default, 92.75f);
    static PadState Pad(uint flags = 3) => new() { Position = new(1, 2, 3), Cooldown = 1.5f, Flags = flags };
    /// <summary>
    /// Round-trips a packet and fails the test if decoding refuses what encoding produced.
    /// </summary>
    static Packet Decoded(Packet packet)
    {
        Assert.True(Protocol.TryDecode(Protocol.Encode(packet), out var decoded));
        return decoded!;
    }

    [Fact]
    public void EveryPacketKindSurvivesEncodeThenDecode()
    {
        Assert.Equal(3, Decoded(new(PacketKind.Hello, Preset: 3)).Preset);

        var input = Decoded(new(PacketKind.Input, Generation: 7, Inputs: [new(1, Drive(), 2), new(2, Drive(-1), 12)]));
        Assert.Equal(7ul, input.Generation);
        Assert.Equal(new PredictedInput[] { new(1, Drive(), 2), new(2, Drive(-1), 12) }, input.Inputs!);
        // A packet's Sequence is that of its last input, here 2.
        Assert.Equal(2u, input.Sequence);

        var snapshot = Decoded(new(PacketKind.Snapshot, Tick: 100, Unlimited: true, Cars: [Snapshot(1)], Pads: [Pad()],
            Revision: 4, Balls: [Ball(9)]));
        // A snapshot with no role given decodes as a correction.
        Assert.Equal((100ul, 4ul, true, SnapshotRole.Correction), (snapshot.Tick, snapshot.Revision, snapshot.Unlimited, snapshot.Role));
        var car = Assert.Single(snapshot.Cars!);
        Assert.Equal((1ul, 101ul, 1, 5u, (byte)2, true), (car.Owner, car.ObjectId, car.Preset, car.Acknowledged, car.AppliedTicks, car.Full));
        Assert.Equal(Car().Body.Position, car.State.Body.Position);
        Assert.Equal(33, car.State.Boost);
        Assert.Equal((1.5f, 3u), (snapshot.Pads![0].Cooldown, snapshot.Pads[0].Flags));
        Assert.Equal(Ball(9), Assert.Single(snapshot.Balls!));

        var visuals = Decoded(new(PacketKind.Snapshot, Cars: [Snapshot(1, false), Snapshot(2, false)], Role: SnapshotRole.Visuals));
        Assert.Equal(2, visuals.Cars!.Length);
        Assert.False(visuals.Cars[1].Full);

        var roster = Decoded(new(PacketKind.Roster, Roster: new(3, true, [new(0, 100, 1, 2)], [Pad()], true))).Roster!;
        Assert.Equal((3ul, true, true), (roster.Revision, roster.Enabled, roster.AllowDriverReset));
        Assert.Equal(new CarIdentity(0, 100, 1, 2), Assert.Single(roster.Cars));
        Assert.Equal(new F3(1, 2, 3), roster.Pads[0].Position);

        // These kinds carry no body, so only the kind is checked.
        foreach (var kind in new[] { PacketKind.Leave, PacketKind.Rejected, PacketKind.Observe, PacketKind.Refill, PacketKind.Reset })
            Assert.Equal(kind, Decoded(new(kind)).Kind);
    }

    [Fact]
    public void MagicVersionTrailingAndMissingBytesAreRefused()
    {
        var bytes = Protocol.Encode(new(PacketKind.Hello, Preset: 1));
        var wrongMagic = (byte[])bytes.Clone(); wrongMagic[0] ^= 1;
        // Byte 4 follows the four magic bytes, and 4 is a version that decoding refuses.
        var wrongVersion = (byte[])bytes.Clone(); wrongVersion[4] = 4;
        Assert.False(Protocol.TryDecode(wrongMagic, out _));
        Assert.False(Protocol.TryDecode(wrongVersion, out _));
        // A single byte too many or too few is refused, and a refused decode leaves the packet
        // null.
        Assert.False(Protocol.TryDecode([.. bytes, 0], out _));
        Assert.False(Protocol.TryDecode(bytes[..^1], out var missing));
        Assert.Null(missing);
        // The first five bytes on their own are refused.
        Assert.False(Protocol.TryDecode(bytes[..5], out _));
    }

    [Fact]
    public void TheFullestCorrectionFitsTheSnapshotBudgetAndLargerDatagramsAreRefused()
    {
        var pads = Enumerable.Repeat(Pad(), 64).ToArray();
        // One full car, 64 pads and 3 balls fit between 800 bytes and MaximumUnreliableBytes.
        var bytes = Protocol.Encode(new(PacketKind.Snapshot, Cars: [Snapshot(1)], Pads: pads, Balls: [Ball(1), Ball(2), Ball(3)]));
        Assert.InRange(bytes.Length, 800, Protocol.MaximumUnreliableBytes);
        // One byte past the maximum is refused.
        Assert.False(Protocol.TryDecode([.. bytes, .. new byte[Protocol.MaximumUnreliableBytes - bytes.Length + 1]], out _));
        // A fourth ball is over the limit.
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new(PacketKind.Snapshot, Cars: [Snapshot(1)],
            Balls: [Ball(1), Ball(2), Ball(3), Ball(4)])));
    }

    [Fact]
    public void RepeatedOwnersOrObjectsAreRefused()
    {
        var twin = Snapshot(1, false) with { ObjectId = 200 };
        // Two cars with the same owner.
        Assert.False(Protocol.TryDecode(Protocol.Encode(new(PacketKind.Snapshot, Cars: [Snapshot(1, false), twin], Role: SnapshotRole.Visuals)), out _));
        var sameObject = Snapshot(2, false) with { ObjectId = 101 };
        // Two owners sharing object id 101.
        Assert.False(Protocol.TryDecode(Protocol.Encode(new(PacketKind.Snapshot, Cars: [Snapshot(1, false), sameObject], Role: SnapshotRole.Visuals)), out _));
        // Then two roster cars with owner 0, and a repeated ball id.
        Assert.False(Protocol.TryDecode(Protocol.Encode(new(PacketKind.Roster, Roster: new(1, true, [new(0, 100, 0, 1), new(0, 101, 0, 1)], []))), out _));
        Assert.False(Protocol.TryDecode(Protocol.Encode(new(PacketKind.Snapshot, Cars: [Snapshot(1)], Balls: [Ball(1), Ball(1)])), out _));
    }

    [Fact]
    public void InvalidControlsStatesAndInputLimitsAreRefused()
    {
        Packet Input(params PredictedInput[] inputs) => new(PacketKind.Input, Generation: 1, Inputs: inputs);
        var broken = Car(); broken.Body.Velocity = new(float.NaN, 0, 0);
        // In order: throttle 2, boost control 2, a NaN velocity, boost 101 in a state, an input of
        // zero ticks, seven inputs, and a repeated sequence.
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(Input(new PredictedInput(1, Drive(2), 1))));
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(Input(new PredictedInput(1, new() { Boost = 2 }, 1))));
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new(PacketKind.Snapshot, Cars: [Snapshot(1) with { State = broken }])));
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new(PacketKind.Snapshot, Cars: [Snapshot(1) with { State = Car(101) }])));
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(Input(new PredictedInput(1, Drive(), 0))));
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(Input(Enumerable.Range(1, 7).Select(i => new PredictedInput((uint)i, Drive(), 1)).ToArray())));
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(Input(new(2, Drive(), 1), new(2, Drive(), 1))));
        // Sequences compare across wraparound, so 0 follows uint.MaxValue.
        Assert.True(Protocol.TryDecode(Protocol.Encode(Input(new(uint.MaxValue, Drive(), 1), new(0, Drive(), 1))), out _));
        // Applied ticks of 13 and preset 6 are both out of range.
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new(PacketKind.Snapshot, Cars: [Snapshot(1) with { AppliedTicks = 13 }])));
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new(PacketKind.Hello, Preset: 6)));
    }

    [Fact]
    public void GenerationZeroIsRefused()
    {
        // Leaving Generation unset makes it 0, which is refused, and a roster car of generation 0
        // is refused too.
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new(PacketKind.Input, Inputs: [new(1, Drive(), 1)])));
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new(PacketKind.Roster, Roster: new(1, true, [new(0, 100, 0, 0)], []))));
        var bytes = Protocol.Encode(new(PacketKind.Input, Generation: 1, Inputs: [new(1, Drive(), 1)]));
        // Byte 6 carries the generation of 1 here, and once it is zeroed, decoding refuses the
        // packet.
        bytes[6] = 0;
        Assert.False(Protocol.TryDecode(bytes, out _));
    }

    [Fact]
    public void RosterPadsCarryOnlyTheLargeBitAndComeBackAvailable()
    {
        var bytes = Protocol.Encode(new(PacketKind.Roster, Roster: new(1, true, [], [Pad(3), Pad(0)])));
        Assert.True(Protocol.TryDecode(bytes, out var packet));
        // Only the large flag travels, and every decoded pad comes back with flag 1 set. So 3
        // stays 3 and 0 becomes 1, with cooldown 0.
        Assert.Equal(new[] { 3u, 1u }, packet!.Roster!.Pads.Select(p => p.Flags));
        Assert.Equal(0, packet.Roster.Pads[0].Cooldown);
        // Changing the last byte to 1 is refused.
        bytes[^1] = 1;
        Assert.False(Protocol.TryDecode(bytes, out _));
        // Flag 4 is neither known flag, so it is refused.
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new(PacketKind.Roster, Roster: new(1, true, [], [Pad(4)]))));
    }

    [Fact]
    public void SnapshotRolesLimitCarsPadsAndBalls()
    {
        void Refused(Packet packet) => Assert.Throws<InvalidDataException>(() => Protocol.Encode(packet));
        // A correction takes exactly one full car, so two cars or a non-full car are refused.
        Refused(new(PacketKind.Snapshot, Cars: [Snapshot(1), Snapshot(2)]));
        Refused(new(PacketKind.Snapshot, Cars: [Snapshot(1, false)]));
        // Visuals takes up to six non-full cars and no pads.
        Refused(new(PacketKind.Snapshot, Cars: [Snapshot(1, false)], Pads: [Pad()], Role: SnapshotRole.Visuals));
        Refused(new(PacketKind.Snapshot, Cars: [Snapshot(1)], Role: SnapshotRole.Visuals));
        Refused(new(PacketKind.Snapshot, Cars: Enumerable.Range(1, 7).Select(i => Snapshot((ulong)i, false)).ToArray(), Role: SnapshotRole.Visuals));
        // A Pads snapshot carries pads only, with no cars or balls.
        Refused(new(PacketKind.Snapshot, Cars: [Snapshot(1)], Role: SnapshotRole.Pads));
        Refused(new(PacketKind.Snapshot, Pads: [Pad()], Role: SnapshotRole.Pads, Balls: [Ball(1)]));
        Assert.Equal(SnapshotRole.Pads, Decoded(new(PacketKind.Snapshot, Pads: [Pad()], Role: SnapshotRole.Pads)).Role);
    }

    [Fact]
    public void UnitsMapUnityAxesToTheSimulatorsAndBack()
    {
        var body = Units.Capture(new(1, 2, 3), Quaternion.Euler(0, 90, 0), new(0, 0, 1), new(1, 0, 0));
        // Unity (x, y, z) becomes simulator (z, x, y) times 100, so (1, 2, 3) gives (300, 100,
        // 200).
        Assert.Equal(new F3(300, 100, 200), body.Position);
        Assert.Equal(new F3(100, 0, 0), body.Velocity);
        // Angular velocity is remapped the same way but not scaled.
        Assert.Equal(new F3(0, 1, 0), body.AngularVelocity);
        // Turned 90 degrees about Unity's up, the car faces Unity +X, the simulator's +Y.
        Assert.Equal(0, body.Forward.X, 5);
        Assert.Equal(1, body.Forward.Y, 5);
        // After the turn, Unity's right is -Z, which is the simulator's -X.
        Assert.Equal(-1, body.Right.X, 5);
        Assert.Equal(1, body.Up.Z, 5);
        Assert.Equal(new Vector3(1, 2, 3), Units.ToUnity(body.Position));
        // Velocity comes back only when the scale of 100 is passed.
        Assert.Equal(new Vector3(0, 0, 1), Units.ToUnity(body.Velocity, 100f));
    }
}
