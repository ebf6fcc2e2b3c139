using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeetleballRocketCars.Tests;

/// <summary>A player at a BeetleballHost process, which loads the mod as MelonLoader does, driven over stdin.</summary>
sealed class Player : IDisposable
{
    static int port = 20000 + Environment.ProcessId % 4000 * 10;
    static readonly string HostDll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Host/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "BeetleballHost.dll"));
    readonly Process process;
    readonly BlockingCollection<string> lines = [];
    internal readonly string UserData;
    internal readonly string[] Arguments;
    internal string Preferences => Path.Combine(UserData, "UserData", "MelonPreferences.cfg");

    internal static int Port() => Interlocked.Increment(ref port);

    internal Player(string? userData = null, params string[] arguments)
    {
        UserData = userData ?? Directory.CreateTempSubdirectory("rocketcars-player").FullName;
        Arguments = arguments;
        ProcessStartInfo start = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { HostDll, "--user-data", UserData }.Concat(arguments)) start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, line) => { if (line.Data != null) lines.Add(line.Data); };
        process.BeginOutputReadLine();
    }

    /// <summary>The command's answer, with the log lines printed since the last one; an error fails the test.</summary>
    internal string Do(string command)
    {
        var answer = Run(command);
        Assert.False(answer.StartsWith("error:"), command + " -> " + answer);
        return answer;
    }

    /// <summary>The answer's text, ending with its closing `ok` or `error: …` line; an exception from the mod fails the test.</summary>
    internal string Run(string command)
    {
        process.StandardInput.WriteLine(command);
        List<string> answer = [];
        while (lines.TryTake(out var line, TimeSpan.FromSeconds(60)))
        {
            // The host prints an exception that escapes the mod and carries on; a player would see the fault.
            Assert.False(line.StartsWith("[Host] [ERROR]"), line);
            if (line == "ok") return string.Join('\n', answer);
            answer.Add(line);
            if (line.StartsWith("error:")) return string.Join('\n', answer.Prepend(line));
        }
        throw new TimeoutException($"No answer to {command}: {string.Join('\n', answer)}");
    }

    internal string Wait(double seconds) => Do("wait " + seconds.ToString(CultureInfo.InvariantCulture));

    internal string State() => Do("state");

    /// <summary>The first `pos=(x, y, z)` (or another field) on the state line that starts so.</summary>
    internal static Vector3 Vector(string text, string line, string field = "pos")
    {
        var match = Regex.Match(text, $@"^{Regex.Escape(line)}.*?{field}=\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)", RegexOptions.Multiline);
        Assert.True(match.Success, $"no {line} {field} in\n{text}");
        float F(int group) => float.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
        return new(F(1), F(2), F(3));
    }

    internal static float Number(string text, string pattern) =>
        float.Parse(Regex.Match(text, pattern + @"([-\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>Hosts a custom lobby with cars enabled and drives; returns the host once the car stands at the beetle.</summary>
    internal static Player Driving(string? userData = null, params string[] extra)
    {
        var host = new Player(userData, ["--host", Port().ToString(), .. extra]);
        host.Wait(0.5);
        host.Do("set lobby on");
        host.Do("set drive on");
        host.Wait(1);
        return host;
    }

    internal void Signal(string signal) => Process.Start("kill", $"-{signal} {process.Id}")!.WaitForExit();

    /// <summary>Quits as a player would and returns what the host printed at the end.</summary>
    internal string Quit()
    {
        var answer = Do("quit");
        Assert.True(process.WaitForExit(10000));
        return answer;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}
