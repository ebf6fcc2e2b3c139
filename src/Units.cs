using UnityEngine;
namespace BeetleballRocketCars;

/// <summary>
/// Unity (left-handed, Y up, Z forward, metres) to the simulator (X forward, Y right, Z up,
/// 100 units a metre). The axis order is a cyclic permutation, so handedness, rotations and
/// angular velocities carry over with no sign change.
/// </summary>
internal static class Units
{
    internal static F3 ToRL(Vector3 v, float scale) => new(v.z * scale, v.x * scale, v.y * scale);

    internal static Vector3 ToUnity(F3 v, float scale = 100f) => new(v.Y / scale, v.Z / scale, v.X / scale);

    /// <summary>
    /// A simulator body from a Unity pose: position and velocity in simulator units, the
    /// rotation's axes as the basis, and angular velocity (radians a second) unscaled.
    /// </summary>
    internal static Body Capture(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity) => new()
    {
        Position = ToRL(position, 100f),
        Forward = ToRL(rotation * Vector3.forward, 1f),
        Right = ToRL(rotation * Vector3.right, 1f),
        Up = ToRL(rotation * Vector3.up, 1f),
        Velocity = ToRL(velocity, 100f),
        AngularVelocity = ToRL(angularVelocity, 1f)
    };
}
