namespace BeetleballRocketCars
{
internal sealed record BallSnapshot(ulong ObjectId, F3 Position, F3 Velocity, F3 AngularVelocity,
                                     float Radius) {
  /// <summary>
  /// Rejects a snapshot if any vector has a NaN or infinite component. Limits are on squared
  /// lengths, so they mean position under 1e7, speed under 1e5 and spin under 1e3. Radius must be
  /// finite and within 1 to 1000 inclusive.
  /// </summary>
  internal bool Valid =>
      Position.Finite && Position.LengthSquared < 1e14f &&
      Velocity.Finite && Velocity.LengthSquared < 1e10f &&
      AngularVelocity.Finite && AngularVelocity.LengthSquared < 1e6f &&
      float.IsFinite(Radius) && Radius >= 1f && Radius <= 1000f;
}

internal sealed record RosterState(ulong Revision, bool Enabled, CarIdentity[] Cars,
                                    PadState[] Pads,
                                    bool AllowDriverReset = false);

internal sealed record CarSnapshot(ulong Owner, ulong ObjectId, int Preset, uint Acknowledged,
                                    CarState State, bool Full = true, byte AppliedTicks = 0);

/// <summary>
/// Unused payload arrays and Roster default to null, so readers must check for null before use.
/// </summary>
internal sealed record Packet(PacketKind Kind, int Preset = 0, uint Sequence = 0, Controls Input = default,
                               ulong Tick = 0, bool Unlimited = false,
                               CarSnapshot[] Cars = null, PadState[] Pads = null,
                               ulong Revision = 0, SnapshotRole Role = SnapshotRole.Correction,
                               RosterState Roster = null, ulong Generation = 0,
                               PredictedInput[] Inputs = null,
                               BallSnapshot[] Balls = null);

/// <summary>
/// A car slot as the host announces it. A value type, so rosters compare by value
/// (SnapshotTransport.SameLayout); Generation changes whenever the slot is reassigned.
/// </summary>
internal readonly record struct CarIdentity(ulong Owner, ulong ObjectId, int Preset, ulong Generation);

/// <summary>
/// One sequenced input frame: Controls held for Ticks physics ticks.
/// </summary>
internal readonly record struct PredictedInput(uint Sequence, Controls Controls, int Ticks);

// Both enums travel as one byte, so their values are part of the wire format: append only.
internal enum PacketKind : byte { Hello, Input, Snapshot, Roster, Leave, Rejected, Observe, Refill, Reset }

internal enum SnapshotRole : byte { Correction, Visuals, Pads }
}
