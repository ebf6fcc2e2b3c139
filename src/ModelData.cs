using System.Text;
namespace BeetleballRocketCars;

/// <summary>
/// A mesh in the .rcmesh format of car models and collision bank assets, little-endian: "RCM1";
/// an int32 vertex count and X, Y, Z floats; an int32 UV count and U, V floats; an int32 part
/// count and per part a BinaryWriter string (the material), an int32 index count and the int32
/// indices.
/// </summary>
internal sealed class ModelData
{
    internal readonly record struct Vertex(float X, float Y, float Z);
    internal readonly record struct TexCoord(float U, float V);
    internal sealed record Part(string Material, int[] Triangles);

    internal Vertex[] Vertices { get; private init; } = [];
    internal TexCoord[] UV { get; private init; } = [];
    internal Part[] Parts { get; private init; } = [];

    /// <summary>
    /// Throws InvalidDataException for anything but a whole, self-consistent file, so a damaged
    /// asset never reaches Unity or the simulator. A car model (collision false) needs a UV for
    /// every vertex, because CarVisual.LoadMesh reads UV[i] for each; collision assets may carry
    /// none.
    /// </summary>
    internal static ModelData Read(string path, bool collision = false)
    {
        var bytes = File.ReadAllBytes(path);
        using var reader = new BinaryReader(new MemoryStream(bytes, false), Encoding.UTF8);
        try
        {
            if (bytes.Length < 4 || Encoding.ASCII.GetString(bytes, 0, 4) != "RCM1")
                throw new InvalidDataException("Not an RCM1 mesh: " + path);
            reader.BaseStream.Position = 4;
            var vertices = new Vertex[Count(reader, 12)];
            for (var i = 0; i < vertices.Length; i++)
                vertices[i] = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var uv = new TexCoord[Count(reader, 8)];
            for (var i = 0; i < uv.Length; i++) uv[i] = new(reader.ReadSingle(), reader.ReadSingle());
            // Each part takes at least a one-byte name length and its index count.
            var parts = new Part[Count(reader, 5)];
            for (var p = 0; p < parts.Length; p++)
            {
                var material = reader.ReadString();
                var indices = new int[Count(reader, 4)];
                if (indices.Length % 3 != 0) throw new InvalidDataException("Index count is not a multiple of 3.");
                for (var i = 0; i < indices.Length; i++)
                {
                    indices[i] = reader.ReadInt32();
                    if ((uint)indices[i] >= (uint)vertices.Length) throw new InvalidDataException("Index outside the vertices.");
                }
                parts[p] = new(material, indices);
            }
            if (reader.BaseStream.Position != bytes.Length) throw new InvalidDataException("Trailing bytes after the mesh.");
            if (!collision && uv.Length < vertices.Length) throw new InvalidDataException("A car model needs a UV for every vertex.");
            return new() { Vertices = vertices, UV = uv, Parts = parts };
        }
        // A short read, or a string length that is not a valid 7-bit encoding, is a damaged file.
        catch (Exception error) when (error is EndOfStreamException or FormatException)
        { throw new InvalidDataException("Truncated or malformed mesh: " + path, error); }
    }

    /// <summary>
    /// A count is checked against the bytes left before anything is allocated, so a corrupt count
    /// cannot ask for gigabytes.
    /// </summary>
    static int Count(BinaryReader reader, int size)
    {
        var count = reader.ReadInt32();
        var left = reader.BaseStream.Length - reader.BaseStream.Position;
        if (count < 0 || (long)count * size > left) throw new InvalidDataException("A count runs past the data.");
        return count;
    }
}
