/*
 * Maps a live arena Mesh to collision data kept in a local bank on disk. manifest.json is read
 * once and accepted only if its SHA-256 for GameAssembly.dll matches the installed file. Each mesh
 * must then match exactly one asset by name, vertex and submesh counts, and bounds within a
 * tolerance. Asset files are named by their own SHA-256, which is checked on first load; results
 * stay cached until Clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace BeetleballRocketCars;

internal sealed class CollisionManifest
{
    public string GameAssemblySha256 { get; set; } = "";
    public List<CollisionEntry> Entries { get; set; } = [];
}

internal sealed class CollisionEntry
{
    public string Name { get; set; } = "";
    public int Vertices { get; set; }
    public int Submeshes { get; set; }
    public float[] Center { get; set; } = [];
    public float[] Extent { get; set; } = [];
    public string File { get; set; } = "";
}

internal static class CollisionBank
{
    internal static string Directory = "";
    static CollisionManifest? manifest;
    static readonly Dictionary<string, ModelData> cache = [];

    internal static ModelData Resolve(Mesh mesh)
    {
        if (manifest == null)
        {
            var path = Path.Combine(Directory, "manifest.json");
            if (!File.Exists(path)) throw new InvalidOperationException("The local collision bank is missing. Run the arena extractor for this installation.");
            manifest = JsonSerializer.Deserialize<CollisionManifest>(File.ReadAllText(path)) ?? throw new InvalidDataException("Invalid collision manifest.");
            using var game = File.OpenRead(Path.Combine(MelonLoader.Utils.MelonEnvironment.GameRootDirectory, "GameAssembly.dll"));
            using var sha = System.Security.Cryptography.SHA256.Create();
            // On a mismatch manifest is reset to null, so a later call reloads and rechecks it.
            if (!Convert.ToHexString(sha.ComputeHash(game)).Equals(manifest.GameAssemblySha256, StringComparison.OrdinalIgnoreCase))
            { manifest = null; throw new InvalidOperationException("The collision bank targets another Beetleball build. Regenerate it."); }
        }
        var bounds = mesh.bounds;
        // Distinct lets several entries naming one file count as a single match.
        var files = manifest.Entries.Where(e => e.Name == mesh.name && e.Vertices == mesh.vertexCount && e.Submeshes == mesh.subMeshCount && Matches(e.Center, bounds.center) && Matches(e.Extent, bounds.extents)).Select(e => e.File).Distinct().ToArray();
        if (files.Length != 1) throw new InvalidOperationException($"Cannot resolve arena mesh {mesh.name} ({files.Length} matches).");
        var name = files[0];
        // A valid name is the file's 64 hex-digit SHA-256 plus ".rcmesh", 71 characters, and must
        // equal its own file name with no directory part.
        if (name.Length != 71 || name != Path.GetFileName(name) || !name.EndsWith(".rcmesh", StringComparison.Ordinal)) throw new InvalidDataException("Invalid collision asset name.");
        if (!cache.TryGetValue(name, out var data))
        {
            var path = Path.Combine(Directory, name);
            using var stream = File.OpenRead(path);
            using var sha = System.Security.Cryptography.SHA256.Create();
            if (!Convert.ToHexString(sha.ComputeHash(stream)).Equals(name[..64], StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Collision bank asset hash mismatch.");
            cache[name] = data = ModelData.Read(path, true);
        }
        return data;
    }
    internal static void Clear() { cache.Clear(); manifest = null; }

    /// <summary>
    /// The tolerance is relative with a floor: for b.x = 250 a component may differ by 0.0025,
    /// while near zero the 0.0001 floor applies.
    /// </summary>
    internal static bool Matches(float[] v, Vector3 b) => v.Length == 3
        && MathF.Abs(v[0] - b.x) < MathF.Max(0.0001f, MathF.Abs(b.x) * 0.00001f)
        && MathF.Abs(v[1] - b.y) < MathF.Max(0.0001f, MathF.Abs(b.y) * 0.00001f)
        && MathF.Abs(v[2] - b.z) < MathF.Max(0.0001f, MathF.Abs(b.z) * 0.00001f);
}
