/*
 * Detects a car more than 1000 units below the lowest solid surface and builds a motionless
 * respawn state holding 33 boost.
 */
namespace BeetleballRocketCars;

internal static class ArenaRecovery
{
    internal static bool Needed(float lowestSolid, float height)
        => float.IsFinite(lowestSolid) && float.IsFinite(height) && height < lowestSolid - 1000;

    internal static CarState Spawn(Body pose)
    {
        pose.Velocity = default;
        pose.AngularVelocity = default;
        return new CarState { Body = pose, Boost = 33 };
    }
}
