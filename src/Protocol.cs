/*
 * Converts packets to and from a compact little-endian byte form and back. Encode writes a
 * six-byte header of magic, version 5 and kind, then a body specific to that kind, range-checking
 * fields as it goes and throwing InvalidDataException on any that fail. TryDecode reads the same
 * layout in the same order and repeats those checks. It also rejects duplicate ids and trailing
 * bytes, and it returns false instead of throwing. Both sides share the private Read/Write helpers
 * and the ValidInputs and ValidSnapshot rules, so any layout change must be made on both sides at
 * once.
 */
using System.Linq;
namespace BeetleballRocketCars;

internal static class Protocol
{
    public const int MaximumCars = 16;
    public const int MaximumBytes = 8192;
    /// <summary>
    /// Only snapshots are held to this smaller budget, on both encode and decode; every other kind
    /// is bounded by MaximumBytes alone.
    /// </summary>
    public const int MaximumUnreliableBytes = 900;
    /// <summary>
    /// By the decoder's layout, a Visuals packet is 25 header bytes, 139 bytes per visual car and
    /// one count byte each for pads and balls. Six cars come to 861 bytes, within the 900-byte
    /// budget, while seven would come to 1000.
    /// </summary>
    public const int VisualCarsPerPacket = 6;
    public const string Channel = "landavan.rocketcars.v5";
    private const uint Magic = 0x42524331;
    /// <summary>
    /// Compares sequences across wraparound by reading the unsigned difference as signed, so
    /// incoming counts as newer when it is less than 2^31 ahead. For example, incoming 1 against
    /// previous 0xFFFFFFFF gives 2, which is newer, while equal values give 0, which is not.
    /// </summary>
    internal static bool Newer(uint incoming, uint previous) =>
        unchecked((int)(incoming - previous)) > 0;

    /// <summary>
    /// Fails by throwing InvalidDataException, unlike TryDecode. Both size limits are checked
    /// against the stream after the body is written, so an oversized packet is fully serialized
    /// before it is rejected.
    /// </summary>
    public static byte[] Encode(Packet p)
    {
        using var s = new MemoryStream();
        using var w = new BinaryWriter(s);
        w.Write(Magic);
        // This is the version byte, and TryDecode rejects any other value, so a layout change
        // needs this byte and that check changed together.
        w.Write((byte)5);
        w.Write((byte)p.Kind);
        switch (p.Kind)
        {
            case PacketKind.Hello:
                // Presets are limited to 0 through 5 here and in every car record, which matches
                // the decoder's byte checks.
                if (p.Preset is < 0 or > 5) throw new InvalidDataException();
                w.Write((byte)p.Preset);
                break;
            case PacketKind.Input:
                // Every queued physics tick remains independently sequenced
                // through the compact fixed-rate input set.
                var inputs = p.Inputs ?? [new(p.Sequence, p.Input, 2)];
                // A zero generation is refused here and by the decoder, so zero never travels as
                // an input generation.
                if (p.Generation == 0 || !ValidInputs(inputs)) throw new InvalidDataException();
                w.Write(p.Generation);
                w.Write((byte)inputs.Length);
                // Each frame takes a 4-byte sequence, a 1-byte tick count and 23 bytes of
                // controls. The tick count is narrowed to a byte, which is safe because
                // ValidInputs keeps it between 1 and 12.
                foreach (var item in inputs) { w.Write(item.Sequence); w.Write((byte)item.Ticks); Write(w, item.Controls); }
                break;
            case PacketKind.Snapshot:
                var cars = p.Cars ?? [];
                var pads = p.Pads ?? [];
                if (!ValidSnapshot(p.Role, cars, pads)) throw new InvalidDataException("Invalid snapshot role or size.");
                var balls = p.Balls ?? [];
                // Balls ride only on Correction snapshots, at most three of them, and each must
                // pass its own Valid check.
                if (balls.Length > 3 || (p.Role != SnapshotRole.Correction && balls.Length != 0) || balls.Any(b => !b.Valid))
                    throw new InvalidDataException("Invalid replay ball state.");
                w.Write(p.Tick);
                w.Write(p.Revision);
                w.Write((byte)p.Role);
                w.Write(p.Unlimited);
                w.Write((byte)cars.Length);
                foreach (var c in cars)
                {
                    if (!c.State.Valid || c.Preset is < 0 or > 5) throw new InvalidDataException();
                    // Applied ticks go out as one byte, capped at 12, the same bound the decoder
                    // enforces.
                    if (c.AppliedTicks > 12) throw new InvalidDataException();
                    w.Write(c.Owner);
                    w.Write(c.ObjectId);
                    w.Write((byte)c.Preset);
                    w.Write(c.Acknowledged);
                    w.Write(c.AppliedTicks);
                    // Full decides whether Write appends the dynamics block, so it must precede
                    // the state for the decoder to choose between ReadCar and ReadVisual.
                    w.Write(c.Full);
                    Write(w, c.State, c.Full);
                }
                w.Write((byte)pads.Length);
                foreach (var pad in pads)
                {
                    if (!pad.Valid) throw new InvalidDataException();
                    w.Write(pad.Cooldown);
                    w.Write((byte)pad.Flags);
                }
                w.Write((byte)balls.Length);
                foreach (var ball in balls)
                {
                    w.Write(ball.ObjectId);
                    Write(w, ball.Position);
                    Write(w, ball.Velocity);
                    Write(w, ball.AngularVelocity);
                    w.Write(ball.Radius);
                }
                // At this point the stream holds the whole snapshot. A Correction's worst case by
                // the decoder's layout is 25 header bytes, 366 for the full car, 321 for 64 pads
                // and 145 for three balls, which totals 857.
                if (s.Length > MaximumUnreliableBytes)
                    throw new InvalidDataException("Snapshot exceeds the unreliable datagram budget.");
                break;
            case PacketKind.Roster:
                var r = p.Roster ?? throw new InvalidDataException("Missing car roster.");
                // Roster pads carry only a position and one flag bit. These limits mirror the
                // decoder's car and pad count checks.
                if (r.Cars.Length > MaximumCars || r.Pads.Length > 64) throw new InvalidDataException();
                w.Write(r.Revision);
                w.Write(r.Enabled);
                w.Write(r.AllowDriverReset);
                w.Write((byte)r.Cars.Length);
                foreach (var c in r.Cars)
                {
                    if (c.Preset is < 0 or > 5 || c.Generation == 0) throw new InvalidDataException();
                    w.Write(c.Owner);
                    w.Write(c.ObjectId);
                    w.Write((byte)c.Preset);
                    w.Write(c.Generation);
                }
                w.Write((byte)r.Pads.Length);
                foreach (var pad in r.Pads)
                {
                    if (!pad.Valid) throw new InvalidDataException();
                    Write(w, pad.Position);
                    // Only the flag bit with value 2 is sent. The decoder accepts only 0 or 2 and
                    // then sets bit value 1, so flags of 7 come back as 3.
                    w.Write((byte)(pad.Flags & 2));
                }
                break;
            // These kinds have no body; the packet is just the six header bytes.
            case PacketKind.Leave:
            case PacketKind.Rejected:
            case PacketKind.Observe:
            case PacketKind.Refill:
            case PacketKind.Reset:
                break;
            default: throw new InvalidDataException();
        }
        // This overall cap is shared with TryDecode's length check. A full Roster of 16 cars and
        // 64 pads needs only 1250 bytes.
        if (s.Length > MaximumBytes)
            throw new InvalidDataException();

        return s.ToArray();
    }

    /// <summary>
    /// Returns false with a null result on a bad length, magic or version, or an unknown kind. It
    /// does the same for out-of-range counts or values, duplicate owner or object ids, truncated
    /// data (the EndOfStreamException from BinaryReader) or bytes left after the body.
    /// </summary>
    public static bool TryDecode(byte[] bytes, out Packet? result)
    {
        result = null;
        // Six bytes is the fixed header, so anything shorter cannot carry a kind.
        if (bytes.Length < 6 || bytes.Length > MaximumBytes) return false;
        try
        {
            using var s = new MemoryStream(bytes, false);
            using var r = new BinaryReader(s);
            if (r.ReadUInt32() != Magic || r.ReadByte() != 5) return false;
            var kind = (PacketKind)r.ReadByte();
            switch (kind)
            {
                case PacketKind.Hello:
                    var p = r.ReadByte();
                    if (p > 5) return false;
                    result = new(kind, p, 0, default);
                    break;
                case PacketKind.Input:
                    var inputGeneration = r.ReadUInt64();
                    var count = r.ReadByte();
                    // The frame count must be between 1 and 6 before the array is allocated, which
                    // bounds the allocation.
                    if (inputGeneration == 0 || count is < 1 or > 6) return false;
                    var decoded = new PredictedInput[count];
                    for (var i = 0; i < count; i++)
                    {
                        var sequence = r.ReadUInt32();
                        var inputTicks = r.ReadByte();
                        decoded[i] = new(sequence, ReadControls(r), inputTicks);
                    }
                    if (!ValidInputs(decoded)) return false;
                    // The last frame, which is the newest, also fills the packet's single Sequence
                    // and Input fields.
                    result = new(kind, 0, decoded[^1].Sequence, decoded[^1].Controls, 0, false, null, null, 0, SnapshotRole.Correction, null, inputGeneration, decoded);
                    break;
                case PacketKind.Snapshot:
                    // Snapshots are held to the unreliable budget before any field is read.
                    if (bytes.Length > MaximumUnreliableBytes) return false;
                    var tick = r.ReadUInt64();
                    var revision = r.ReadUInt64();
                    var role = (SnapshotRole)r.ReadByte();
                    var unlimited = r.ReadByte();
                    if (unlimited > 1) return false;
                    var n = r.ReadByte();
                    if (n > MaximumCars) return false;
                    var cars = new CarSnapshot[n];
                    // Owners and object ids must each be unique within one snapshot; a repeat
                    // makes Add return false and the packet is dropped.
                    var owners = new HashSet<ulong>();
                    var objects = new HashSet<ulong>();
                    for (var i = 0; i < n; i++)
                    {
                        var owner = r.ReadUInt64();
                        var netObject = r.ReadUInt64();
                        var preset = r.ReadByte();
                        var acknowledged = r.ReadUInt32();
                        var appliedTicks = r.ReadByte();
                        var full = r.ReadByte();
                        if (full > 1 || appliedTicks > 12) return false;
                        // The Full byte picks the layout: a visual state is 116 bytes and a full
                        // one is 343.
                        var state = full == 1 ? ReadCar(r) : ReadVisual(r);
                        if (!state.Valid || preset > 5 || !owners.Add(owner) || !objects.Add(netObject)) return false;
                        cars[i] = new(owner, netObject, preset, acknowledged, state, full == 1, appliedTicks);
                    }
                    var np = r.ReadByte();
                    if (np > 64) return false;
                    var pads = new PadState[np];
                    for (var i = 0; i < np; i++)
                    {
                        pads[i] = new() { Cooldown = r.ReadSingle(), Flags = r.ReadByte() };
                        if (!pads[i].Valid) return false;
                    }
                    var nballs = r.ReadByte();
                    // Non-Correction snapshots must carry no balls, mirroring the rule in Encode.
                    if (nballs > 3 || (role != SnapshotRole.Correction && nballs != 0)) return false;
                    var balls = new BallSnapshot[nballs];
                    var ballIds = new HashSet<ulong>();
                    for (var i = 0; i < nballs; i++)
                    {
                        var ball = new BallSnapshot(r.ReadUInt64(), Read3(r), Read3(r), Read3(r), r.ReadSingle());
                        if (!ball.Valid || !ballIds.Add(ball.ObjectId)) return false;
                        balls[i] = ball;
                    }
                    // The role shape check runs last, once every car and pad has been read.
                    if (!ValidSnapshot(role, cars, pads)) return false;
                    result = new(kind, 0, 0, default, tick, unlimited == 1, cars, pads, revision, role, Balls: balls);
                    break;
                case PacketKind.Roster:
                    var rosterRevision = r.ReadUInt64();
                    var enabled = r.ReadByte();
                    var allowReset = r.ReadByte();
                    var carCount = r.ReadByte();
                    if (enabled > 1 || allowReset > 1 || carCount > MaximumCars) return false;
                    var rosterCars = new CarIdentity[carCount];
                    var rosterOwners = new HashSet<ulong>();
                    var rosterObjects = new HashSet<ulong>();
                    for (var i = 0; i < carCount; i++)
                    {
                        var owner = r.ReadUInt64();
                        var netObject = r.ReadUInt64();
                        var preset = r.ReadByte();
                        var generation = r.ReadUInt64();
                        if (preset > 5 || generation == 0 || !rosterOwners.Add(owner) || !rosterObjects.Add(netObject)) return false;
                        rosterCars[i] = new(owner, netObject, preset, generation);
                    }
                    var padCount = r.ReadByte();
                    if (padCount > 64) return false;
                    var rosterPads = new PadState[padCount];
                    for (var i = 0; i < padCount; i++)
                    {
                        var position = Read3(r);
                        var flags = r.ReadByte();
                        // Only 0 or 2 is legal on the wire, and bit value 1 is then forced on, so
                        // every decoded roster pad has it set.
                        if (flags is not (0 or 2)) return false;
                        rosterPads[i] = new() { Position = position, Flags = flags | 1u };
                        if (!rosterPads[i].Valid) return false;
                    }
                    result = new(kind, 0, 0, default, 0, false, null, null, 0,
                        SnapshotRole.Correction, new(rosterRevision, enabled == 1, rosterCars, rosterPads, allowReset == 1));
                    break;
                case PacketKind.Leave:
                case PacketKind.Rejected:
                case PacketKind.Observe:
                case PacketKind.Refill:
                case PacketKind.Reset:
                    result = new(kind, 0, 0, default, 0, false, null, null, 0, SnapshotRole.Correction, null); break;
                default: return false;
            }
            // Leftover bytes after a complete body invalidate the packet, so each kind's length
            // must match exactly.
            if (s.Position != s.Length) { result = null; return false; }
            return true;
        }
        catch (EndOfStreamException) { result = null; return false; }
        catch (IOException) { result = null; return false; }
    }
    private static void Write(BinaryWriter w, F3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
    private static F3 Read3(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static F4 Read4(BinaryReader r) => new() { X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(), W = r.ReadSingle() };
    private static void Write(BinaryWriter w, F4 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); w.Write(v.W); }
    /// <summary>
    /// Requires one to six frames, each with valid controls and 1 to 12 ticks, and sequences
    /// strictly rising under Newer. A wrap from 0xFFFFFFFF to 0 therefore passes but a repeated
    /// sequence does not. A single frame yields an empty range and passes the ordering test.
    /// </summary>
    private static bool ValidInputs(PredictedInput[] frames) =>
        frames.Length is > 0 and <= 6 &&
        frames.All(f => f.Controls.Valid && f.Ticks is > 0 and <= 12) &&
        Enumerable.Range(1, frames.Length - 1).All(i => Newer(frames[i].Sequence, frames[i - 1].Sequence));
    /// <summary>
    /// Each role has a fixed shape. Correction holds exactly one full car plus up to 64 pads,
    /// Visuals holds 1 to 6 visual-only cars and no pads, and Pads holds no cars. Any other role
    /// value fails.
    /// </summary>
    private static bool ValidSnapshot(SnapshotRole role, CarSnapshot[] cars, PadState[] pads)
    {
        if (pads.Length > 64) return false;
        return role switch
        {
            // Request corrections stay below the transport budget by carrying
            // recipient-local cars, dense pads, and a bounded replay ball sample.
            SnapshotRole.Correction => cars.Length == 1 && cars[0].Full,
            SnapshotRole.Visuals => cars.Length is > 0 and <= VisualCarsPerPacket && cars.All(c => !c.Full) && pads.Length == 0,
            SnapshotRole.Pads => cars.Length == 0,
            _ => false
        };
    }
    /// <summary>
    /// The field order must match ReadCar and ReadVisual exactly. The visual part is 116 bytes, and
    /// a full state adds 227 more.
    /// </summary>
    private static void Write(BinaryWriter w, CarState s, bool full)
    {
        Write(w, s.Body.Position); Write(w, s.Body.Forward); Write(w, s.Body.Right); Write(w, s.Body.Up);
        Write(w, s.Body.Velocity); Write(w, s.Body.AngularVelocity);
        w.Write(s.Boost); w.Write(s.Flags); w.Write(s.Wheels);
        Write(w, s.Suspension); Write(w, s.Steering);
        if (!full) return;
        var d = s.Dynamics;
        w.Write(d.Flags); Write(w, d.FlipTorque); Write(w, d.ContactNormal);
        Write(w, d.JumpTimers); Write(w, d.BoostTimers); Write(w, d.ContactTimers);
        w.Write(d.ContactCar); Write(w, d.LastControls);
        Write(w, d.HitRelative); Write(w, d.HitPosition); Write(w, d.HitVelocity);
        w.Write(d.HitTick); w.Write(d.ExtraHitTick); w.Write(d.TicksSinceSet);
        Write(w, s.Engine); Write(w, s.Brake); Write(w, s.Lateral); Write(w, s.Longitudinal);
    }
    private static CarState ReadCar(BinaryReader r) => new()
    {
        Body = new()
        {
            Position = Read3(r), Forward = Read3(r), Right = Read3(r), Up = Read3(r),
            Velocity = Read3(r), AngularVelocity = Read3(r)
        },
        Boost = r.ReadSingle(), Flags = r.ReadUInt32(), Wheels = r.ReadUInt32(),
        Suspension = Read4(r), Steering = Read4(r),
        Dynamics = new()
        {
            Flags = r.ReadUInt32(), FlipTorque = Read3(r), ContactNormal = Read3(r),
            JumpTimers = Read4(r), BoostTimers = Read4(r), ContactTimers = Read4(r),
            ContactCar = r.ReadUInt32(), LastControls = ReadControls(r),
            HitRelative = Read3(r), HitPosition = Read3(r), HitVelocity = Read3(r),
            HitTick = r.ReadUInt64(), ExtraHitTick = r.ReadUInt64(), TicksSinceSet = r.ReadUInt64()
        },
        Engine = Read4(r), Brake = Read4(r), Lateral = Read4(r), Longitudinal = Read4(r)
    };
    private static CarState ReadVisual(BinaryReader r) => new()
        {
            Body = new()
            {
                Position = Read3(r), Forward = Read3(r), Right = Read3(r), Up = Read3(r),
                Velocity = Read3(r), AngularVelocity = Read3(r)
            },
            Boost = r.ReadSingle(), Flags = r.ReadUInt32(), Wheels = r.ReadUInt32(),
            Suspension = Read4(r), Steering = Read4(r)
        };
    /// <summary>
    /// Writes five floats and then three bytes, 23 bytes in all, in the order ReadControls reads
    /// them.
    /// </summary>
    private static void Write(BinaryWriter w, Controls c)
    {
        w.Write(c.Throttle); w.Write(c.Steer); w.Write(c.Pitch); w.Write(c.Yaw);
        w.Write(c.Roll); w.Write(c.Jump); w.Write(c.Boost); w.Write(c.Handbrake);
    }
    private static Controls ReadControls(BinaryReader r) => new()
    {
        Throttle = r.ReadSingle(), Steer = r.ReadSingle(), Pitch = r.ReadSingle(),
        Yaw = r.ReadSingle(), Roll = r.ReadSingle(), Jump = r.ReadByte(),
        Boost = r.ReadByte(), Handbrake = r.ReadByte()
    };
}
