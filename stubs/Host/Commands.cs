// Part of BeetleballHost, the stand-in for the game executable with MelonLoader: a player's actions, one command a
// line on stdin, run on the main thread between frames. Each prints its answer, then `ok` or `error: reason`.
using System.Globalization;
using BeetleballMenus;
using HarmonyLib;
using Il2Cpp;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Object = UnityEngine.Object;

namespace BeetleballHost;

internal static class Commands
{
    static Scene Scene => Program.Scene;

    internal static void Run(string line)
    {
        if (line.Length == 0) return;
        string[] words = line.Split(' ', 2, StringSplitOptions.TrimEntries);
        string rest = words.Length > 1 ? words[1] : "";
        string? error;
        try
        {
            error = words[0] switch
            {
                "menu" => Menu(),
                "set" => Item(rest, out string value) is MenuItem item ? item.Set(value) : $"no menu item {Head(rest)}",
                "press" => Item(rest, out _) is MenuItem button ? button.Press() : $"no menu item {rest}",
                "open" => MenuHub.Open(rest) ? null : $"no menu page {rest}",
                "close" => Do(MenuHub.Close),
                "click" => Do(() => GUI.PendingClicks.Add(rest)),
                "bindings" => Bindings(),
                "bind" => BindingHub.Bindings.FirstOrDefault(b => b.Id == Head(rest)) is ModBinding binding ? binding.Apply(Tail(rest)) : $"no binding {Head(rest)}",
                "key" => Key(Head(rest), Tail(rest)),
                "pad" => Pad(Head(rest), Tail(rest)),
                "typing" => rest is "on" or "off" ? Do(() => GUIUtility.keyboardControl = rest == "on" ? 1 : 0) : "usage: typing on|off",
                "state" => State(),
                "gui" => Do(() => GUI.Drawn.ForEach(Console.WriteLine)),
                "match" => Enum.TryParse(rest, true, out GameState.State state) && !char.IsDigit(rest.FirstOrDefault()) ? Do(() => GameState.CurrentState = state) : "usage: match lobby|playing|ended",
                "actor-reset" => Scene.Local is BeetleActor local && local != null ? Do(local.ResetToInitialState) : "no local beetle",
                "leave" => Do(Scene.Network.Shutdown),
                "unload" => Unload(),
                "quit" => Quit(),
                "wait" => "usage: wait SECONDS",
                _ => $"unknown command {words[0]}"
            };
        }
        catch (Exception failure)
        {
            error = failure.Message;
        }
        Console.WriteLine(error == null ? "ok" : "error: " + error.ReplaceLineEndings(" "));
    }

    static string? Do(Action action)
    {
        action();
        return null;
    }

    static string Head(string text) => text.Split(' ', 2)[0];

    static string Tail(string text) => text.Split(' ', 2) is [_, string tail] ? tail.Trim() : "";

    static string F(float f) => f.ToString("F2", CultureInfo.InvariantCulture);

    static string V(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";

    static string B(bool b) => b ? "true" : "false";

    /// <summary>The first item with that id, searching the pages in order; the value is the rest of the line.</summary>
    static MenuItem? Item(string text, out string value)
    {
        value = Tail(text);
        string id = Head(text);
        return MenuHub.Pages.SelectMany(page => page.Items).FirstOrDefault(item => item.Id == id);
    }

    static string? Menu()
    {
        Console.WriteLine($"open page={MenuHub.OpenPage ?? "none"}");
        foreach (MenuDefinition page in MenuHub.Pages)
        {
            Console.WriteLine($"page {page.Id} title=\"{page.Title}\"");
            foreach (MenuItem item in page.Items)
            {
                string extra = item.Kind switch
                {
                    MenuItemKind.Choice => " options=" + string.Join('|', item.Options),
                    MenuItemKind.Slider => $" range={F(item.Min)}..{F(item.Max)}",
                    _ => ""
                };
                Console.WriteLine($"item {item.Id} kind={item.Kind.ToString().ToLowerInvariant()} enabled={B(item.IsEnabled)}{extra} label=\"{item.Caption}\" value={item.Value.ReplaceLineEndings(" ")}");
            }
        }
        foreach (ModDefinition mod in ModHub.Mods) Console.WriteLine($"mod {mod.Id} menu={mod.MenuId ?? "none"} name=\"{mod.Name}\"");
        return null;
    }

    static string? Bindings()
    {
        foreach (ModBinding binding in BindingHub.Bindings)
            Console.WriteLine($"binding {binding.Id} available={B(binding.Available?.Invoke() ?? true)} mod=\"{binding.Mod}\" label=\"{binding.Label}\" value={binding.Value}");
        return null;
    }

    /// <summary>Keys by the Key enum's names, mouse buttons as MouseLeft, MouseRight, MouseMiddle, MouseBack, MouseForward.</summary>
    static string? Key(string name, string action)
    {
        if (action is not ("down" or "up")) return "usage: key NAME down|up";
        Mouse mouse = Mouse.current!;
        ButtonControl? control = name switch
        {
            "MouseLeft" => mouse.leftButton,
            "MouseRight" => mouse.rightButton,
            "MouseMiddle" => mouse.middleButton,
            "MouseBack" => mouse.backButton,
            "MouseForward" => mouse.forwardButton,
            _ => Enum.GetNames<Key>().FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase) && k != "None") is string key ? Keyboard.current![Enum.Parse<Key>(key)] : null
        };
        if (control == null) return $"unknown key {name}";
        control.Set(action == "down" ? 1 : 0);
        return null;
    }

    /// <summary>The binding names of ControlCatalog.PadTokens; a stick direction sets that stick's axis to plus or minus the value.</summary>
    static string? Pad(string name, string text)
    {
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return "usage: pad CONTROL VALUE";
        Gamepad pad = Gamepad.current!;
        AxisControl? control = name switch
        {
            "ButtonSouth" => pad.buttonSouth,
            "ButtonEast" => pad.buttonEast,
            "ButtonWest" => pad.buttonWest,
            "ButtonNorth" => pad.buttonNorth,
            "LeftShoulder" => pad.leftShoulder,
            "RightShoulder" => pad.rightShoulder,
            "LeftTrigger" => pad.leftTrigger,
            "RightTrigger" => pad.rightTrigger,
            "LeftStickPress" => pad.leftStickButton,
            "RightStickPress" => pad.rightStickButton,
            "Start" => pad.startButton,
            "Select" => pad.selectButton,
            "DpadUp" => pad.dpad.up,
            "DpadDown" => pad.dpad.down,
            "DpadLeft" => pad.dpad.left,
            "DpadRight" => pad.dpad.right,
            "LeftStickUp" or "LeftStickDown" => pad.leftStick.y,
            "LeftStickLeft" or "LeftStickRight" => pad.leftStick.x,
            "RightStickUp" or "RightStickDown" => pad.rightStick.y,
            "RightStickLeft" or "RightStickRight" => pad.rightStick.x,
            _ => null
        };
        if (control == null) return $"unknown pad control {name}";
        float sign = name.Contains("Stick") && (name.EndsWith("Down") || name.EndsWith("Left")) ? -1 : 1;
        control.Set(value * sign);
        return null;
    }

    static string? State()
    {
        string status = MenuHub.Pages.SelectMany(page => page.Items).FirstOrDefault(item => item.Id == "status")?.Value ?? "(no status)";
        Console.WriteLine("status: " + status.ReplaceLineEndings(" "));
        Console.WriteLine($"session listening={B(Scene.Network.IsListening)} host={B(Scene.Network.IsHost)} client={Scene.Network.LocalClientId} players={string.Join(',', Scene.Network.ConnectedClientsIds)}");
        Actors();
        foreach (GameObject go in GameObject.All.Where(g => g.name.StartsWith("Rocket Cars ", StringComparison.Ordinal)).ToArray())
        {
            if (go.name == "Rocket Cars boost pad")
                Console.WriteLine($"pad pos={V(go.transform.position)} scale={V(go.transform.localScale)} light={(go.transform.Find("Boost pickup") is Transform light && light.gameObject.activeSelf ? "on" : "off")}");
            else
                Console.WriteLine($"car name={go.name} pos={V(go.transform.position)} rot={V(go.transform.eulerAngles)}");
        }
        if (Scene.Ball is DungBall ball && ball != null)
            Console.WriteLine($"ball pos={V(ball.transform.position)} vel={V(ball.RB.linearVelocity)} owner={ball.OwnerClientId} toucher={(ball.LastTouched is BeetleActor t && t != null ? t.OwnerClientId.ToString() : "none")}");
        if (Scene.Pause is PauseMenu pause && pause != null) Console.WriteLine($"pause open={B(pause.IsOpen)}");
        return null;
    }

    /// <summary>The beetles and the camera: what the mod must hand back.</summary>
    static void Actors()
    {
        foreach (BeetleActor beetle in Scene.Beetles)
        {
            bool shown = beetle.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled);
            bool solid = beetle.GetComponentsInChildren<Collider>(true).Any(c => c.enabled);
            Console.WriteLine($"beetle owner={beetle.OwnerClientId} id={beetle.NetworkObjectId} pos={V(beetle.transform.position)} kinematic={B(beetle.RB.isKinematic)} renderers={(shown ? "on" : "off")} colliders={(solid ? "on" : "off")}");
        }
        if (Scene.Camera is PlayerCamera camera && camera != null && camera.Cam != null)
            Console.WriteLine($"camera pos={V(camera.Cam.transform.position)} rot={V(camera.Cam.transform.eulerAngles)} fov={F(camera.Cam.fieldOfView)} game={B(camera.enabled)}");
    }

    /// <summary>The mod hears of the unload first, so it can give the beetles and the camera back; they are printed, then destroyed.</summary>
    static string? Unload()
    {
        // MelonLoader reports an unload from Unity's sceneUnloaded event, after the scene's
        // objects are gone, with the scene's real build index and name; here the index 1 and the
        // name Arena are fixed.
        Program.Safe("OnSceneWasUnloaded", () => Program.Mod.OnSceneWasUnloaded(1, "Arena"));
        Actors();
        Scene.Unload();
        return null;
    }

    /// <summary>OnDeinitializeMelon, then what it left: the beetles, the camera and the number of methods still patched.</summary>
    static string? Quit()
    {
        Program.Safe("OnDeinitializeMelon", Program.Mod.OnDeinitializeMelon);
        Actors();
        Console.WriteLine($"patches={Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m) is { } p && p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count + p.Finalizers.Count > 0)}");
        Scene.Network.Shutdown();
        Program.Quit = true;
        return null;
    }
}
