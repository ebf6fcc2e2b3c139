/*
 * Tests for the model reader, the collision bank and the arena import, each run in a fresh
 * temporary game root. The constructor points MelonLoader's game root and CollisionBank.Directory
 * at that root before clearing the bank, so static bank state never carries over from another
 * test. Dispose clears the bank again before deleting the tree. Rcmesh builds model bytes, Asset
 * stores them under their hash, and Manifest records which files belong to a mesh, with the hash
 * the game assembly has at that moment.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace BeetleballRocketCars.Tests;

public class BridgeTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("rocketcars-bridge").FullName;
    readonly string bank;

    public BridgeTests()
    {
        Native.Load(Path.Combine(AppContext.BaseDirectory, "BeetleballRocketSim.dll"));
        bank = Directory.CreateDirectory(Path.Combine(root, "Collision")).FullName;
        // Only this file's hash matters. Manifest records it, so overwriting the file later makes
        // that record stale.
        File.WriteAllBytes(Path.Combine(root, "GameAssembly.dll"), [1, 2, 3]);
        MelonLoader.Utils.MelonEnvironment.GameRootDirectory = root;
        CollisionBank.Directory = bank;
        CollisionBank.Clear();
    }

    public void Dispose()
    {
        CollisionBank.Clear();
        Directory.Delete(root, true);
    }

    static readonly Vector3[] Quad = [new(-40, 0, -40), new(40, 0, -40), new(40, 0, 40), new(-40, 0, 40)];

    /// <summary>
    /// Writes the layout the reader expects, in order: the four-byte magic, a vertex count with
    /// three floats per vertex, and a UV count with two zero floats per UV. Then come a count of
    /// one, the length-prefixed string "floor" that Read returns as the single part's Material, and
    /// the index count and indices. The magic fills bytes 0 to 3, so byte 4 is the low byte of the
    /// vertex count.
    /// </summary>
    static byte[] Rcmesh(Vector3[] vertices, int uvs, params int[] indices)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RCM1"u8);
        writer.Write(vertices.Length);
        foreach (var v in vertices) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
        writer.Write(uvs);
        for (var i = 0; i < uvs * 2; i++) writer.Write(0f);
        writer.Write(1);
        writer.Write("floor");
        writer.Write(indices.Length);
        foreach (var index in indices) writer.Write(index);
        writer.Flush();
        return stream.ToArray();
    }

    string Asset(byte[] bytes, string? name = null)
    {
        // The default name is the uppercase hex SHA-256 of the content plus ".rcmesh". Passing a
        // name stores a file under a name that is not its hash.
        name ??= Convert.ToHexString(SHA256.HashData(bytes)) + ".rcmesh";
        File.WriteAllBytes(Path.Combine(bank, name), bytes);
        return name;
    }

    void Manifest(Mesh mesh, params string[] files) => File.WriteAllText(Path.Combine(bank, "manifest.json"), JsonSerializer.Serialize(new CollisionManifest
    {
        GameAssemblySha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, "GameAssembly.dll")))),
        Entries = files.Select(file => new CollisionEntry
        {
            Name = mesh.name, Vertices = mesh.vertexCount, Submeshes = mesh.subMeshCount, File = file,
            Center = [mesh.bounds.center.x, mesh.bounds.center.y, mesh.bounds.center.z],
            Extent = [mesh.bounds.extents.x, mesh.bounds.extents.y, mesh.bounds.extents.z]
        }).ToList()
    }));

    static Mesh Floor()
    {
        var mesh = new Mesh { name = "Arena floor", vertices = Quad };
        mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        return mesh;
    }

    string Read(byte[] bytes, bool collision = false)
    {
        var path = Path.Combine(root, "model.rcmesh");
        File.WriteAllBytes(path, bytes);
        // Assert.Single also fails the test when the file yields any number of parts other than
        // one.
        return Assert.Single(ModelData.Read(path, collision).Parts).Material;
    }

    [Fact]
    public void ModelDataReadsOnlyAWholeConsistentFile()
    {
        var good = Rcmesh(Quad, 4, 0, 1, 2, 0, 2, 3);
        Assert.Equal("floor", Read(good));
        var magic = (byte[])good.Clone(); magic[3] = (byte)'2';
        var count = (byte[])good.Clone(); count[4] = 200;
        // In order: the magic changed to RCM2, the vertex count raised to 200, index 4 past the
        // last of four vertices, two indices that make no triangle, one trailing byte, and 3 UVs
        // for 4 vertices.
        foreach (var bad in new[] { magic, count, Rcmesh(Quad, 4, 0, 1, 4), Rcmesh(Quad, 4, 0, 1), good.Append((byte)0).ToArray(), Rcmesh(Quad, 3, 0, 1, 2) })
            Assert.Throws<InvalidDataException>(() => Read(bad));
        // A collision asset needs no UVs.
        Assert.Equal("floor", Read(Rcmesh(Quad, 0, 0, 1, 2), true));
    }

    [Fact]
    public void CollisionBankResolvesOnlyItsOwnBuildsHashedAssetsAndUniqueMatches()
    {
        var mesh = Floor();
        var asset = Asset(Rcmesh(Quad, 0, 0, 1, 2));
        var other = Asset(Rcmesh(Quad, 0, 0, 2, 3));
        Manifest(mesh, asset);
        // The manifest still holds the earlier assembly's hash, so the next Resolve fails.
        File.WriteAllBytes(Path.Combine(root, "GameAssembly.dll"), [4, 5, 6]);
        Assert.Throws<InvalidOperationException>(() => CollisionBank.Resolve(mesh));
        // Rewritten with the current hash, but now two different files match the same mesh.
        Manifest(mesh, asset, other);
        Assert.Throws<InvalidOperationException>(() => CollisionBank.Resolve(mesh));
        CollisionBank.Clear();
        // Content whose hash is not its file name is refused as bad data rather than as a missing
        // match.
        Manifest(mesh, Asset(Rcmesh(Quad, 0, 0, 1, 2), new string('A', 64) + ".rcmesh"));
        Assert.Throws<InvalidDataException>(() => CollisionBank.Resolve(mesh));
        CollisionBank.Clear();
        // The same file listed twice counts as one unique match, and it yields the quad's four
        // vertices.
        Manifest(mesh, asset, asset);
        Assert.Equal(4, CollisionBank.Resolve(mesh).Vertices.Length);
        mesh.name = "Another mesh";
        Assert.Throws<InvalidOperationException>(() => CollisionBank.Resolve(mesh));
    }

    [Fact]
    public void ArenaImportBringsTheFloorIntoTheWorld()
    {
        var floor = new GameObject("Arena floor");
        floor.transform.position = new(0, -1, 0);
        var mesh = Floor();
        floor.AddComponent<MeshCollider>().sharedMesh = mesh;
        try
        {
            Manifest(mesh, Asset(Rcmesh(Quad, 0, 0, 2, 1, 0, 3, 2)));
            using PhysicsWorld world = new();
            Assert.Equal(1, ArenaImport.Import(world));
            // The floor sits at Unity y -1, and simulator units are Unity units times 100 (see
            // UnitsMapUnityAxesToTheSimulatorsAndBack), so the lowest solid is -100.
            Assert.Equal(-100, world.LowestSolid);
        }
        finally
        {
            // Destroyed even when an assert fails, so no later test imports this floor.
            UnityEngine.Object.Destroy(floor);
        }
    }
}
