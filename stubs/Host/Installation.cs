// Part of BeetleballHost, the stand-in for the game executable with MelonLoader: the game installation under DIR, as
// the game, MelonLoader and the mod's arena extractor would leave it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace BeetleballHost;

internal static class Installation
{
    /// <summary>The arena's only mesh: an 80 x 80 quad at y = 0, its two triangles facing up (clockwise from above).</summary>
    internal const string FloorName = "ArenaFloor";
    internal static readonly Vector3[] FloorVertices = [new(-40, 0, -40), new(-40, 0, 40), new(40, 0, 40), new(40, 0, -40)];
    internal static readonly int[] FloorIndices = [0, 1, 2, 0, 2, 3];

    /// <summary>
    /// GameAssembly.dll gets fixed bytes, so its hash (which the collision bank is tied to) is the same on every run;
    /// an existing MelonPreferences.cfg is kept, and with --no-native the native library is not put back.
    /// </summary>
    internal static void Lay(string dir, bool native)
    {
        string source = AppContext.BaseDirectory, user = Path.Combine(dir, "UserData", "BeetleballRocketCars");
        Directory.CreateDirectory(Path.Combine(dir, "Mods"));
        Directory.CreateDirectory(Path.Combine(user, "Collision"));
        byte[] game = Encoding.ASCII.GetBytes("MZ BeetleballHost stand-in for GameAssembly.dll, build 1\n");
        File.WriteAllBytes(Path.Combine(dir, "GameAssembly.dll"), game);
        Place(Path.Combine(source, "mod", "BeetleballRocketCars.dll"), Path.Combine(dir, "Mods", "BeetleballRocketCars.dll"));
        if (native) Place(Path.Combine(source, "BeetleballRocketSim.dll"), Path.Combine(user, "Native", "BeetleballRocketSim.dll"));
        byte[] mesh = Rcmesh(FloorVertices, FloorIndices);
        string file = Convert.ToHexString(SHA256.HashData(mesh)).ToLowerInvariant() + ".rcmesh";
        File.WriteAllBytes(Path.Combine(user, "Collision", file), mesh);
        Bounds bounds = new(FloorVertices[0], Vector3.zero);
        foreach (Vector3 vertex in FloorVertices) bounds.Encapsulate(vertex);
        var manifest = new
        {
            GameAssemblySha256 = Convert.ToHexString(SHA256.HashData(game)),
            Entries = new[]
            {
                new { Name = FloorName, Vertices = FloorVertices.Length, Submeshes = 1, Center = Floats(bounds.center), Extent = Floats(bounds.extents), File = file }
            }
        };
        File.WriteAllText(Path.Combine(user, "Collision", "manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
    }

    static float[] Floats(Vector3 v) => [v.x, v.y, v.z];

    /// <summary>Copied beside the target and renamed over it, so a file another process has mapped is never rewritten in place.</summary>
    static void Place(string from, string to)
    {
        if (!File.Exists(from)) throw new FileNotFoundException("BeetleballHost was built without " + from, from);
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        string temporary = to + ".tmp" + Environment.ProcessId;
        File.Copy(from, temporary, true);
        File.Move(temporary, to, true);
    }

    /// <summary>The .rcmesh format: "RCM1", vertices, no UVs (collision needs none), one part with its indices.</summary>
    static byte[] Rcmesh(Vector3[] vertices, int[] indices)
    {
        MemoryStream stream = new();
        using (BinaryWriter writer = new(stream, Encoding.UTF8))
        {
            writer.Write("RCM1"u8);
            writer.Write(vertices.Length);
            foreach (Vector3 v in vertices)
            {
                writer.Write(v.x);
                writer.Write(v.y);
                writer.Write(v.z);
            }
            writer.Write(0);
            writer.Write(1);
            writer.Write("floor");
            writer.Write(indices.Length);
            foreach (int index in indices) writer.Write(index);
        }
        return stream.ToArray();
    }
}
