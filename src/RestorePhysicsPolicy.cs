/*
 * An object is kinematic when despawned with kinematicOnDespawn set. Otherwise, under autoUpdate
 * with a role or authority change, it is kinematic exactly when current authority is lacking; in
 * all other cases it keeps its original setting.
 */
namespace BeetleballRocketCars;

internal static class RestorePhysicsPolicy
{
    internal static bool Kinematic(bool original, bool originalAuthority, bool currentAuthority,
        bool roleChanged, bool autoUpdate, bool spawned, bool kinematicOnDespawn) =>
        !spawned && kinematicOnDespawn ||
        (autoUpdate && (roleChanged || originalAuthority != currentAuthority) ?
            !currentAuthority : original);
}
