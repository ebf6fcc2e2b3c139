// Part of BeetleballHost, the stand-in for the game executable with MelonLoader: the arena scene built from the
// stand-ins (floor, beetles, dung ball, player camera, match data, pause menu, network manager) and the frame loop
// that drives the game, the engine's plain rigidbody motion and the mod.
using Il2Cpp;
using Unity.Cinemachine;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace BeetleballHost;

internal sealed class Scene
{
    const float Half = 40, Step = 0.02f;
    readonly Options options;
    readonly List<GameObject> objects = [];
    readonly Dictionary<ulong, BeetleActor> players = [];
    readonly List<BeetleActor> bots = [];
    float fixedTime;
    ulong localId;
    bool unloaded;

    internal Scene(Options options)
    {
        this.options = options;
        GameObject manager = new("NetworkManager");
        Network = manager.AddComponent<NetworkManager>();
        Network.Address = options.Address;
        Mesh mesh = new() { name = Installation.FloorName };
        mesh.vertices = Installation.FloorVertices;
        mesh.SetTriangles(Installation.FloorIndices, 0);
        mesh.RecalculateBounds();
        GameObject floor = Add(new GameObject(Installation.FloorName));
        floor.AddComponent<MeshFilter>().sharedMesh = mesh;
        floor.AddComponent<MeshRenderer>();
        floor.AddComponent<MeshCollider>().sharedMesh = mesh;

        GameObject ball = Add(new GameObject("Dung Ball"));
        ball.transform.position = new(0, 0.5f, 8);
        Ball = ball.AddComponent<DungBall>();
        Ball.RB = ball.AddComponent<Rigidbody>();
        SphereCollider sphere = ball.AddComponent<SphereCollider>();
        sphere.radius = 0.5f;
        Ball.Col = sphere;
        ball.AddComponent<MeshRenderer>();
        ball.AddComponent<NetworkObject>().Spawn(1, NetworkManager.ServerClientId);

        GameObject rig = Add(new GameObject("Player Camera"));
        Camera camera = rig.AddComponent<Camera>();
        camera.fieldOfView = 60;
        rig.AddComponent<CinemachineBrain>();
        GameObject virtualCamera = Add(new GameObject("CinemachineCamera"));
        Camera = rig.AddComponent<PlayerCamera>();
        Camera.Cam = camera;
        Camera.CinemachineCam = virtualCamera.AddComponent<CinemachineCamera>();
        Camera.CollisionLayers = -1;
        Pause = Add(new GameObject("Pause Menu")).AddComponent<PauseMenu>();
        MatchDataManager.Instance = new() { ActiveMatch = new() { gameMode = GameMode.CustomMatch, players = new MatchData.Player[0] } };
        LobbyPlayerDataManager.Instance = new();
        GameState.CurrentState = GameState.State.Lobby;
        for (int i = 0; i < options.Bots; i++)
        {
            BeetleActor bot = Beetle(NetworkManager.ServerClientId, 200UL + (ulong)i, TeamType.Red, new(0, 0.3f, -5 - 3 * i));
            bot.IsBot = true;
            bot.name = "Bot Beetle " + i;
            bots.Add(bot);
        }
    }

    internal NetworkManager Network { get; }
    internal DungBall Ball { get; }
    internal PlayerCamera Camera { get; }
    internal PauseMenu Pause { get; }

    /// <summary>Every spawned beetle, players by owner then bots.</summary>
    internal IEnumerable<BeetleActor> Beetles => players.OrderBy(p => p.Key).Select(p => p.Value).Concat(bots).Where(b => b != null);

    /// <summary>The beetle of this process's player (the client id it had in the session, once it has left).</summary>
    internal BeetleActor? Local => players.GetValueOrDefault(localId);

    GameObject Add(GameObject go)
    {
        objects.Add(go);
        return go;
    }

    /// <summary>
    /// Offline or with --host the host's beetle is there at once; --join waits up to 10 s for the host's answer and its
    /// list of players.
    /// </summary>
    internal bool Connect()
    {
        if (options.JoinPort is not int join)
        {
            Roster([NetworkManager.ServerClientId]);
            return options.HostPort is not int host || Network.StartHost(host);
        }
        if (!Network.StartClient(join)) return false;
        for (int i = 0; i < 1000 && !(Network.IsListening && Network.ConnectedClientsIds.Contains(Network.LocalClientId)); i++)
        {
            Thread.Sleep(10);
            Network.Poll();
        }
        if (!Network.IsListening) return false;
        Console.WriteLine($"[Host] joined as client {Network.LocalClientId}");
        localId = Network.LocalClientId;
        Roster(Network.ConnectedClientsIds);
        return true;
    }

    /// <summary>
    /// A beetle for every connected player, the same on every process (object id 100 + client id, the host blue, the
    /// others alternating red and blue, spread along x). Outside a session the set is left as it is.
    /// </summary>
    void Roster(IReadOnlyList<ulong> ids)
    {
        bool changed = false;
        foreach (ulong gone in players.Keys.Where(id => !ids.Contains(id)).ToArray())
        {
            if (players[gone] != null) Object.Destroy(players[gone].gameObject);
            players.Remove(gone);
            changed = true;
        }
        foreach (ulong id in ids.Where(id => !players.ContainsKey(id)))
        {
            float x = id == 0 ? 0 : (id % 2 == 1 ? 4f : -4f) * ((id + 1) / 2);
            players[id] = Beetle(id, 100 + id, id % 2 == 1 ? TeamType.Red : TeamType.Blue, new(x, 0.3f, 0));
            changed = true;
        }
        if (!changed) return;
        // The lobby's display names: this player's --name, the others' defaults.
        foreach (ulong id in players.Keys) LobbyPlayerDataManager.Instance!.AddPlayer(id.ToString(), id == localId && options.Name != null ? options.Name : id == 0 ? "Host" : "Player " + id);
        MatchDataManager.Instance!.ActiveMatch!.players = players.OrderBy(p => p.Key).Select(p => new MatchData.Player { Id = p.Key.ToString(), Team = p.Value.Team })
            .Concat(bots.Select(b => new MatchData.Player { Id = "bot" + b.NetworkObjectId, BotName = b.name, Team = b.Team })).ToArray();
    }

    BeetleActor Beetle(ulong owner, ulong objectId, TeamType team, Vector3 at)
    {
        GameObject go = Add(new GameObject("Beetle " + owner));
        go.transform.position = at;
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = 1;
        body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        CapsuleCollider shell = go.AddComponent<CapsuleCollider>();
        (shell.radius, shell.height, shell.direction) = (0.3f, 0.9f, 2);
        go.AddComponent<MeshRenderer>();
        go.AddComponent<NetworkObject>().Spawn(objectId, owner);
        go.AddComponent<NetworkRigidbody>();
        BeetleActor actor = go.AddComponent<BeetleActor>();
        (actor.RB, actor.Team, actor.SpawnPosition, actor.SpawnRotation) = (body, team, at, Quaternion.identity);
        return actor;
    }

    /// <summary>
    /// One frame as the engine runs it: input, network, the mod's and the game's Update, the fixed steps that fell due
    /// (the mod's, the beetles', then rigidbody motion), LateUpdate, the player camera and OnGUI, which alone sees a click.
    /// </summary>
    // Taken after the mod's start, which may reset entries that the file still holds.
    DateTime preferencesWritten = File.GetLastWriteTimeUtc(MelonLoader.MelonPreferences.FilePath);

    internal void Frame(float dt)
    {
        Time.deltaTime = Time.unscaledDeltaTime = dt;
        Time.unscaledTime = Time.time += dt;
        Keyboard.current?.Update();
        Mouse.current?.Update();
        Gamepad.current?.Update();
        Program.Safe("NetworkManager.Poll", Network.Poll);
        // As MelonLoader does, an edit of the preferences file made outside it is read back into the entries; its own
        // saves are not, or a value set since would be lost.
        DateTime written = File.GetLastWriteTimeUtc(MelonLoader.MelonPreferences.FilePath);
        if (written != preferencesWritten && written != MelonLoader.MelonPreferences.SavedAt) { preferencesWritten = written; Program.Safe("MelonPreferences.Load", MelonLoader.MelonPreferences.Load); }
        if (Network.IsListening && !unloaded)
        {
            localId = Network.LocalClientId;
            Program.Safe("Scene", () => Roster(Network.ConnectedClientsIds));
        }
        Program.Safe("OnUpdate", Program.Mod.OnUpdate);
        foreach (PauseMenu menu in Object.FindObjectsOfType<PauseMenu>()) Program.Safe("PauseMenu.Update", menu.Update);
        foreach (BeetleActor beetle in Beetles.ToArray()) Program.Safe("BeetleActor.Update", beetle.Update);
        while (fixedTime + Step <= Time.time + 1e-4f)
        {
            fixedTime += Step;
            Time.deltaTime = Step;
            Program.Safe("OnFixedUpdate", Program.Mod.OnFixedUpdate);
            foreach (BeetleActor beetle in Beetles.ToArray()) Program.Safe("BeetleActor.FixedUpdate", beetle.FixedUpdate);
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>()) Move(body);
        }
        Time.deltaTime = dt;
        Program.Safe("OnLateUpdate", Program.Mod.OnLateUpdate);
        if (Camera != null && Camera.isActiveAndEnabled) Program.Safe("PlayerCamera.LateUpdate", Camera.LateUpdate);
        GUI.BeginFrame();
        Program.Safe("OnGUI", Program.Mod.OnGUI);
        GUI.PendingClicks.Clear();
    }

    /// <summary>
    /// Plain rigidbody motion: gravity, velocity and spin (constrained axes held), and a stop with friction on the floor
    /// for a body over it that comes down onto it or sinks less than half a unit into it; off the floor it falls freely.
    /// </summary>
    static void Move(Rigidbody body)
    {
        if (body.isKinematic) return;
        RigidbodyConstraints locks = body.constraints;
        static Vector3 Hold(Vector3 v, RigidbodyConstraints locks, int first) => new(
            ((int)locks & first) != 0 ? 0 : v.x, ((int)locks & first * 2) != 0 ? 0 : v.y, ((int)locks & first * 4) != 0 ? 0 : v.z);
        Vector3 velocity = body.linearVelocity, spin = Hold(body.angularVelocity, locks, 16);
        if (body.useGravity) velocity.y -= 9.81f * Step;
        velocity = Hold(velocity, locks, 2);
        float before = Bottom(body);
        body.position += velocity * Step;
        if (spin.sqrMagnitude > 1e-10f) body.rotation = Quaternion.AngleAxis(spin.magnitude * Step * Mathf.Rad2Deg, spin.normalized) * body.rotation;
        float bottom = Bottom(body);
        Vector3 at = body.position;
        if (bottom < 0 && before > -0.5f && Mathf.Abs(at.x) <= Half && Mathf.Abs(at.z) <= Half)
        {
            body.position = at - new Vector3(0, bottom, 0);
            velocity.y = Mathf.Max(velocity.y, 0);
            float keep = Mathf.Max(0, 1 - 1.5f * Step);
            (velocity.x, velocity.z, spin) = (velocity.x * keep, velocity.z * keep, spin * keep);
        }
        body.linearVelocity = velocity;
        body.angularVelocity = spin;
    }

    static float Bottom(Rigidbody body)
    {
        float bottom = float.PositiveInfinity;
        foreach (Collider collider in body.GetComponentsInChildren<Collider>())
        {
            if (collider.enabled && !collider.isTrigger) bottom = Mathf.Min(bottom, collider.bounds.min.y);
        }
        return float.IsFinite(bottom) ? bottom : body.position.y;
    }

    /// <summary>The scene goes: every object of it is destroyed (the network manager stays, as it does in the game).</summary>
    internal void Unload()
    {
        foreach (GameObject go in objects) Object.Destroy(go);
        objects.Clear();
        players.Clear();
        bots.Clear();
        unloaded = true;
        MatchDataManager.Instance = null;
        LobbyPlayerDataManager.Instance = null;
    }
}
