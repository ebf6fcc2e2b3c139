// Stand-in for the game's own types (namespace Il2Cpp, as MelonLoader's IL2CPP generator names it): beetles, dung
// balls, match data, lobby profiles, game state, pause menu and player camera. Not the game; written from the mod's
// calls, with just enough behaviour to show what the mod changes: the local beetle walks on W/A/S/D, the pause menu
// toggles on Escape, and the player camera follows the local beetle while it is enabled.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Cinemachine;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Il2Cpp;

public enum TeamType { Blue, Red }

public enum GameMode { CustomMatch }

public static class GameState
{
    public enum State { Lobby, Playing, Ended }

    public static State CurrentState { get; set; }
}

/// <summary>Only the velocity change that the mod applies.</summary>
public struct ForceParams
{
    public Vector3 force;
    public bool isTorque;

    public static ForceParams VelocityChange(Vector3 force) => new() { force = force };
}

public class BallHandling
{
    public DungBall? HeldBall { get; set; }
}

public class BeetleActor : NetworkBehaviour
{
    const float WalkSpeed = 4;
    Rigidbody? rb;
    int updates;

    /// <summary>The beetle's rigidbody: the one assigned, else the one on its GameObject.</summary>
    public Rigidbody RB { get => rb ?? GetComponent<Rigidbody>(); set => rb = value; }
    public bool IsBot { get; set; }
    public TeamType Team { get; set; }
    public BallHandling BallHandling { get; set; } = new();
    /// <summary>Host-facing: where ResetToInitialState puts the beetle.</summary>
    public Vector3 SpawnPosition { get; set; }
    public Quaternion SpawnRotation { get; set; } = Quaternion.identity;

    public void AddForce(ForceParams force)
    {
        if (force.isTorque) RB.angularVelocity += force.force;
        else RB.linearVelocity += force.force;
    }

    /// <summary>The local player's own beetle walks along its forward and right from W/A/S/D; height speed is kept.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!IsOwner || IsBot || RB == null || Keyboard.current is not Keyboard keys) return;
        float ahead = (keys[Key.W].isPressed ? 1 : 0) - (keys[Key.S].isPressed ? 1 : 0);
        float side = (keys[Key.D].isPressed ? 1 : 0) - (keys[Key.A].isPressed ? 1 : 0);
        Vector3 walk = (transform.forward * ahead + transform.right * side) * WalkSpeed;
        RB.linearVelocity = new Vector3(walk.x, RB.linearVelocity.y, walk.z);
    }

    /// <summary>Counts frames: a body of its own, so that a Harmony patch of it has code to take over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => updates++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetToInitialState()
    {
        transform.position = SpawnPosition;
        transform.rotation = SpawnRotation;
        if (RB == null) return;
        RB.linearVelocity = Vector3.zero;
        RB.angularVelocity = Vector3.zero;
    }
}

public class DungBall : NetworkBehaviour
{
    Rigidbody? rb;
    Collider? col;

    public Rigidbody RB { get => rb ?? GetComponent<Rigidbody>(); set => rb = value; }
    public Collider Col { get => col ?? GetComponent<Collider>(); set => col = value; }
    /// <summary>Host-facing: the beetle last recorded by TrySetLastTouchedPlayers.</summary>
    public BeetleActor? LastTouched { get; private set; }

    public BeetleActor? GetHandler() => FindObjectsOfType<BeetleActor>().FirstOrDefault(actor => ReferenceEquals(actor.BallHandling?.HeldBall, this));

    public bool TrySetLastTouchedPlayers(BeetleActor player)
    {
        LastTouched = player;
        return true;
    }
}

public class MatchData
{
    public GameMode gameMode;
    public Il2CppReferenceArray<Player>? players;
    public int blueTeamScore;
    public int redTeamScore;

    public class Player
    {
        public string BotName = "";
        public string Id = "";
        public TeamType Team;
        public int numGoals;
        public int numAssists;
        public int numSaves;
        public int numDisrupts;
    }
}

public class MatchDataManager
{
    public static MatchDataManager? Instance { get; set; }

    public MatchData? ActiveMatch { get; set; }
}

public class LobbyPlayerDataManager
{
    readonly Dictionary<string, Player> players = [];

    public static LobbyPlayerDataManager? Instance { get; set; }

    public struct Player
    {
        public string DisplayName;
    }

    /// <summary>Host-facing: makes a lobby profile known under a user id.</summary>
    public void AddPlayer(string userId, string displayName) => players[userId] = new Player { DisplayName = displayName };

    public bool TryGetPlayerFromUserId(string userId, ref Player player)
    {
        if (!players.TryGetValue(userId, out Player found)) return false;
        player = found;
        return true;
    }
}

public class MatchScoreboardStatsUI : MonoBehaviour
{
}

public class PauseMenu : MonoBehaviour
{
    public bool IsOpen { get; private set; }

    public void ToggleMenu() => IsOpen = !IsOpen;

    /// <summary>The game's own menu key: Escape went down this frame.</summary>
    public static bool IsMenuInputPressed() => Keyboard.current is Keyboard keys && keys[Key.Escape].wasPressedThisFrame;

    /// <summary>The host calls it once a frame.</summary>
    public void Update()
    {
        if (IsMenuInputPressed()) ToggleMenu();
    }
}

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera? Instance { get; private set; }

    public Camera Cam { get; set; } = null!;
    public CinemachineCamera? CinemachineCam { get; set; }
    public LayerMask CollisionLayers { get; set; } = -1;

    protected internal override void Awake() => Instance = this;

    /// <summary>The host calls it each frame while this is enabled: 4 behind and 2 above the local beetle, looking at it, at 60 degrees.</summary>
    public void LateUpdate()
    {
        BeetleActor? local = FindObjectsOfType<BeetleActor>().FirstOrDefault(actor => actor.IsSpawned && actor.IsOwner && !actor.IsBot);
        if (Cam == null || local == null) return;
        Vector3 target = local.transform.position;
        Cam.transform.position = target - local.transform.forward * 4 + Vector3.up * 2;
        Cam.transform.rotation = Quaternion.LookRotation(target - Cam.transform.position, Vector3.up);
        Cam.fieldOfView = 60;
    }
}
