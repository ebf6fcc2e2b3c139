// Stand-in for the game executable with MelonLoader: not Beetleball, not MelonLoader. BeetleballHost lays out a game
// installation under --user-data DIR, builds the arena scene from the stand-ins in stubs/Game, loads the mod from
// DIR/Mods/ by its assembly's MelonInfo attribute as MelonLoader does, and runs 60 frames a second in real time with
// 50 Hz fixed steps, taking a player's actions on stdin: one command a line, answered on stdout and closed by a line
// `ok` or `error: reason` (see Commands.cs).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BeetleballHost;

internal sealed record Options(string UserData, int? HostPort, int? JoinPort, string Address, string? Name, bool Native, int Bots)
{
    internal const string Usage = "usage: BeetleballHost --user-data DIR [--host PORT | --join PORT] [--address ADDR] [--name NAME] [--bots N] [--no-native]";

    internal static Options? Parse(string[] args)
    {
        Dictionary<string, string> values = [];
        bool native = true;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--no-native") native = false;
            else if (args[i] is "--user-data" or "--host" or "--join" or "--address" or "--name" or "--bots" && i + 1 < args.Length) values[args[i]] = args[++i];
            else return null;
        }
        int? Number(string key, int max) => values.TryGetValue(key, out string? text) ? int.TryParse(text, out int n) && n >= 0 && n <= max ? n : throw new ArgumentException($"{key}: {text} is out of range") : null;
        if (!values.TryGetValue("--user-data", out string? dir) || values.ContainsKey("--host") && values.ContainsKey("--join")) return null;
        return new(Path.GetFullPath(dir), Number("--host", 65535), Number("--join", 65535), values.GetValueOrDefault("--address", "127.0.0.1"), values.GetValueOrDefault("--name"),
            native, Number("--bots", 16) ?? 0);
    }
}

internal static class Program
{
    internal static MelonMod Mod = null!;
    internal static Scene Scene = null!;
    internal static bool Quit;
    static readonly BlockingCollection<string?> input = [];

    internal static int Main(string[] args)
    {
        Options? options;
        try { options = Options.Parse(args); }
        catch (ArgumentException error) { Console.Error.WriteLine(error.Message); return 2; }
        if (options == null) { Console.Error.WriteLine(Options.Usage); return 2; }
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        Installation.Lay(options.UserData, options.Native);
        MelonLoader.Utils.MelonEnvironment.GameRootDirectory = options.UserData;
        MelonLoader.Utils.MelonEnvironment.UserDataDirectory = Path.Combine(options.UserData, "UserData");
        Screen.width = 1920;
        Screen.height = 1080;
        Time.fixedDeltaTime = 0.02f;
        Keyboard.current = new();
        Mouse.current = new();
        Gamepad.current = new();
        Mod = LoadMod(Path.Combine(options.UserData, "Mods", "BeetleballRocketCars.dll"));
        Safe("OnInitializeMelon", Mod.OnInitializeMelon);
        Scene = new(options);
        if (!Scene.Connect()) { Console.WriteLine("error: could not start the network session"); return 1; }
        new Thread(() =>
        {
            while (Console.ReadLine() is string line) input.Add(line);
            input.Add(null);
        }) { IsBackground = true }.Start();
        Console.WriteLine("ready");
        Run();
        return 0;
    }

    /// <summary>
    /// As MelonLoader: the assembly's MelonInfo names the MelonMod type. LoadFrom binds the mod's references to the
    /// Game and 0Harmony assemblies this process already holds, so the mod and the host share the stand-ins' statics.
    /// </summary>
    static MelonMod LoadMod(string path)
    {
        Assembly assembly = Assembly.LoadFrom(path);
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException($"{path} has no MelonInfo attribute.");
        Console.WriteLine($"[MelonLoader] Loading {info.Name} v{info.Version} by {info.Author} ({info.SystemType.FullName})");
        return (MelonMod)Activator.CreateInstance(info.SystemType)!;
    }

    /// <summary>An exception from the mod is printed; it never stops the host.</summary>
    internal static void Safe(string what, Action action)
    {
        try { action(); }
        catch (Exception error) { Console.WriteLine($"[Host] [ERROR] {what}: {error}"); }
    }

    static void Run()
    {
        Stopwatch clock = Stopwatch.StartNew();
        double last = 0, next = 0;
        float? waitUntil = null;
        while (!Quit)
        {
            while (waitUntil == null && !Quit && input.TryTake(out string? line))
            {
                if (line == null) line = "quit";
                if (line.Trim().Split(' ', 2) is ["wait", string seconds] && float.TryParse(seconds, out float s)) waitUntil = Time.time + s;
                else Commands.Run(line.Trim());
            }
            if (Quit) break;
            double now = clock.Elapsed.TotalSeconds;
            if (now < next)
            {
                Thread.Sleep(TimeSpan.FromSeconds(Math.Min(next - now, 0.005)));
                continue;
            }
            next = Math.Max(next + 1 / 60.0, now - 0.1);
            Scene.Frame((float)Math.Clamp(now - last, 0.001, 0.1));
            last = now;
            if (waitUntil != null && Time.time >= waitUntil - 0.0001f)
            {
                waitUntil = null;
                Console.WriteLine("ok");
            }
        }
    }
}
