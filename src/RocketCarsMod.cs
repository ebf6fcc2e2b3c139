/*
 * Bridges a native car physics simulation into a networked beetle game, so players in a hosted
 * custom match can drive cars in place of their beetles. The host owns the simulation: it steps
 * every car at 120 ticks per second from local or received inputs, pushes balls and other beetles
 * in as proxies, applies the resulting impulses back to Unity bodies, and broadcasts rosters and
 * snapshots. Clients predict only their own car, reconcile it against host snapshots by replaying
 * unacknowledged inputs, and interpolate the other cars. Unity callbacks drive this: OnUpdate
 * handles connection, packets and input, OnFixedUpdate handles stepping, and OnLateUpdate and
 * OnGUI handle the camera and HUD. Any exception goes to Fault, which tears everything down and
 * latches off.
 */
using BeetleballMenus;
using HarmonyLib;
using Il2Cpp;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace BeetleballRocketCars {
    public sealed partial class RocketCarsMod : MelonMod {
        /// <summary>
        /// Ids of beetles currently registered as actors in the native world. This set survives
        /// between syncs, which lets SyncActorProxies find and remove the ones that are gone.
        /// </summary>
        private readonly HashSet<ulong> nativeActors = new();
        /// <summary>
        /// Rebuilt on every proxy sync. It maps each native actor id to the Unity beetle that
        /// receives that actor's collision impulses.
        /// </summary>
        private readonly Dictionary<ulong, BeetleActor> contactActors = new();
        /// <summary>
        /// Box shape for remote cars, built once per preset from the native car config and reused
        /// on later syncs.
        /// </summary>
        private readonly Dictionary<int, ActorShape[]> remoteCarShapes = new();
        /// <summary>
        /// One binding per catalogued car action. The entries are filled in InitializeBindings
        /// before any menu or input read uses them.
        /// </summary>
        private readonly Dictionary<CarAction, ActionBinding> actionBindings = new();
        /// <summary>
        /// Tracks press edges across frames so that toggles like pause, ball camera and reset fire
        /// once per press.
        /// </summary>
        private readonly ControlEdges controlEdges = new();
        /// <summary>
        /// Last mixer output. The camera and the scoreboard flag read it outside the input step.
        /// </summary>
        private MappedControls mappedControls;
        /// <summary>
        /// Index into ControlCatalog.All for the control being edited in the Car Controls menu.
        /// </summary>
        private int editedControl;

        /// <summary>
        /// Runs on the host and on predicting clients before each simulation step. It mirrors every
        /// spawned beetle that is not being driven as a car into the native world, with its current
        /// pose, mass and freeze constraints, so cars can collide with it. Remote cars are then
        /// added by SyncRemoteCarProxies. Any actor registered earlier but not seen this time is
        /// removed from the native world.
        /// </summary>
        private void SyncActorProxies() {
            contactActors.Clear();
            // Driven beetles are represented by their car body and must not also appear as a
            // separate actor.
            HashSet<ulong> driven = cars.Values.Select(c => c.ObjectId).ToHashSet();
            foreach (BeetleActor actor in UnityEngine.Object.FindObjectsOfType<BeetleActor>()) {
                if (actor == null || !actor.IsSpawned || actor.RB == null || driven.Contains(actor.NetworkObjectId)) continue;
                ActorShape[] geometry = ActorShapes(actor);
                // A beetle with no usable solid colliders is skipped, so it gets no proxy and no
                // impulses.
                if (geometry.Length == 0) continue;
                Body pose = Units.Capture(actor.RB.worldCenterOfMass, actor.RB.rotation, actor.RB.linearVelocity, actor.RB.angularVelocity);
                RigidbodyConstraints constraints = actor.RB.constraints;
                // The freeze flags are turned into per-axis 1 or 0 masks. The components are
                // ordered Unity Z, X, Y, the same axis remap ActorShapes uses for box half sizes.
                // An actor frozen only in Y position gives motion (1, 1, 0).
                F3 motion = new((constraints & RigidbodyConstraints.FreezePositionZ) == 0 ? 1 : 0, (constraints & RigidbodyConstraints.FreezePositionX) == 0 ? 1 : 0, (constraints & RigidbodyConstraints.FreezePositionY) == 0 ? 1 : 0);
                F3 rotation = new((constraints & RigidbodyConstraints.FreezeRotationZ) == 0 ? 1 : 0, (constraints & RigidbodyConstraints.FreezeRotationX) == 0 ? 1 : 0, (constraints & RigidbodyConstraints.FreezeRotationY) == 0 ? 1 : 0);
                Native.Check(Native.rc_actor_set(world!.Handle, actor.NetworkObjectId, pose, geometry, geometry.Length, actor.RB.mass, rotation, motion));
                nativeActors.Add(actor.NetworkObjectId);
                contactActors[actor.NetworkObjectId] = actor;
            }
            SyncRemoteCarProxies();
            // ToArray takes a snapshot first so nativeActors can be changed inside the loop.
            foreach (ulong id in nativeActors.Where(id => !contactActors.ContainsKey(id)).ToArray()) {
                Native.Check(Native.rc_actor_remove(world!.Handle, id));
                nativeActors.Remove(id);
            }
        }

        /// <summary>
        /// Only clients run this, and only when a world exists. Each remote car without a native
        /// body is added as a box actor posed at its playback prediction for predictedTick. That
        /// lets the locally predicted car bump into it during prediction and replay. The mass is
        /// fixed at 180 and every axis is free.
        /// </summary>
        private void SyncRemoteCarProxies() {
            // A null network counts as host, so nothing is added when the connection is unknown.
            if ((network?.IsHost ?? true) || world == null) return;
            foreach (AvatarLease remote in cars.Values.Where(car => car.NativeId == 0 && car.Last.Valid)) {
                if (!remoteCarShapes.TryGetValue(remote.Preset, out ActorShape[] geometry)) {
                    Native.Check(Native.rc_config(remote.Preset, out CarConfig config));
                    Body bounds = Body.Identity;
                    bounds.Position = config.Offset;
                    // The box is centered at the config offset with half of the config size on
                    // each axis. For example, a size of 120 by 80 by 40 gives half sizes of 60, 40
                    // and 20.
                    geometry = new[] { new ActorShape { Pose = bounds, Kind = 0, HalfSize = new F3(config.Size.X * 0.5f, config.Size.Y * 0.5f, config.Size.Z * 0.5f) } };
                    remoteCarShapes[remote.Preset] = geometry;
                }
                CarState state = remote.Playback.Predict(predictedTick);
                Native.Check(Native.rc_actor_set(world.Handle, remote.ObjectId, state.Body, geometry, geometry.Length, 180f, new F3(1, 1, 1), new F3(1, 1, 1)));
                nativeActors.Add(remote.ObjectId);
                contactActors[remote.ObjectId] = remote.Actor;
            }
        }

        /// <summary>
        /// Converts a beetle's solid colliders into at most 16 native shapes. Each shape is posed
        /// relative to the rigidbody's center of mass and rotation, and sizes are scaled by 100
        /// into native units. Only enabled, non-trigger colliders on active objects that belong to
        /// this exact rigidbody are used. Any other collider type throws, and the throw reaches
        /// Fault through the calling callback.
        /// </summary>
        private static ActorShape[] ActorShapes(BeetleActor actor) {
            List<ActorShape> shapes = new();
            Rigidbody body = actor.RB;
            Quaternion inverseBodyRotation = Quaternion.Inverse(body.rotation);
            Vector3 centerOfMass = body.worldCenterOfMass;
            // Turns a collider-local center and a world rotation into a pose in the body's frame.
            // It subtracts the world center of mass and undoes the body rotation. Velocities are
            // left at zero because shapes carry no motion of their own.
            Body Relative(Transform transform, Vector3 center, Quaternion rotation) => Units.Capture(
                inverseBodyRotation * (transform.TransformPoint(center) - centerOfMass),
                inverseBodyRotation * rotation,
                default,
                default);
            foreach (Collider collider in actor.GetComponentsInChildren<Collider>(true)) {
                if (collider == null || !collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy || collider.attachedRigidbody != body) continue;
                Vector3 scale = collider.transform.lossyScale;
                if (collider.TryCast<BoxCollider>() is BoxCollider box) {
                    Vector3 halfSize = box.size * 0.5f;
                    // The half sizes are written in Unity Z, X, Y order and made positive with
                    // Abs, so mirrored scales still give valid extents. A unit box at scale 1
                    // gives half sizes of 50 on each axis.
                    shapes.Add(new() { Pose = Relative(box.transform, box.center, box.transform.rotation), Kind = 0, HalfSize = new F3(
                        Mathf.Abs(halfSize.z * scale.z) * 100f,
                        Mathf.Abs(halfSize.x * scale.x) * 100f,
                        Mathf.Abs(halfSize.y * scale.y) * 100f) });
                } else if (collider.TryCast<SphereCollider>() is SphereCollider sphere) {
                    // A sphere under non-uniform scale uses the largest absolute axis scale, so
                    // the proxy covers the scaled collider. A radius of 0.5 with scale (1, 2, 1)
                    // becomes 100.
                    shapes.Add(new() { Pose = Relative(sphere.transform, sphere.center, sphere.transform.rotation), Kind = 1, Radius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))) * 100f });
                } else if (collider.TryCast<CapsuleCollider>() is CapsuleCollider capsule) {
                    int axis = capsule.direction;
                    // The capsule height is scaled along its own axis. The radius takes the larger
                    // of the other two axis scales.
                    float length = capsule.height * Mathf.Abs(scale[axis]);
                    float radius = capsule.radius * Mathf.Max(Mathf.Abs(scale[(axis + 1) % 3]), Mathf.Abs(scale[(axis + 2) % 3]));
                    // The native capsule is taken to run along its local Y axis. These rotations
                    // turn Y onto the collider's X direction (axis 0) or Z direction (axis 2)
                    // before the transform's own rotation is applied.
                    Quaternion localAxis = axis == 0 ? Quaternion.Euler(0f, 0f, -90f) : axis == 2 ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
                    Quaternion rotation = capsule.transform.rotation * localAxis;
                    // HalfHeight is half the straight section between the end caps, clamped at
                    // zero. A height of 2 with radius 0.5 gives (2 - 1) × 100 × 0.5 = 50, with a
                    // radius of 50.
                    shapes.Add(new() { Pose = Relative(capsule.transform, capsule.center, rotation), Kind = 2, Radius = radius * 100f, HalfHeight = Mathf.Max(0f, length - 2f * radius) * 100f * 0.5f });
                } else {
                    throw new InvalidOperationException("Unsupported solid beetle collider: " + collider.GetIl2CppType().Name);
                }
            }
            // More than 16 shapes throws rather than sending a truncated shape list to the native
            // world.
            if (shapes.Count > 16) throw new InvalidOperationException("Beetle collision geometry exceeds the proxy limit.");
            return shapes.ToArray();
        }

        /// <summary>
        /// Host only, after stepping. For each actor touched this step, it reads the force and
        /// torque the native world accumulated and applies them to the beetle as velocity changes.
        /// Force is converted back with the 100 unit factor. Torque is converted unscaled.
        /// </summary>
        private void ApplyActorImpulses() {
            foreach (KeyValuePair<ulong, BeetleActor> pair in contactActors) {
                ulong id = pair.Key;
                BeetleActor actor = pair.Value;
                Native.Check(Native.rc_actor_delta(world!.Handle, id, out F3 force, out F3 torque));
                // Non-finite values, or magnitudes above 20000 for force or 1000 for torque, are
                // treated as a simulation failure. The throw stops car mode through Fault.
                if (!force.Finite || !torque.Finite || force.LengthSquared > 400000000f || torque.LengthSquared > 1000000f) throw new InvalidOperationException("Car-beetle collision produced an invalid impulse.");
                // Very small deltas are dropped: force with a magnitude of 1 or less, and torque
                // with a magnitude of 0.01 or less. This avoids waking the beetle for contact
                // noise.
                if (force.LengthSquared > 1f) actor.AddForce(ForceParams.VelocityChange(Units.ToUnity(force, 100f)));
                if (torque.LengthSquared > 0.0001f) {
                    ForceParams spin = ForceParams.VelocityChange(Units.ToUnity(torque, 1f));
                    spin.isTorque = true;
                    actor.AddForce(spin);
                }
            }
        }

        /// <summary>
        /// Runs every 0.25 seconds from OnUpdate. It rebuilds the owner-to-beetle map from spawned,
        /// non-bot beetles that have a body. It then drops any car whose owner has no beetle, whose
        /// beetle is now a different network object, or whose leased beetle has despawned.
        /// </summary>
        private void ScanActors() {
            actors.Clear();
            foreach (BeetleActor actor in UnityEngine.Object.FindObjectsOfType<BeetleActor>()) {
                // If one owner has several matching beetles, the last one found wins.
                if (actor != null && actor.IsSpawned && actor.RB != null && !actor.IsBot) actors[actor.OwnerClientId] = actor;
            }
            foreach (KeyValuePair<ulong, AvatarLease> pair in cars.ToArray()) {
                // The dictionary is copied with ToArray because Remove changes cars during the
                // loop.
                if (!actors.TryGetValue(pair.Key, out BeetleActor actor) || actor.NetworkObjectId != pair.Value.ObjectId || !pair.Value.Actor.IsSpawned) Remove(pair.Key);
            }
        }

        /// <summary>
        /// Draws the mod's own score table while the scoreboard control is held. It is skipped when
        /// there is no active match, or when the game's own scoreboard is visible, meaning it is
        /// active and every parent canvas group is more opaque than 0.01.
        /// </summary>
        private void DrawCarScoreboard() {
            MatchData? match = MatchDataManager.Instance?.ActiveMatch;
            if (match == null) return;
            MatchScoreboardStatsUI? vanilla = UnityEngine.Object.FindObjectOfType<MatchScoreboardStatsUI>();
            if (vanilla != null && vanilla.isActiveAndEnabled && vanilla.GetComponentsInParent<CanvasGroup>(true).All(group => group.alpha > 0.01f)) return;
            var players = match.players;
            float width = Mathf.Min(620, Screen.width - 40), rowHeight = 26f;
            // At most 32 rows are drawn, and panel height grows by 26 pixels per row. With 8
            // players the panel is 100 + 208 = 308 pixels tall.
            int rows = players == null ? 0 : Math.Min(players.Length, 32);
            Rect panel = new((Screen.width - width) / 2f, 60f, width, 100f + rowHeight * rows);
            Color oldColor = GUI.color;
            try {
                GUI.color = new Color(0.035f, 0.05f, 0.075f, 0.95f);
                GUI.DrawTexture(panel, Texture2D.whiteTexture);
                GUI.color = Color.white;
                // GUI.color was just reset to white so the text is not tinted by the panel color.
                GUI.Label(new Rect(panel.x + 16f, panel.y + 12f, width - 32f, 30f), $"Blue {match.blueTeamScore}   —   Red {match.redTeamScore}");
                float statsX = panel.x + width * 0.43f, column = width * 0.135f;
                GUI.Label(new Rect(panel.x + 16f, panel.y + 45f, width * 0.39f, 26f), "Player");
                string[] stats = { "Goals", "Assists", "Saves", "Disrupts" };
                for (int i = 0; i < stats.Length; i++) GUI.Label(new Rect(statsX + i * column, panel.y + 45f, column, 26f), stats[i]);
                for (int row = 0; row < rows; row++) {
                    MatchData.Player? player = players![row];
                    if (player == null) continue;
                    // Bots keep their bot name. Other players start as "Player" plus their id and
                    // are renamed when the lobby has a profile for that user id.
                    string name = string.IsNullOrEmpty(player.BotName) ? "Player " + player.Id : player.BotName;
                    var profiles = LobbyPlayerDataManager.Instance;
                    LobbyPlayerDataManager.Player profile = default;
                    if (profiles != null && profiles.TryGetPlayerFromUserId(player.Id, ref profile)) name = profile.DisplayName;
                    // The style is created lazily because GUI.skin is only usable during OnGUI.
                    // Rich text is off so player names cannot inject markup.
                    scoreboardStyle ??= new GUIStyle { font = GUI.skin.label.font, richText = false };
                    scoreboardStyle.normal.textColor = Color.white;
                    // Line breaks are flattened and names longer than 64 characters are cut, so a
                    // name cannot spill across rows.
                    name = name.Replace('\n', ' ').Replace('\r', ' ');
                    if (name.Length > 64) name = name.Substring(0, 64);
                    GUI.Label(new Rect(panel.x + 16f, panel.y + 74f + row * rowHeight, width * 0.39f, rowHeight), $"{name} ({player.Team})", scoreboardStyle);
                    int[] values = { player.numGoals, player.numAssists, player.numSaves, player.numDisrupts };
                    for (int i = 0; i < values.Length; ++i) GUI.Label(new Rect(statsX + i * column, panel.y + 74f + row * rowHeight, column, rowHeight), values[i].ToString());
                }
            } finally {
                // The previous GUI color is restored even if drawing throws, so other mods' GUI is
                // not left tinted.
                GUI.color = oldColor;
            }
        }

        /// <summary>
        /// Builds every action binding. Legacy per-action key preferences give the base keyboard
        /// keys, and invalid saved values or F5 fall back to the listed default. Those keys then
        /// seed the default keyboard text for each catalogued control. Each control gets its own
        /// keyboard and controller preference, and ActionBinding parses and normalizes it.
        /// </summary>
        private void InitializeBindings() {
            Dictionary<string, UnityEngine.InputSystem.Key> saved = new();
            (string, UnityEngine.InputSystem.Key)[] actions = {
                ("Forward", UnityEngine.InputSystem.Key.W),
                ("Reverse", UnityEngine.InputSystem.Key.S),
                ("Left", UnityEngine.InputSystem.Key.A),
                ("Right", UnityEngine.InputSystem.Key.D),
                ("Jump", UnityEngine.InputSystem.Key.Space),
                ("Boost", UnityEngine.InputSystem.Key.B),
                ("Powerslide", UnityEngine.InputSystem.Key.LeftShift),
                ("AirRollLeft", UnityEngine.InputSystem.Key.Q),
                ("AirRollRight", UnityEngine.InputSystem.Key.E)
            };
            foreach ((string action, UnityEngine.InputSystem.Key fallback) in actions) {
                MelonPreferences_Entry<UnityEngine.InputSystem.Key> entry = preferences!.CreateEntry(action, fallback);
                // F5 is refused as a saved key. The menu help text reserves it for opening a menu.
                if (!Enum.IsDefined(typeof(UnityEngine.InputSystem.Key), entry.Value) || entry.Value == UnityEngine.InputSystem.Key.F5) entry.Value = fallback;
                saved[action] = entry.Value;
            }
            foreach (ControlDefinition control in ControlCatalog.All) {
                string action = control.Action.ToString();
                // Actions without a legacy entry start from the catalogue's own keyboard default.
                string keyboard = saved.TryGetValue(action, out UnityEngine.InputSystem.Key key) ? key.ToString() : control.Keyboard;
                // Air pitch and yaw default to the ground driving keys, so reverse pitches up and
                // forward pitches down.
                if (control.Action == CarAction.PitchUp) keyboard = saved["Reverse"].ToString();
                if (control.Action == CarAction.PitchDown) keyboard = saved["Forward"].ToString();
                if (control.Action == CarAction.YawLeft) keyboard = saved["Left"].ToString();
                if (control.Action == CarAction.YawRight) keyboard = saved["Right"].ToString();
                // With mouse boost on, the left mouse button is added as an alternative using the
                // "|" syntax. An unbound boost becomes "MouseLeft", and "B" becomes "B |
                // MouseLeft". Because this default feeds CreateEntry, it only affects controls
                // whose preference does not exist yet.
                if (control.Action == CarAction.Boost && mouseBoost!.Value) keyboard = keyboard == "None" ? "MouseLeft" : keyboard + " | MouseLeft";
                actionBindings[control.Action] = new ActionBinding(
                    preferences!.CreateEntry("Control" + action + "Keyboard", keyboard),
                    preferences.CreateEntry("Control" + action + "Gamepad", control.Gamepad),
                    keyboard,
                    control.Gamepad);
            }
        }

        /// <summary>
        /// Throws if editedControl is outside the catalogue or the action has no binding. The
        /// choice menu item keeps it within the catalogue.
        /// </summary>
        private ActionBinding EditingBinding => actionBindings[ControlCatalog.All[editedControl].Action];

        /// <summary>
        /// Adds a pointer label to the driving settings menu and registers a separate Car Controls
        /// menu that edits one control at a time. It also publishes each action's primary keyboard
        /// key to the shared binding hub. Every registration is added to registrations so unloading
        /// can dispose it.
        /// </summary>
        private void AddControlsMenu(MenuDefinition settingsMenu) {
            settingsMenu.Add(MenuItem.Label("controlsTab", () => "Open the Car Controls tab to edit keyboard, mouse and controller bindings."));
            MenuDefinition definition = new("landavan.rocketcars.controls", "Car Controls", "All Rocket Cars driving, aerial, camera and menu bindings");
            definition.Add(MenuItem.Heading("controlsHeading", "Control bindings"))
                .Add(MenuItem.Choice("editControl", "Control to edit", ControlCatalog.All.Select(c => c.Label).ToArray(), () => editedControl, value => editedControl = value))
                .Add(MenuItem.Text("keyboardControl", "Keyboard / mouse", () => EditingBinding.Keyboard.Value, value => { EditingBinding.SetKeyboard(value); Save(); }, 128))
                .Add(MenuItem.Text("gamepadControl", "Controller", () => EditingBinding.Pad.Value, value => { EditingBinding.SetPad(value); Save(); }, 128))
                .Add(MenuItem.Label("keyboardHelp", () => "Keys, MouseLeft, Ctrl+K; use | for alternatives. None unbinds. F5 opens Lordania."))
                .Add(MenuItem.Label("padHelp", () => "A/B/X/Y, LB/RB, LT/RT, LeftStickLeft, RightStickUp, Start, Select; + makes a chord."))
                .Add(MenuItem.Label("sharedHelp", () => "You can bind the same control to several actions, including powerslide and air roll."))
                .Add(MenuItem.Button("restoreControl", "Restore this control", () => {
                    ControlDefinition definition = ControlCatalog.All[editedControl];
                    EditingBinding.SetKeyboard(definition.Keyboard);
                    EditingBinding.SetPad(definition.Gamepad);
                    Save();
                }));
            foreach (ControlDefinition control in ControlCatalog.All) {
                ActionBinding binding = actionBindings[control.Action];
                // The hub sees only the primary keyboard key. Replacing it keeps the other
                // alternatives through ReplaceKeyboard, and the binding is only offered while
                // driving is enabled.
                registrations.Add(BindingHub.Register(new ModBinding("landavan.rocketcars." + control.Action, "Rocket Cars", control.Label, () => binding.PrimaryKeyboard, value => { binding.SetPrimaryKeyboard(value); Save(); }) {
                    PlainKeyOnly = false,
                    ModifierInsensitive = false,
                    Available = () => drive!.Value,
                    Context = "Car controls; mouse/controller/shared bindings are in Rocket Cars"
                }));
            }
            registrations.Add(MenuHub.Register(definition));
        }

        /// <summary>
        /// Called once per OnUpdate. It reads every binding's level, mixes them into physics
        /// controls, updates press edges, and handles one-shot actions. Pause is handled before the
        /// blocked check. Ball camera and reset are handled only when input is not blocked. Reset
        /// and refill also need host rights or the host's permission. With no local car it returns
        /// default, meaning all controls released.
        /// </summary>
        private Controls ReadDrivingControls() {
            Dictionary<CarAction, float> levels = actionBindings.ToDictionary(pair => pair.Key, pair => pair.Value.Read(deadzone!.Value));
            bool blocked = DrivingInput.Blocked();
            // Levels are forced to zero when not driving or when there is no local car, so the
            // mixer sees released controls rather than stale ones.
            mappedControls = ControlMixer.Mix(action => drive!.Value && Local != null ? levels.GetValueOrDefault(action) : 0f, blocked);
            bool textEntering = DrivingInput.TextEntryBlocked();
            // Edges are updated with the real levels before the Local check, so a press held while
            // not driving cannot fire as a new press when a car appears.
            HashSet<CarAction> edges = controlEdges.Update(action => levels.GetValueOrDefault(action), textEntering);
            // Returning here means pause and the toggles below do nothing without a car, even
            // though their edges were recorded.
            if (Local == null) return default;
            if (edges.Contains(CarAction.Pause)) {
                PauseMenu? pause = UnityEngine.Object.FindObjectOfType<PauseMenu>();
                // The pause menu is toggled only when the game's own menu input is not also
                // pressed this frame, so a shared key does not toggle it twice.
                if (pause != null && !PauseMenu.IsMenuInputPressed()) pause.ToggleMenu();
            }
            if (blocked) return mappedControls.Physics;
            if (edges.Contains(CarAction.BallCamera)) { ballCamera!.Value = !ballCamera.Value; Save(); }
            if ((network?.IsHost ?? false) || remoteRoster.Current?.AllowDriverReset == true) {
                if (edges.Contains(CarAction.ResetCar)) ResetLocal(true);
                if (edges.Contains(CarAction.RefillBoost)) ResetLocal(false);
            }
            return mappedControls.Physics;
        }

        /// <summary>
        /// Draws the bottom-right panel with preset name, boost value and bar, speed and jump
        /// state. Every size is multiplied by a factor derived from screen height, clamped to 0.8
        /// to 2. A 1080 pixel screen gives 1.2, so the boost digits are 53 points.
        /// </summary>
        private void DrawDrivingHud(AvatarLease car) {
            hudValue ??= new GUIStyle { font = GUI.skin.label.font, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
            hudText ??= new GUIStyle { font = GUI.skin.label.font, alignment = TextAnchor.MiddleLeft };
            hudValue.normal.textColor = Color.white;
            hudText.normal.textColor = Color.white;
            float scale = Mathf.Clamp(Screen.height / 900f, 0.8f, 2f);
            hudValue.fontSize = Mathf.RoundToInt(44f * scale);
            hudText.fontSize = Mathf.RoundToInt(15f * scale);
            Rect panel = new(Screen.width - 238f * scale, Screen.height - 280f * scale, 214f * scale, 160f * scale);
            Color oldColor = GUI.color;
            try {
                GUI.color = new Color(0.035f, 0.05f, 0.075f, 0.88f);
                GUI.DrawTexture(panel, Texture2D.whiteTexture);
                GUI.color = Color.white;
                void Label(float x, float y, float width, float height, string text, GUIStyle style) =>
                    GUI.Label(new Rect(panel.x + x * scale, panel.y + y * scale, width * scale, height * scale), text, style);
                Label(14f, 10f, 170f, 22f, CarVisual.Names[car.Preset], hudText);
                Label(14f, 36f, 90f, 24f, "BOOST", hudText);
                Label(92f, 27f, 108f, 58f, car.Last.Boost.ToString("F0"), hudValue);
                Rect bar = new(panel.x + 14f * scale, panel.y + 88f * scale, 186f * scale, 9f * scale);
                GUI.color = new Color(0.2f, 0.25f, 0.3f, 1f); GUI.DrawTexture(bar, Texture2D.whiteTexture);
                // Boost is read on a 0 to 100 scale. For example, 33 boost fills 33 percent of the
                // bar.
                bar.width *= Mathf.Clamp01(car.Last.Boost / 100f);
                GUI.color = new Color(1f, 0.65f, 0.12f, 1f); GUI.DrawTexture(bar, Texture2D.whiteTexture);
                GUI.color = Color.white;
                // Velocity is converted to Unity units and multiplied by 3.6 to turn metres per
                // second into km/h.
                float speed = Units.ToUnity(car.Last.Body.Velocity, 100f).magnitude * 3.6f;
                Label(14f, 104f, 185f, 22f, $"{speed:F0} km/h", hudText);
                // The label picks "Supersonic" when flag bit 2 is set, otherwise "Jump / flip
                // ready" when bit 4 is set, otherwise "Flip used". Bit 4 also turns the text
                // green.
                GUI.color = (car.Last.Flags & 4u) != 0 ? new Color(0.45f, 0.9f, 0.65f) : new Color(0.7f, 0.75f, 0.8f);
                Label(14f, 130f, 190f, 22f, (car.Last.Flags & 2u) != 0 ? "Supersonic" : (car.Last.Flags & 4u) != 0 ? "Jump / flip ready" : "Flip used", hudText);
            } finally { GUI.color = oldColor; }
        }

        /// <summary>
        /// Car mode needs a listening network manager and an active custom match in the lobby or
        /// playing state. When this fails, OnUpdate stops all cars and OnFixedUpdate does nothing.
        /// </summary>
        private bool AllowedMatch() => network != null && network.IsListening && MatchDataManager.Instance?.ActiveMatch is MatchData match
            && match.gameMode == GameMode.CustomMatch && GameState.CurrentState is GameState.State.Lobby or GameState.State.Playing;
        /// <summary>
        /// Same gate as AllowedMatch, but also requires this machine to be the host. Host-only menu
        /// items use it as their enabled check.
        /// </summary>
        private bool AllowedHost() => NetworkManager.Singleton?.IsHost == true && MatchDataManager.Instance?.ActiveMatch?.gameMode == GameMode.CustomMatch
            && GameState.CurrentState is GameState.State.Lobby or GameState.State.Playing;
        /// <summary>
        /// The local player's car, or null when there is no network or this client has no car.
        /// </summary>
        private AvatarLease? Local => network != null && cars.TryGetValue(network.LocalClientId, out AvatarLease? car) ? car : null;

        /// <summary>
        /// Host only. It builds the roster from owner-sorted car identities, current pads and the
        /// lobby and reset settings. The revision is increased only when SameLayout reports a
        /// change, so identical rosters are neither rebuilt nor re-sent. The sort makes the
        /// comparison independent of dictionary order.
        /// </summary>
        private void RefreshHostRoster(bool broadcast) {
            if (network?.IsHost != true) return;
            CarIdentity[] identities = cars.OrderBy(pair => pair.Key).Select(pair => new CarIdentity(pair.Key, pair.Value.ObjectId, pair.Value.Preset, pair.Value.Generation)).ToArray();
            PadState[] padRoster = PadStates();
            if (SnapshotTransport.SameLayout(hostRoster, lobby!.Value, identities, padRoster, allowDriverReset!.Value)) return;
            hostRoster = new RosterState(++hostRosterRevision, lobby.Value, identities, padRoster, allowDriverReset.Value);
            // Only peers that have said hello or observe receive the broadcast.
            if (broadcast) foreach (ulong recipient in peers.Keys) SendPacket(recipient, new Packet(PacketKind.Roster, Roster: hostRoster));
        }
        /// <summary>
        /// Sends the current roster to one peer even when it has not changed, for example after a
        /// peer's hello.
        /// </summary>
        private void SendRoster(ulong recipient) {
            RefreshHostRoster(true);
            if (hostRoster != null) SendPacket(recipient, new Packet(PacketKind.Roster, Roster: hostRoster));
        }

        /// <summary>
        /// Host only, called after each stepping pass. Full corrections go out at most every 1/30
        /// second, and visual updates at most every 0.05 seconds. A peer that drives a car gets the
        /// full correction cadence. A peer that only watches gets corrections at the slower visual
        /// cadence, and every peer also gets visual packets on that cadence.
        /// </summary>
        private void Broadcast(float now) {
            RefreshHostRoster(true);
            if (hostRoster == null) return;
            // The two deadlines are independent. On a frame where only the full timer is due,
            // watching peers receive nothing.
            bool full = now >= nextSnapshot;
            bool visual = now >= nextVisuals;
            if (!full && !visual) return;
            if (full) nextSnapshot = now + 1f / 30f;
            if (visual) nextVisuals = now + 0.05f;
            CarSnapshot[] snapshots = cars.Select(pair => new CarSnapshot(
                    pair.Key, pair.Value.ObjectId, pair.Value.Preset,
                    pair.Value.Commands.Sequence, pair.Value.Last, true, pair.Value.Commands.AppliedTicks
                )).ToArray();
            PadState[] pads = PadStates();
            BallSnapshot[] balls = this.balls.Select(pair => {
                Native.Check(Native.rc_ball_get(world!.Handle, pair.Key, out Body body));
                var collider = pair.Value.Col.bounds;
                // The ball radius is the largest extent of the collider bounds, in native units.
                // This is the same rule SyncBalls uses, so clients replay balls at the size the
                // host simulated.
                float radius = Mathf.Max(collider.extents.x, Mathf.Max(collider.extents.y, collider.extents.z)) * 100f;
                return new BallSnapshot(pair.Key, body.Position, body.Velocity, body.AngularVelocity, radius);
            }).ToArray();
            foreach (ulong recipient in peers.Keys) {
                bool present = cars.ContainsKey(recipient);
                if ((full && present) || (visual && !present)) SendPacket(recipient, SnapshotTransport.Correction(hostRoster.Revision, tick, recipient, unlimited!.Value, snapshots, pads, balls));
                if (visual) foreach (Packet packet in SnapshotTransport.Visuals(hostRoster.Revision, tick, recipient, snapshots)) SendPacket(recipient, packet);
            }
        }

        /// <summary>
        /// Client side of host packets. A roster that Apply accepts removes any car the roster no
        /// longer lists, or whose preset, object or generation changed, and then syncs pad visuals.
        /// A snapshot is used only if it matches the current enabled roster revision. Pad-only
        /// snapshots update cooldowns. Car snapshots either reconcile and re-predict the local car
        /// or feed playback for remote cars.
        /// </summary>
        private void HandleClientState(Packet packet, float now) {
            if (packet.Kind == PacketKind.Roster) {
                if (!remoteRoster.Apply(packet.Roster, Time.time)) return;
                foreach (KeyValuePair<ulong, AvatarLease> pair in cars.ToArray()) {
                    if (!packet.Roster.Enabled || !remoteRoster.Contains(pair.Key, pair.Value.ObjectId, pair.Value.Preset) || remoteRoster.Generation(pair.Key) != pair.Value.Generation) Remove(pair.Key);
                }
                if (!packet.Roster.Enabled) { status = "Cars are disabled in this hosted lobby."; padVisuals.Dispose(); }
                else padVisuals.Sync(remoteRoster.Pads());
                return;
            }
            // A snapshot from an older or newer roster revision is dropped, so car ids are never
            // read against the wrong roster.
            if (packet.Kind != PacketKind.Snapshot || remoteRoster.Current is not RosterState roster || !roster.Enabled || packet.Revision != roster.Revision) return;
            if (packet.Role == SnapshotRole.Pads) {
                if (!remoteRoster.Cooldowns(packet, Time.time)) return;
                remoteUnlimited = packet.Unlimited;
                padVisuals.Sync(remoteRoster.DisplayPads(Time.time));
                return;
            }
            foreach (CarSnapshot packetCar in packet.Cars) {
                bool local = packetCar.Owner == network!.LocalClientId;
                // Only the local car is expected to carry full state. A full remote entry or a
                // partial local entry is ignored.
                if (!remoteRoster.Admits(packetCar, packet.Revision) || local != packetCar.Full) continue;
                if (local && !drive!.Value) continue;
                if (!actors.TryGetValue(packetCar.Owner, out BeetleActor? actor) || actor.NetworkObjectId != packetCar.ObjectId) continue;
                // Out-of-order or repeated snapshots for the local car are ignored once one has
                // been accepted.
                if (local && receivedSnapshot && packet.Tick <= lastRemoteTick) continue;
                if (local && !remoteRoster.Cooldowns(packet, Time.time)) continue;
                if (!cars.TryGetValue(packetCar.Owner, out AvatarLease? car)) {
                    int nativeId = 0;
                    // Only the local car gets a native body. Remote cars keep native id 0 and are
                    // driven by playback and proxies.
                    if (local) { EnsureWorld(); nativeId = world!.AddCar(packetCar.Preset, actor.Team == TeamType.Blue ? 0 : 1, packetCar.State); }
                    try { car = new AvatarLease(actor, nativeId, packetCar.Preset, remoteRoster.Generation(packetCar.Owner)); cars[packetCar.Owner] = car; }
                    catch { if (nativeId > 0) Native.rc_car_remove(world!.Handle, nativeId); throw; }
                }
                // Reconciliation: the native car is snapped to the host state at the snapshot
                // tick. Every input the host has not yet acknowledged is then replayed, stepping
                // the world forward, and predictedTick moves back to the present.
                if (local && world != null) {
                    lastRemoteTick = packet.Tick;
                    receivedSnapshot = true;
                    lastSnapshot = now;
                    world.SyncPads(remoteRoster.Pads());
                    world.ReplayBalls(packet.Balls ?? Array.Empty<BallSnapshot>(), nativeBalls);
                    Native.Check(Native.rc_car_reconcile(world.Handle, car.NativeId, packetCar.State, packet.Tick));
                    predictedTick = packet.Tick;
                    foreach (PredictedInput input in prediction.After(packetCar.Acknowledged, packetCar.AppliedTicks)) {
                        // Remote proxies are moved to the predicted tick before each replayed
                        // input, so replay collides with other cars where they were at that time.
                        SyncRemoteCarProxies();
                        world.Input(car.NativeId, input.Controls);
                        world.Step(input.Ticks, packet.Unlimited);
                        predictedTick += (ulong)input.Ticks;
                    }
                    car.Apply(world.State(car.NativeId));
                    remoteUnlimited = packet.Unlimited;
                    padVisuals.Sync(world.Pads());
                } else if (car.Playback.Add(packet.Tick, packetCar.State, now)) {
                    car.LastSnapshotTime = now;
                    car.Apply(car.Playback.Sample(now));
                }
            }
        }

        /// <summary>
        /// Latest mixed physics controls from OnUpdate. OnFixedUpdate feeds them to the local car.
        /// </summary>
        private Controls input;
        private NetworkManager? network;
        private MelonPreferences_Category? preferences;
        private MelonPreferences_Entry<bool>? lobby;
        private MelonPreferences_Entry<bool>? drive;
        private MelonPreferences_Entry<bool>? unlimited;
        private MelonPreferences_Entry<bool>? mouseBoost;
        private MelonPreferences_Entry<bool>? ballCamera;
        private MelonPreferences_Entry<bool>? allowDriverReset;
        private MelonPreferences_Entry<int>? preset;
        private MelonPreferences_Entry<float>? deadzone;
        private MelonPreferences_Entry<float>? cameraDistance;
        private MelonPreferences_Entry<float>? cameraHeight;
        private MelonPreferences_Entry<float>? cameraFov;
        private readonly Dictionary<ulong, AvatarLease> cars = new();
        /// <summary>
        /// Host: peer client id mapped to the time of its last hello or observe. Peers silent for
        /// more than 6 seconds are dropped.
        /// </summary>
        private readonly Dictionary<ulong, float> peers = new();
        /// <summary>
        /// Disposables from menu and binding registrations, disposed in reverse order on unload or
        /// after a failed registration.
        /// </summary>
        private readonly List<IDisposable> registrations = new();
        /// <summary>
        /// Ids of balls currently registered in the native world. Kept across syncs so stale balls
        /// can be removed.
        /// </summary>
        private readonly HashSet<ulong> nativeBalls = new();
        /// <summary>
        /// Packets queued by Receive. OnUpdate processes at most 128 of them each frame.
        /// </summary>
        private readonly Queue<(ulong Sender, Packet Packet)> inbox = new();
        private readonly ChaseCamera camera = new();
        private readonly PredictionHistory prediction = new();
        private readonly RosterTracker remoteRoster = new();
        private readonly BoostPadVisuals padVisuals = new();
        private readonly Dictionary<ulong, BeetleActor> actors = new();
        /// <summary>
        /// Host: state kept when a car is removed to switch preset, so the new car can take its
        /// place if the same beetle object is still used.
        /// </summary>
        private readonly Dictionary<ulong, (ulong Object, CarState State, Body Recovery)> switchedCars = new();
        /// <summary>
        /// Host: pads saved when the world is disposed and re-added by EnsureWorld.
        /// </summary>
        private PadState[] savedPads = Array.Empty<PadState>();
        private readonly ConnectionLifetime connection = new();
        private RosterState? hostRoster;
        private ulong hostRosterRevision;
        /// <summary>
        /// Timers compared against Time.unscaledTime. Zero means due now.
        /// </summary>
        private float nextScan, nextHello, nextSnapshot, nextVisuals, lastSnapshot;
        private string status = "Disabled. Host a custom match, then enable cars in the lobby.";
        private PhysicsWorld? world;
        private readonly Dictionary<ulong, DungBall> balls = new();
        /// <summary>
        /// Fractional simulation ticks carried between fixed updates.
        /// </summary>
        private double accumulator;
        private const string Page = "landavan.rocketcars";
        /// <summary>
        /// Once set by Fault, OnUpdate and OnFixedUpdate skip all car work and the menu refuses to
        /// re-enable cars.
        /// </summary>
        private bool faulted;
        private CustomMessagingManager? boundMessaging;
        /// <summary>
        /// Static handle used by the Harmony patch methods, which cannot receive the instance.
        /// </summary>
        private static RocketCarsMod? instance;
        private bool menuRegistered, preferencesDirty;
        private float saveAfter;
        /// <summary>
        /// tick is the host's simulation tick count. lastRemoteTick is the newest local snapshot
        /// tick. predictedTick is the client's predicted tick. inputGeneration is the car
        /// generation that the client's input sequence belongs to.
        /// </summary>
        private ulong tick, lastRemoteTick, predictedTick, inputGeneration;
        private ulong nextCarGeneration;
        private GUIStyle? scoreboardStyle, hudValue, hudText;
        private bool receivedSnapshot;
        private uint inputSequence;
        private CustomMessagingManager.HandleNamedMessageDelegate? handler;
        private bool remoteUnlimited;
        /// <summary>
        /// Creates preferences, then loads assets and the native library, installs Harmony patches
        /// and registers the menu. The lobby and drive toggles are forced off at every launch, so
        /// car mode never starts before the user enables it again. If loading fails, Fault latches
        /// the mod off but the menu is still registered so the error status can be shown.
        /// </summary>
        public override void OnInitializeMelon() {
            instance = this;
            preferences = MelonPreferences.CreateCategory("BeetleballRocketCars");
            lobby = preferences.CreateEntry("AllowCarsInHostedLobby", false);
            drive = preferences.CreateEntry("DriveCar", false);
            lobby.Value = false; drive.Value = false;
            unlimited = preferences.CreateEntry("UnlimitedBoost", false);
            mouseBoost = preferences.CreateEntry("MouseBoost", true);
            ballCamera = preferences.CreateEntry("BallCamera", false);
            allowDriverReset = preferences.CreateEntry("AllowDriverRefillAndReset", false);
            // Only two presets exist, so a saved preset outside 0 to 1 is clamped.
            preset = preferences.CreateEntry("CarPreset", 0); preset.Value = Math.Clamp(preset.Value, 0, 1);
            deadzone = preferences.CreateEntry("ControllerDeadzone", 0.1f); Sanitize(deadzone, 0.1f, 0.01f, 0.5f);
            cameraDistance = preferences.CreateEntry("CameraDistance", 2.7f); Sanitize(cameraDistance, 2.7f, 1f, 8f);
            cameraHeight = preferences.CreateEntry("CameraHeight", 1f); Sanitize(cameraHeight, 1f, 0.2f, 3f);
            cameraFov = preferences.CreateEntry("CameraFov", 110f); Sanitize(cameraFov, 110f, 70f, 130f);
            InitializeBindings();
            try {
                string user = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "BeetleballRocketCars");
                CarVisual.AssetDirectory = System.IO.Path.Combine(user, "Models");
                CollisionBank.Directory = System.IO.Path.Combine(user, "Collision");
                Native.Load(System.IO.Path.Combine(user, "Native", "BeetleballRocketSim.dll"));
                // Both FixedUpdate and Update of the beetle are prefixed, so the game's own
                // movement is skipped while a car drives that beetle.
                HarmonyInstance.Patch(AccessTools.Method(typeof(BeetleActor), nameof(BeetleActor.FixedUpdate)), prefix: new HarmonyMethod(typeof(RocketCarsMod), nameof(VanillaMovement)));
                HarmonyInstance.Patch(AccessTools.Method(typeof(BeetleActor), nameof(BeetleActor.Update)), prefix: new HarmonyMethod(typeof(RocketCarsMod), nameof(VanillaMovement)));
                // After the game resets a beetle, the car that drives it is reset as well.
                HarmonyInstance.Patch(AccessTools.Method(typeof(BeetleActor), nameof(BeetleActor.ResetToInitialState)), postfix: new HarmonyMethod(typeof(RocketCarsMod), nameof(ActorReset)));
                RegisterMenu();
                LoggerInstance.Msg("RocketSim bridge loaded. F5 > Rocket Cars with Lordania, or Ctrl+M > Rocket Cars with Menu Framework. Disabled until enabled in a custom lobby.");
            } catch (Exception error) {
                Fault(error);
                try { RegisterMenu(); } catch (Exception menuError) { LoggerInstance.Error("Menu registration failed: " + menuError); }
            }
        }
        /// <summary>
        /// A non-finite saved value falls back to the default. A finite one is clamped, so a camera
        /// distance of 20 becomes 8.
        /// </summary>
        private static void Sanitize(MelonPreferences_Entry<float> entry, float fallback, float min, float max) => entry.Value = float.IsFinite(entry.Value) ? Math.Clamp(entry.Value, min, max) : fallback;
        /// <summary>
        /// A Harmony prefix returning false skips the original method. Vanilla movement therefore
        /// runs unless the mod is loaded and this spawned beetle is the exact object leased by its
        /// owner's car.
        /// </summary>
        private static bool VanillaMovement(BeetleActor __instance) => instance == null || !__instance.IsSpawned || !instance.cars.TryGetValue(__instance.OwnerClientId, out AvatarLease? car) || car.ObjectId != __instance.NetworkObjectId;
        /// <summary>
        /// Runs after the game resets a beetle. On the host, the beetle's native car is placed at
        /// the beetle's position, upright with only its yaw kept, with 33 boost. The generation is
        /// increased and the command queue is cleared, so inputs sent for the old generation are
        /// rejected. Every machine then suspends the lease.
        /// </summary>
        private static void ActorReset(BeetleActor __instance) {
            RocketCarsMod? mod = instance;
            if (mod == null || !__instance.IsSpawned || !mod.cars.TryGetValue(__instance.OwnerClientId, out AvatarLease? car) || car.ObjectId != __instance.NetworkObjectId) return;
            try {
                if ((mod.network?.IsHost ?? false) && mod.world != null && car.NativeId > 0) {
                    CarState reset = new() { Body = Units.Capture(__instance.RB.position, Quaternion.Euler(0f, __instance.transform.eulerAngles.y, 0f), default, default), Boost = 33f };
                    Native.Check(Native.rc_car_reset(mod.world.Handle, car.NativeId, reset));
                    car.Apply(mod.world.State(car.NativeId)); car.RecoveryPose = reset.Body; car.Generation = ++mod.nextCarGeneration; car.Commands.Clear();
                }
                car.Suspend();
            } catch (Exception error) { mod.Fault(error); }
        }
        /// <summary>
        /// Saves are debounced. Each change pushes the file write 0.3 seconds further out, so
        /// dragging a slider writes only once.
        /// </summary>
        private void Save() { preferencesDirty = true; saveAfter = Time.unscaledTime + 0.3f; }
        /// <summary>
        /// Builds and registers the main driving menu once. If any registration fails, the ones
        /// already made are disposed in reverse order and cleared before rethrowing, so a later
        /// retry starts clean.
        /// </summary>
        private void RegisterMenu() {
            if (menuRegistered) return;
            try {
                MenuDefinition drivingMenu = new MenuDefinition(Page, "Rocket Cars", "RocketSim cars for hosted custom matches")
                    .Add(MenuItem.Label("status", () => status))
                    .Add(MenuItem.Toggle("lobby", "Enable cars in my hosted lobby", () => lobby!.Value, value => {
                        if (value && !AllowedHost()) { status = "Host a custom lobby or match first."; return; } // Do not persist intent refused by the host gate.
                        if (faulted && value) return; // A faulted native bridge must not be reopened by a stale menu.
                        lobby!.Value = value; if (!value) StopCars(); Save();
                    }))
                    .Add(MenuItem.Toggle("drive", "Drive a car", () => drive!.Value, value => {
                        if (faulted && value) return; // See lobby toggle above.
                        // Turning driving off tells the host that this client only observes, and
                        // drops the local car. Resetting nextHello makes the next OnUpdate send at
                        // once.
                        drive!.Value = value; nextHello = 0; if (!value) { Send(PacketKind.Observe); RemoveLocal(); } Save();
                    }))
                    .Add(MenuItem.Choice("model", "Car", new[] { "Octane", "Dominus" }, () => preset!.Value, value => { preset!.Value = value; RemoveLocal(drive!.Value); nextHello = 0; Save(); }))
                    .Add(MenuItem.Label("models", () => "Models: " + (CarVisual.HasModel(0) ? "Octane ready" : "Octane missing") + ", " + (CarVisual.HasModel(1) ? "Dominus ready" : "Dominus missing")))
                    .Add(MenuItem.Heading("boostHeading", "Boost"))
                    .Add(MenuItem.Toggle("unlimited", "Unlimited boost (host setting)", () => network?.IsHost == false ? remoteUnlimited : unlimited!.Value, value => { if (!AllowedHost()) return; unlimited!.Value = value; Save(); }))
                    .Add(MenuItem.Toggle("allowReset", "Allow drivers to refill/reset (host)", () => network?.IsHost == false ? remoteRoster.Current?.AllowDriverReset == true : allowDriverReset!.Value, value => { if (!AllowedHost()) return; allowDriverReset!.Value = value; Save(); }))
                    .Add(MenuItem.Button("refill", "Refill my boost", () => ResetLocal(false)))
                    .Add(MenuItem.Button("reset", "Reset my car upright", () => ResetLocal(true)))
                    .Add(MenuItem.Button("smallPad", "Place a small boost pad here (host)", () => PlacePad(false)))
                    .Add(MenuItem.Button("largePad", "Place a large boost pad here (host)", () => PlacePad(true)))
                    .Add(MenuItem.Button("clearPads", "Remove boost pads (host)", () => { if (network?.IsHost == true) { savedPads = Array.Empty<PadState>(); if (world != null) Native.Check(Native.rc_pad_clear(world.Handle)); padVisuals.Dispose(); } }))
                    .Add(MenuItem.Label("padNote", () => "Small pads: +12 boost, 4 seconds. Large pads: full boost, 10 seconds. The host places pads on the ground."))
                    .Add(MenuItem.Heading("cameraHeading", "Camera and controller"))
                    .Add(MenuItem.Toggle("ballCamera", "Look at nearest ball", () => ballCamera!.Value, value => { ballCamera!.Value = value; Save(); }))
                    .Add(MenuItem.Slider("distance", "Camera distance", () => cameraDistance!.Value, value => { cameraDistance!.Value = value; Save(); }, 1f, 8f))
                    .Add(MenuItem.Slider("height", "Camera height", () => cameraHeight!.Value, value => { cameraHeight!.Value = value; Save(); }, 0.2f, 3f))
                    .Add(MenuItem.Slider("fov", "Field of view", () => cameraFov!.Value, value => { cameraFov!.Value = value; Save(); }, 70f, 130f))
                    .Add(MenuItem.Slider("deadzone", "Controller deadzone", () => deadzone!.Value, value => { deadzone!.Value = value; Save(); }, 0.01f, 0.5f))
                    .Add(MenuItem.Label("gamepad", () => "Every car, aerial and camera control has separate keyboard/mouse and controller bindings in Car Controls."))
                    .Add(MenuItem.Label("compatibility", () => "The host and drivers need this mod. Other players see ordinary beetles and can keep playing."));
                AddControlsMenu(drivingMenu);
                // Host-only items are enabled through AllowedHost, which is checked each time the
                // menu asks.
                foreach (MenuItem item in drivingMenu.Items.Where(item => item.Id is "lobby" or "unlimited" or "allowReset" or "smallPad" or "largePad" or "clearPads")) item.Enabled = AllowedHost;
                foreach (MenuItem item in drivingMenu.Items.Where(item => item.Id is "refill" or "reset")) item.Enabled = () => Local != null && (network?.IsHost == true || remoteRoster.Current?.AllowDriverReset == true);
                registrations.Add(MenuHub.Register(drivingMenu));
                registrations.Add(ModHub.Register(new ModDefinition(Page, "Rocket Cars") { MenuId = Page, Description = "RocketSim car driving, boost and aerial control in a hosted custom match." }));
                menuRegistered = true;
            } catch { foreach (IDisposable registration in registrations.AsEnumerable().Reverse()) { try { registration.Dispose(); } catch {} } registrations.Clear(); throw; }
        }
        /// <summary>
        /// Per frame: flushes debounced preferences, even when faulted. It then rebinds messaging
        /// when the network manager or connection stamp changes and applies the match gate. It
        /// rescans actors, drains up to 128 queued packets, maintains cars for host or client, and
        /// reads input. Any exception stops car mode through Fault.
        /// </summary>
        public override void OnUpdate() {
            if (preferencesDirty && Time.unscaledTime >= saveAfter) { preferences!.SaveToFile(true); preferencesDirty = false; }
            if (faulted) return;
            try {
                NetworkManager? current = NetworkManager.Singleton;
                bool listening = current?.IsListening == true;
                ConnectionStamp stamp = ConnectionStamp.Capture(listening, current?.IsHost == true, current?.LocalClientId ?? 0UL, listening ? current!.CustomMessagingManager?.Pointer ?? IntPtr.Zero : IntPtr.Zero);
                // A different manager, or a changed listening, host, client id or messaging
                // pointer, tears down all state. The new connection then starts from scratch.
                if (current != network || connection.NeedsRebind(stamp)) {
                    Unbind(); network = current;
                    connection.Begin(stamp);
                    if (current != null && current.IsListening) Bind();
                }
                if (network != null && network.IsListening && handler == null) Bind(); // The messaging manager may appear after our own manager.
                if (!AllowedMatch()) { if (cars.Count > 0) StopCars(); status = "Host a custom lobby or match to use Rocket Cars."; return; }
                float now = Time.unscaledTime;
                if (now >= nextScan) { nextScan = now + 0.25f; ScanActors(); }
                // The per-frame cap of 128 packets bounds the work done. Any remaining packets
                // wait for the next frame.
                int handled = 0; while (inbox.Count > 0 && handled++ < 128) { var packet = inbox.Dequeue(); Handle(packet.Sender, packet.Packet, now); }
                if (network!.IsHost) {
                    // While the lobby is closed, the host still refreshes the roster so peers see
                    // cars as disabled.
                    if (!lobby!.Value) { if (cars.Count > 0) StopCars(); RefreshHostRoster(true); status = "Cars are disabled in this hosted lobby."; return; }
                    if (drive!.Value) EnsureCar(network.LocalClientId, preset!.Value, now); else Remove(network.LocalClientId);
                    // Peers whose last hello is more than 6 seconds old lose their car and their
                    // peer entry.
                    foreach (ulong stale in peers.Where(p => now - p.Value > 6).Select(p => p.Key).ToArray()) { peers.Remove(stale); Remove(stale); }
                    RefreshHostRoster(true);
                } else {
                    // Clients repeat hello, or observe, every 2 seconds. This also serves as the
                    // keep-alive the host uses for the 6 second timeout.
                    if (now >= nextHello) { nextHello = now + 2f; Send(drive!.Value ? PacketKind.Hello : PacketKind.Observe); }
                    // More than 1 second without a snapshot for the local car gives control back
                    // to the beetle.
                    if (Local != null && now - lastSnapshot > 1f) { RemoveLocal(); status = "The host stopped sending my car state. Normal beetle control restored."; }
                    // Remote cars are dropped after 1 second without a playback snapshot.
                    foreach (KeyValuePair<ulong, AvatarLease> pair in cars.ToArray().Where(pair => pair.Value.NativeId == 0 && now - pair.Value.LastSnapshotTime > 1)) Remove(pair.Key);
                }
                input = ReadDrivingControls();
                // The host's own input is stored on its lease. OnFixedUpdate ignores it once it is
                // 0.35 seconds old.
                if (network.IsHost && Local is AvatarLease hostCar) { hostCar.Input = input; hostCar.LastInputTime = now; }
                if (Local is AvatarLease localCar) status = $"{CarVisual.Names[localCar.Preset]} · boost {localCar.Last.Boost:F0} · {Units.ToUnity(localCar.Last.Body.Velocity, 100f).magnitude * 3.6f:F0} km/h · {cars.Count} cars";
            } catch (Exception error) { Fault(error); }
        }
        /// <summary>
        /// Registers the named-message handler for the current connection. The handler captures the
        /// connection generation at bind time, so callbacks arriving after a rebind are discarded
        /// instead of reaching Receive. Resetting nextHello makes a client greet the host at once.
        /// </summary>
        private void Bind() {
            if (network == null || !network.IsListening || network.CustomMessagingManager is not CustomMessagingManager messaging) return;
            ulong bindingGeneration = connection.Generation;
            handler = (CustomMessagingManager.HandleNamedMessageDelegate)new Action<ulong, FastBufferReader>((sender, reader) => { if (connection.IsCurrent(bindingGeneration)) Receive(sender, reader); });
            boundMessaging = messaging;
            messaging.RegisterNamedMessageHandler(Protocol.Channel, handler); nextHello = 0;
        }
        /// <summary>
        /// Dispatches one queued packet. The host accepts hello and observe only from senders that
        /// own a scanned beetle. It enforces the lobby toggle, ignores inputs from an old car
        /// generation, and limits refill and reset requests to one per 2 seconds when drivers are
        /// allowed. Clients only trust packets from the server id.
        /// </summary>
        private void Handle(ulong sender, Packet p, float now) {
            if (network == null) return;
            if (network.IsHost) {
                if (p.Kind is PacketKind.Hello or PacketKind.Observe) { if (!actors.ContainsKey(sender)) return; peers[sender] = now; if (p.Kind == PacketKind.Observe) { Remove(sender); SendRoster(sender); return; } if (!lobby!.Value) { SendPacket(sender, new Packet(PacketKind.Rejected)); return; } EnsureCar(sender, p.Preset, now); SendRoster(sender); }
                else if (p.Kind == PacketKind.Leave) { Remove(sender); peers.Remove(sender); }
                else if (p.Kind == PacketKind.Input && cars.TryGetValue(sender, out AvatarLease? car)) { if (p.Generation != car.Generation) return; if (car.Commands.Accept(p.Inputs)) car.LastInputTime = now; }
                else if ((p.Kind == PacketKind.Refill || p.Kind == PacketKind.Reset) && lobby!.Value && allowDriverReset!.Value && cars.TryGetValue(sender, out AvatarLease? reset) && now - reset.LastResetTime >= 2f) { reset.LastResetTime = now; ResetCar(reset, p.Kind == PacketKind.Reset); }
            } else if (sender == NetworkManager.ServerClientId) { if (p.Kind == PacketKind.Rejected) { RemoveLocal(); status = "The host has not enabled Rocket Cars. Normal beetle control remains available."; } else HandleClientState(p, now); }
        }
        /// <summary>
        /// Creates the native world lazily and imports the arena colliders. On the host it also
        /// re-adds pads saved from an earlier world, treating flag bit 2 as a large pad. On failure
        /// the candidate world is disposed and world stays null.
        /// </summary>
        private void EnsureWorld() {
            if (world != null) return;
            PhysicsWorld candidate = new();
            try {
                int imported = ArenaImport.Import(candidate);
                world = candidate; accumulator = 0;
                if (network?.IsHost == true) foreach (PadState pad in savedPads) Native.Check(Native.rc_pad_add(world.Handle, pad.Position, (pad.Flags & 2u) == 0 ? 0 : 1));
                LoggerInstance.Msg($"Imported {imported} arena colliders into RocketSim.");
            } catch { world = null; candidate.Dispose(); throw; }
        }
        /// <summary>
        /// Host: gives the owner a car of the selected preset if possible. A preset change removes
        /// the old car but keeps the world and its state. An existing car of the right preset only
        /// has its hello time refreshed. A new car is refused when the car limit is reached or the
        /// beetle is holding a ball. It is restored from the switch stash when the stash is for the
        /// same beetle object, and otherwise starts at the beetle's position and yaw with 33 boost.
        /// </summary>
        private void EnsureCar(ulong owner, int selected, float now) {
            if (!actors.TryGetValue(owner, out BeetleActor? actor) || actor.RB == null) return;
            if (cars.TryGetValue(owner, out AvatarLease? existing) && existing.Preset != selected) Remove(owner, true);
            if (cars.TryGetValue(owner, out existing)) { existing.LastHelloTime = now; return; }
            if (cars.Count >= Protocol.MaximumCars) return;
            EnsureWorld();
            if (actor.BallHandling?.HeldBall != null) { status = "Release the held ball before switching to a car."; return; }
            // The stash entry is removed even when it belongs to a different beetle object, so it
            // is never used later.
            bool restored = switchedCars.Remove(owner, out var switched) && switched.Object == actor.NetworkObjectId;
            CarState state = restored ? switched.State : new CarState { Body = Units.Capture(actor.RB.position, Quaternion.Euler(0, actor.transform.eulerAngles.y, 0), actor.RB.linearVelocity, default), Boost = 33 };
            int nativeId = world!.AddCar(selected, actor.Team == TeamType.Blue ? 0 : 1, state);
            AvatarLease? attached = null;
            try {
                // The native car is reconciled at the current host tick, so its state is anchored
                // to the tick that later snapshots refer to.
                Native.Check(Native.rc_car_reconcile(world.Handle, nativeId, restored ? state : world.State(nativeId), tick));
                attached = new AvatarLease(actor, nativeId, selected, ++nextCarGeneration) { LastInputTime = now, LastHelloTime = now };
                attached.Apply(world.State(nativeId)); cars[owner] = attached;
                if (restored) attached.RecoveryPose = switched.Recovery;
            } catch { try { attached?.Dispose(); } finally { Native.rc_car_remove(world.Handle, nativeId); } throw; }
        }
        /// <summary>
        /// Converts fixed-update time into whole native ticks at 120 per second. At a 0.02 second
        /// fixed step, successive calls add 2.4 ticks and run 2, 2, 3, 2, 3 and so on. A backlog
        /// over 12 ticks is cut to 12 and the remainder is dropped. The host steps every car one
        /// tick at a time and publishes the results. A client steps only its predicted car and
        /// sends recent inputs.
        /// </summary>
        public override void OnFixedUpdate() {
            if (faulted || world == null || !AllowedMatch() || cars.Count == 0) return;
            try {
                accumulator += Time.fixedDeltaTime * 120f;
                int ticks = (int)accumulator; accumulator -= ticks;
                if (ticks < 1) return; if (ticks > 12) { accumulator = 0; ticks = 12; }
                // Balls and actors are mirrored before stepping, so the step collides with their
                // current Unity poses.
                SyncBalls();
                SyncActorProxies();
                float now = Time.unscaledTime;
                if (network!.IsHost) {
                    for (int i = 0; i < ticks; i++) {
                        foreach (KeyValuePair<ulong, AvatarLease> pair in cars) {
                            ulong owner = pair.Key; AvatarLease car = pair.Value;
                            // Input older than 0.35 seconds counts as released. The host's own car
                            // uses default controls, and remote cars get a stale flag that is
                            // passed to Commands.Step.
                            world.Input(car.NativeId, owner == network.LocalClientId ? (now - car.LastInputTime < 0.35f ? car.Input : default) : car.Commands.Step(now - car.LastInputTime < 0.35f));
                        }
                        world.Step(1, unlimited!.Value);
                    }
                    tick += (ulong)ticks;
                    foreach (AvatarLease car in cars.Values) {
                        CarState state = world.State(car.NativeId);
                        // A car that falls below the arena's lowest solid is respawned at its
                        // recovery pose, with a new generation and a cleared command queue.
                        if (ArenaRecovery.Needed(world.LowestSolid, state.Body.Position.Z)) {
                            CarState recovery = ArenaRecovery.Spawn(car.RecoveryPose);
                            Native.Check(Native.rc_car_reset(world.Handle, car.NativeId, recovery));
                            state = world.State(car.NativeId);
                            car.Generation = ++nextCarGeneration;
                            car.Commands.Clear();
                        }
                        car.Apply(state);
                    }
                    padVisuals.Sync(PadStates());
                    ApplyBallImpulses();
                    ApplyActorImpulses();
                    Broadcast(now);
                } else if (Local is AvatarLease mine && mine.NativeId > 0) {
                    // A new car generation after a host reset starts a fresh input sequence and
                    // discards old predictions.
                    if (inputGeneration != mine.Generation) { inputGeneration = mine.Generation; inputSequence = 0; prediction.Clear(); }
                    world.Input(mine.NativeId, input);
                    world.Step(ticks, remoteUnlimited);
                    mine.Apply(world.State(mine.NativeId));
                    predictedTick += (ulong)ticks;
                    prediction.Add(++inputSequence, input, ticks);
                    // Each input packet carries the latest 6 predicted inputs, so an unreliable
                    // datagram that is lost can be covered by the next one.
                    SendPacket(NetworkManager.ServerClientId, new Packet(PacketKind.Input, Generation: mine.Generation, Inputs: prediction.Recent(6)));
                    padVisuals.Sync(world.Pads());
                }
            } catch (Exception error) { Fault(error); }
        }
        /// <summary>
        /// Mirrors every spawned, free ball into the native world, and removes balls that are no
        /// longer present. Held balls and balls with a disabled collider are left out, so cars pass
        /// through them. The native position is the collider bounds center, not the rigidbody
        /// position.
        /// </summary>
        private void SyncBalls() {
            balls.Clear();
            foreach (DungBall ball in UnityEngine.Object.FindObjectsOfType<DungBall>()) {
                if (ball == null || !ball.IsSpawned || ball.RB == null || ball.Col == null || !ball.Col.enabled || ball.GetHandler() != null) continue;
                var collider = ball.Col.bounds;
                float radius = Mathf.Max(collider.extents.x, Mathf.Max(collider.extents.y, collider.extents.z)) * 100f;
                Body body = Units.Capture(ball.RB.position, ball.RB.rotation, ball.RB.linearVelocity, ball.RB.angularVelocity);
                body.Position = Units.ToRL(collider.center, 100f);
                Native.Check(Native.rc_ball_set(world!.Handle, ball.NetworkObjectId, body, radius));
                nativeBalls.Add(ball.NetworkObjectId); balls[ball.NetworkObjectId] = ball;
            }
            foreach (ulong stale in nativeBalls.Where(id => !balls.ContainsKey(id)).ToArray()) { Native.Check(Native.rc_ball_remove(world!.Handle, stale)); nativeBalls.Remove(stale); }
        }
        /// <summary>
        /// Host only. It applies each ball's native collision delta to its Unity rigidbody as added
        /// velocity and credits the touching car's beetle with the last touch. Deltas with squared
        /// size under 0.001 are skipped, and a non-finite force or a force above 20000 throws.
        /// </summary>
        private void ApplyBallImpulses() {
            foreach (KeyValuePair<ulong, DungBall> pair in balls) {
                ulong id = pair.Key; DungBall ball = pair.Value;
                Native.Check(Native.rc_ball_delta(world!.Handle, id, out F3 force, out F3 torque));
                if (force.LengthSquared < 0.001f && torque.LengthSquared < 0.001f) continue;
                if (!force.Finite || !torque.Finite || force.LengthSquared > 400000000f) throw new InvalidOperationException("Ball collision produced an invalid impulse.");
                // Keep impact recovery on the host authority and publish the result.
                if (!ball.IsOwner) ball.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
                // The ball is made non-kinematic so the added velocity actually moves it.
                ball.RB.isKinematic = false;
                ball.RB.linearVelocity += Units.ToUnity(force, 100f);
                ball.RB.angularVelocity += Units.ToUnity(torque, 1f);
                int contact = Native.rc_ball_touch(world!.Handle, id);
                // If the touch id matches no car, no touch is recorded.
                AvatarLease? touched = cars.Values.FirstOrDefault(car => car.NativeId == contact);
                if (touched != null) ball.TrySetLastTouchedPlayers(touched.Actor);
            }
        }
        private PadState[] PadStates() => world?.Pads() ?? Array.Empty<PadState>();
        /// <summary>
        /// Host only, while driving. A pad is placed where a ray cast from 2 units above the car,
        /// reaching 10 units down, hits level ground. A surface normal with a y component under
        /// 0.7, roughly steeper than 45 degrees, is refused.
        /// </summary>
        private void PlacePad(bool big) {
            if (network?.IsHost != true || world == null || Local is not AvatarLease car) { status = "Drive a car in your hosted custom lobby before placing boost pads."; return; }
            // A roster carries at most 64 pads; one more would fault every send of it.
            if (PadStates().Length >= 64) { status = "At most 64 boost pads can be placed."; return; }
            if (!Physics.Raycast(car.Actor.transform.position + Vector3.up * 2, Vector3.down, out RaycastHit hit, 10f, -1, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f) { status = "Place boost pads on a level ground surface."; return; }
            F3 placed = Units.ToRL(hit.point, 100f);
            Native.Check(Native.rc_pad_add(world.Handle, placed, big ? 1 : 0));
            padVisuals.Sync(PadStates());
        }
        /// <summary>
        /// Client only. It sends a control packet carrying the selected preset to the server.
        /// </summary>
        private void Send(PacketKind kind) {
            if (network == null || !network.IsListening || network.IsHost) return;
            SendPacket(NetworkManager.ServerClientId, new Packet(kind, preset!.Value));
        }
        /// <summary>
        /// Encodes a packet and sends it on the mod's named channel. Input and snapshot packets are
        /// sent unreliably and must fit the unreliable budget, or the send throws. Other packets
        /// are sent reliably and in sequence, with fragmentation above 1000 bytes.
        /// </summary>
        private unsafe void SendPacket(ulong to, Packet p) {
            if (network == null || !network.IsListening) return;
            byte[] bytes = Protocol.Encode(p);
            using FastBufferWriter writer = new FastBufferWriter(bytes.Length, Unity.Collections.Allocator.Temp);
            fixed (byte* source = bytes) writer.WriteBytesSafe(source, bytes.Length);
            if ((p.Kind == PacketKind.Input || p.Kind == PacketKind.Snapshot) && bytes.Length > Protocol.MaximumUnreliableBytes) throw new System.IO.InvalidDataException("Car datagram exceeds the transport budget.");
            NetworkDelivery delivery = p.Kind is PacketKind.Input or PacketKind.Snapshot ? NetworkDelivery.Unreliable : bytes.Length > 1000 ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.ReliableSequenced;
            network.CustomMessagingManager.SendNamedMessage(Protocol.Channel, to, writer, delivery);
        }
        /// <summary>
        /// The host resets its own car directly. A client can only ask, and the host applies the
        /// request only when driver resets are allowed.
        /// </summary>
        private void ResetLocal(bool upright) {
            AvatarLease? car = Local; if (car == null || world == null) { status = "Drive a car before using refill/reset."; return; }
            if (network?.IsHost != true) { Send(upright ? PacketKind.Reset : PacketKind.Refill); status = "Refill/reset requested. The host must allow driver resets."; return; }
            ResetCar(car, upright);
        }
        /// <summary>
        /// Refill sets boost to 100 and corrects the car in place, so there is no reset and no
        /// generation change. Upright also lifts the car 0.5 units, zeroes its velocity, keeps only
        /// the beetle's yaw and increases the generation, so queued inputs are rejected.
        /// </summary>
        private void ResetCar(AvatarLease car, bool upright) {
            if (world == null) return;
            CarState state = car.Last; state.Boost = 100;
            if (upright) { state.Body = Units.Capture(Units.ToUnity(state.Body.Position, 100f) + Vector3.up * 0.5f, Quaternion.Euler(0, car.Actor.transform.eulerAngles.y, 0), default, default); Native.Check(Native.rc_car_reset(world.Handle, car.NativeId, state)); car.Generation = ++nextCarGeneration; car.Commands.Clear(); }
            else Native.Check(Native.rc_car_correct(world.Handle, car.NativeId, state));
            car.Apply(world.State(car.NativeId));
        }
        /// <summary>
        /// Per frame on clients: remote cars are moved to their playback sample at the current
        /// time, and the local car re-applies its last predicted state. With no local car, pads
        /// show the roster's display state. The chase camera follows the local car and is disposed
        /// otherwise.
        /// </summary>
        public override void OnLateUpdate() {
            try {
                if (network?.IsHost == false) {
                    foreach (AvatarLease remote in cars.Values.Where(car => car.NativeId == 0)) remote.Apply(remote.Playback.Sample(Time.unscaledTime));
                    if (Local is AvatarLease mine) mine.Apply(mine.Last);
                    else if (remoteRoster.Current is RosterState passive && passive.Enabled) padVisuals.Sync(remoteRoster.DisplayPads(Time.time));
                }
                if (Local is AvatarLease drivenCar) camera.Update(drivenCar, cameraDistance!.Value, cameraHeight!.Value, cameraFov!.Value, ballCamera!.Value, mappedControls);
                else camera.Dispose();
            } catch (Exception error) { Fault(error); }
        }
        public override void OnGUI() {
            // A fallback button opens the menu when no menu presenter is installed.
            if (!MenuHub.HasPresenter && !MenuHub.IsOpen && GUI.Button(new Rect(14, Screen.height - 50, 150, 32), "Rocket Cars")) MenuHub.Open(Page);
            if (Local == null || MenuHub.IsOpen) return;
            DrawDrivingHud(Local);
            if (mappedControls.Scoreboard) DrawCarScoreboard();
        }
        private void RemoveLocal(bool keepWorld = false) { if (network != null) Remove(network.LocalClientId, keepWorld); }
        /// <summary>
        /// Releases one owner's car: native body, actor proxy, camera and prediction when it is the
        /// local car, and the lease itself. Each step runs through RestoreBatch, so one failure
        /// does not skip the rest, and the failures are rethrown at the end. On the host with
        /// keepWorld, the car's state is stashed for EnsureCar. Removing the last car without
        /// keepWorld saves the host's pads and disposes the world.
        /// </summary>
        private void Remove(ulong owner, bool keepWorld = false) {
            // A normal removal discards any preset-switch stash, so a later car starts from the
            // beetle and not from old state.
            if (!keepWorld) switchedCars.Remove(owner);
            if (!cars.Remove(owner, out AvatarLease? car)) return;
            if (keepWorld && network?.IsHost == true) switchedCars[owner] = (car.ObjectId, car.Last, car.RecoveryPose);
            RestoreBatch restore = new();
            if (car.NativeId > 0 && world != null) restore.Run(() => Native.Check(Native.rc_car_remove(world.Handle, car.NativeId)));
            if (nativeActors.Remove(car.ObjectId) && world != null) restore.Run(() => Native.Check(Native.rc_actor_remove(world.Handle, car.ObjectId)));
            contactActors.Remove(car.ObjectId);
            if (network != null && owner == network.LocalClientId) { restore.Run(camera.Dispose); prediction.Clear(); }
            restore.Run(car.Dispose);
            // world is set to null before the old world is disposed, so nothing uses a
            // half-disposed world if the dispose throws.
            if (cars.Count == 0 && !keepWorld) { if (network?.IsHost == true && world != null) restore.Run(() => savedPads = PadStates()); PhysicsWorld? oldWorld = world; world = null; restore.Run(() => oldWorld?.Dispose()); nativeBalls.Clear(); balls.Clear(); nativeActors.Clear(); contactActors.Clear(); accumulator = 0; restore.Run(padVisuals.Dispose); }
            restore.ThrowIfFailed();
        }
        /// <summary>
        /// Removes every car and always disposes the world, clearing every native mirror set, the
        /// switch stash and the prediction history. Failures are collected and rethrown after all
        /// steps have run.
        /// </summary>
        private void StopCars() { RestoreBatch restore = new(); foreach (ulong owner in cars.Keys.ToArray()) restore.Run(() => Remove(owner)); restore.Run(camera.Dispose); PhysicsWorld? oldWorld = world; world = null; restore.Run(() => oldWorld?.Dispose()); nativeBalls.Clear(); balls.Clear(); restore.Run(padVisuals.Dispose); accumulator = 0; nativeActors.Clear(); contactActors.Clear(); switchedCars.Clear(); prediction.Clear(); restore.ThrowIfFailed(); }
        /// <summary>
        /// connection.End runs first so the bound handler's generation check rejects late messages.
        /// The messaging handler is then unregistered, ignoring errors, and every connection-scoped
        /// value is reset to its start state, including ticks, rosters, timers, input and edges.
        /// </summary>
        private void Unbind() { connection.End(); CustomMessagingManager? oldMessaging = boundMessaging; boundMessaging = null; if (oldMessaging != null && handler != null) { try { oldMessaging.UnregisterNamedMessageHandler(Protocol.Channel); } catch {} } handler = null; RestoreBatch restore = new(); restore.Run(StopCars); savedPads = Array.Empty<PadState>(); peers.Clear(); inbox.Clear(); actors.Clear(); receivedSnapshot = false; lastRemoteTick = 0; tick = 0; hostRoster = null; hostRosterRevision = 0; remoteRoster.Clear(); inputGeneration = 0; nextCarGeneration = 0; nextSnapshot = nextVisuals = predictedTick = 0; nextScan = nextHello = lastSnapshot = 0; inputSequence = 0; input = default; remoteUnlimited = false; mappedControls = default; controlEdges.Clear(); restore.ThrowIfFailed(); }
        /// <summary>
        /// Latches the mod off, turns off both toggles, shows the error in the status text, and
        /// tries to restore the beetles. A restore failure is only logged, so the original error is
        /// still logged.
        /// </summary>
        private void Fault(Exception error) { faulted = true; lobby!.Value = false; drive!.Value = false; status = "Car mode stopped: " + error.Message; try { StopCars(); } catch (Exception restoreError) { LoggerInstance.Error("Restore failed: " + restoreError); } LoggerInstance.Error(error); }
        /// <summary>
        /// Pads are cleared, not saved, on scene unload, so they do not carry into the next arena.
        /// </summary>
        public override void OnSceneWasUnloaded(int buildIndex, string sceneName) { RestoreBatch restore = new(); restore.Run(StopCars); savedPads = Array.Empty<PadState>(); actors.Clear(); remoteRoster.Clear(); hostRoster = null; receivedSnapshot = false; restore.ThrowIfFailed(); }
        /// <summary>
        /// Unload undoes setup in reverse: messaging, registrations, visual and collision caches,
        /// and Harmony patches. Pending preferences are then written. Every step runs even if an
        /// earlier one fails.
        /// </summary>
        public override void OnDeinitializeMelon() {
            RestoreBatch restore = new();
            restore.Run(Unbind);
            foreach (IDisposable registration in registrations.AsEnumerable().Reverse()) restore.Run(registration.Dispose);
            registrations.Clear();
            restore.Run(CarVisual.Clear);
            restore.Run(CollisionBank.Clear);
            restore.Run(HarmonyInstance.UnpatchSelf);
            if (preferencesDirty) restore.Run(() => preferences!.SaveToFile(true));
            instance = null;
            restore.ThrowIfFailed();
        }

        /// <summary>
        /// Holds one action's keyboard and controller bindings. Each is kept both as preference
        /// text and as a parsed binding. The text is always the parsed binding's normalized form.
        /// </summary>
        private sealed class ActionBinding {
            internal readonly MelonPreferences_Entry<string> Keyboard;
            internal readonly MelonPreferences_Entry<string> Pad;
            private InputBinding keyboard;
            private InputBinding pad;

            internal ActionBinding(MelonPreferences_Entry<string> keyboardEntry, MelonPreferences_Entry<string> padEntry, string defaultKey, string defaultPad) {
                Keyboard = keyboardEntry;
                Pad = padEntry;
                // Unparseable stored text falls back to the default. The normalized result is then
                // written back to the preference.
                try { keyboard = InputBinding.Parse(Keyboard.Value, DrivingInput.CanonicalKeyboard); }
                catch (ArgumentException) { keyboard = InputBinding.Parse(defaultKey, DrivingInput.CanonicalKeyboard); }
                try { pad = InputBinding.Parse(Pad.Value, ControlCatalog.CanonicalPad); }
                catch (ArgumentException) { pad = InputBinding.Parse(defaultPad, ControlCatalog.CanonicalPad); }
                Keyboard.Value = keyboard.Text;
                Pad.Value = pad.Text;
            }

            /// <summary>
            /// Parses before storing. Invalid text throws ArgumentException and leaves both the
            /// preference and the parsed binding unchanged.
            /// </summary>
            internal void SetKeyboard(string value) {
                InputBinding parsed = InputBinding.Parse(value, DrivingInput.CanonicalKeyboard);
                Keyboard.Value = parsed.Text;
                keyboard = parsed;
            }

            internal void SetPad(string value) {
                InputBinding parsed = InputBinding.Parse(value, ControlCatalog.CanonicalPad);
                Pad.Value = parsed.Text;
                pad = parsed;
            }

            internal string PrimaryKeyboard => keyboard.PrimaryKeyboard;

            /// <summary>
            /// Replaces only the primary keyboard key and keeps the other alternatives, then saves
            /// through SetKeyboard.
            /// </summary>
            internal void SetPrimaryKeyboard(string value) => SetKeyboard(keyboard.ReplaceKeyboard(value, DrivingInput.CanonicalKeyboard).Text);

            /// <summary>
            /// Returns the stronger of the keyboard and controller levels. Before reading, it picks
            /// up preference text changed elsewhere. Valid new text is parsed and used. Invalid
            /// text is overwritten with the last good binding.
            /// </summary>
            internal float Read(float deadzone) {
                if (Keyboard.Value != keyboard.Text) {
                    try { SetKeyboard(Keyboard.Value); }
                    catch (ArgumentException) { Keyboard.Value = keyboard.Text; }
                }
                if (Pad.Value != pad.Text) {
                    try { SetPad(Pad.Value); }
                    catch (ArgumentException) { Pad.Value = pad.Text; }
                }
                return Math.Max(keyboard.Read(DrivingInput.KeyboardValue), pad.Read(token => DrivingInput.PadValue(token, deadzone)));
            }
        }
    }
}
