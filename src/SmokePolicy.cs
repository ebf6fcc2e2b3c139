/*
 * Defines three gates. A lobby passes only when hosted, custom, private, capped at one player and
 * holding one connected human and no bots. Seven fixed command names pass. Movement passes only
 * for valid controls over 1 to 120 ticks that use throttle and steer alone.
 */
namespace BeetleballRocketCars;

internal static class SmokePolicy
{
    internal static bool Lobby(bool host, bool custom, bool privateLobby,
        int playerCap, int connected, int humanActors, int bots)
        => host && custom && privateLobby && playerCap == 1 && connected == 1 &&
            humanActors == 1 && bots == 0;

    internal static bool Command(string command)
        => command is "inspect" or "activate-octane" or "activate-dominus" or "control" or "menu" or "close-menu"
            or "restore";

    internal static bool Movement(Controls input, int ticks)
        => input.Valid && ticks is > 0 and <= 120
            && input.Jump == 0
            && input.Boost == 0
            && input.Handbrake == 0
            && input.Pitch == 0 && input.Yaw == 0 && input.Roll == 0;
}
