using System.Runtime.InteropServices;
namespace BeetleballRocketCars;

// The native library reads and writes these structs and Protocol writes their fields in this
// order, so fields, types and order follow the Native ABI exactly (sequential, natural alignment).

[StructLayout(LayoutKind.Sequential)]
internal struct F3
{
    public float X, Y, Z;
    public F3(float x, float y, float z) { X = x; Y = y; Z = z; }
    internal bool Finite => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
    internal float LengthSquared => X * X + Y * Y + Z * Z;
    public static F3 operator -(F3 a, F3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    internal static float Dot(F3 a, F3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}

/// <summary>Per-wheel values (front left, front right, rear left, rear right).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct F4
{
    public float X, Y, Z, W;
    internal float At(int index) => index switch
    {
        0 => X, 1 => Y, 2 => Z, 3 => W,
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };
    internal bool Finite => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z) && float.IsFinite(W);
}

[StructLayout(LayoutKind.Sequential)]
internal struct Body
{
    public F3 Position, Forward, Right, Up, Velocity, AngularVelocity;
    /// <summary>The simulator's axes: X forward, Y right, Z up.</summary>
    internal static Body Identity => new() { Forward = new(1, 0, 0), Right = new(0, 1, 0), Up = new(0, 0, 1) };
    internal bool Finite => Position.Finite && Forward.Finite && Right.Finite && Up.Finite &&
        Velocity.Finite && AngularVelocity.Finite;
}

[StructLayout(LayoutKind.Sequential)]
internal struct Controls
{
    public float Throttle, Steer, Pitch, Yaw, Roll;
    public byte Jump, Boost, Handbrake;
    // Analog axes are finite and within -1..1 (a NaN fails both comparisons); buttons are 0 or 1,
    // so each press has one encoding.
    internal bool Valid => Axis(Throttle) && Axis(Steer) && Axis(Pitch) && Axis(Yaw) && Axis(Roll) &&
        Jump <= 1 && Boost <= 1 && Handbrake <= 1;
    private static bool Axis(float v) => v >= -1f && v <= 1f;
    internal bool Finite => float.IsFinite(Throttle) && float.IsFinite(Steer) && float.IsFinite(Pitch) &&
        float.IsFinite(Yaw) && float.IsFinite(Roll);
}

/// <summary>The simulator's hidden per-car history: a full correction must carry it, or a
/// reconciled car would forget its flip, jump and hit timers.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CarDynamics
{
    public uint Flags;
    public F3 FlipTorque, ContactNormal;
    public F4 JumpTimers, BoostTimers, ContactTimers;
    public uint ContactCar;
    public Controls LastControls;
    public F3 HitRelative, HitPosition, HitVelocity;
    public ulong HitTick, ExtraHitTick, TicksSinceSet;
    internal bool Finite => FlipTorque.Finite && ContactNormal.Finite && JumpTimers.Finite &&
        BoostTimers.Finite && ContactTimers.Finite && LastControls.Finite &&
        HitRelative.Finite && HitPosition.Finite && HitVelocity.Finite;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CarState
{
    public Body Body;
    public float Boost;
    /// <summary>Bit 1 on the ground, 2 supersonic, 4 jump or flip available, 8 boosting.</summary>
    public uint Flags;
    public uint Wheels;
    public F4 Suspension, Steering;
    public CarDynamics Dynamics;
    public F4 Engine, Brake, Lateral, Longitudinal;
    /// <summary>
    /// The same bounds as BallSnapshot.Valid: every float finite, position under 1e7, speed under
    /// 1e5 and spin under 1e3 (cars turn at most 5.5 rad/s), and Boost within 0..100. A visual
    /// state's zeroed dynamics pass.
    /// </summary>
    internal bool Valid =>
        Body.Finite && Body.Position.LengthSquared < 1e14f && Body.Velocity.LengthSquared < 1e10f &&
        Body.AngularVelocity.LengthSquared < 1e6f && Boost >= 0f && Boost <= 100f &&
        Suspension.Finite && Steering.Finite && Dynamics.Finite &&
        Engine.Finite && Brake.Finite && Lateral.Finite && Longitudinal.Finite;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CarConfig
{
    public F3 Offset, Size, Front, Rear;
    public float FrontRadius, RearRadius;
}

[StructLayout(LayoutKind.Sequential)]
internal struct PadState
{
    public F3 Position;
    public float Cooldown;
    /// <summary>Bit 1 available, bit 2 large.</summary>
    public uint Flags;
    // A boost pad's longest cooldown is 10 seconds (large pads).
    internal bool Valid => Position.Finite && float.IsFinite(Cooldown) && Cooldown >= 0f &&
        Cooldown <= 10f && (Flags & ~3u) == 0;
}

/// <summary>A collision shape of a native actor: Kind 0 box (HalfSize), 1 sphere (Radius),
/// 2 capsule (Radius, HalfHeight), placed by Pose relative to the actor.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ActorShape
{
    public Body Pose;
    public int Kind;
    public F3 HalfSize;
    public float Radius, HalfHeight;
}
