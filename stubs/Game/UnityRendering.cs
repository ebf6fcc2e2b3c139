// Stand-in for UnityEngine's rendering types (Mesh, Material, Shader, Texture2D, ImageConversion, MeshFilter, Renderer,
// MeshRenderer, Camera, CanvasGroup, PrimitiveType, TextureFormat, UnityEngine.Rendering.IndexFormat): not Unity;
// written from the mod's calls. Nothing is drawn: meshes keep their data and bounds, materials their properties.
using System.Buffers.Binary;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }
}

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad,
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public class Mesh : Object
    {
        Vector3[] points = [];
        Vector2[] uvs = [];
        readonly List<int[]> submeshes = [[]];

        public Il2CppStructArray<Vector3> vertices
        {
            get => (Vector3[])points.Clone();
            set
            {
                points = value.ToArray();
                RecalculateBounds();
            }
        }

        public Il2CppStructArray<Vector2> uv { get => (Vector2[])uvs.Clone(); set => uvs = value.ToArray(); }

        public int vertexCount => points.Length;

        public IndexFormat indexFormat { get; set; }

        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count > Math.Max(value, 0))
                    submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value)
                    submeshes.Add([]);
            }
        }

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= submeshes.Count)
                throw new ArgumentOutOfRangeException(nameof(submesh));
            var indices = triangles.ToArray();
            if (indices.Length % 3 != 0 || indices.Any(i => i < 0 || i >= points.Length))
                throw new ArgumentException("Triangle indices must come in threes and index existing vertices.");
            submeshes[submesh] = indices;
        }

        public Il2CppStructArray<int> GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();

        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (points.Length == 0)
            {
                bounds = default;
                return;
            }
            Bounds b = new(points[0], Vector3.zero);
            foreach (var p in points)
                b.Encapsulate(p);
            bounds = b;
        }

        static readonly Dictionary<PrimitiveType, Mesh> primitives = [];

        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var mesh) && mesh)
                return mesh;
            // Rows of (height, radius) turned around Y in 8 steps; the cube and plane are boxes.
            (float Y, float R)[] profile = type switch
            {
                PrimitiveType.Sphere => [(-0.5f, 0), (-0.35f, 0.357f), (0, 0.5f), (0.35f, 0.357f), (0.5f, 0)],
                PrimitiveType.Capsule => [(-1, 0), (-0.5f, 0.5f), (0.5f, 0.5f), (1, 0)],
                PrimitiveType.Cylinder => [(-1, 0), (-1, 0.5f), (1, 0.5f), (1, 0)],
                _ => [],
            };
            List<Vector3> v = [];
            List<int> t = [];
            if (profile.Length > 0)
            {
                foreach (var (y, r) in profile)
                    for (var k = 0; k < 8; k++)
                        v.Add(new(r * MathF.Cos(k * MathF.PI / 4), y, r * MathF.Sin(k * MathF.PI / 4)));
                for (var row = 0; row + 1 < profile.Length; row++)
                    for (var k = 0; k < 8; k++)
                    {
                        int a = row * 8 + k, b = row * 8 + (k + 1) % 8;
                        t.AddRange([a, a + 8, b, b, a + 8, b + 8]);
                    }
            }
            else
            {
                var (sx, sy, sz) = type == PrimitiveType.Cube ? (0.5f, 0.5f, 0.5f) : type == PrimitiveType.Plane ? (5f, 0f, 5f) : (0.5f, 0.5f, 0f);
                var flat = type != PrimitiveType.Cube;
                for (var c = 0; c < (flat ? 4 : 8); c++)
                    v.Add(new((c & 1) == 0 ? -sx : sx, type == PrimitiveType.Quad ? ((c & 2) == 0 ? -sy : sy) : (c & 4) == 0 ? -sy : sy, type == PrimitiveType.Quad ? 0 : (c & 2) == 0 ? -sz : sz));
                int[][] faces = flat ? [[0, 2, 3, 1]] : [[0, 1, 3, 2], [4, 6, 7, 5], [0, 4, 5, 1], [2, 3, 7, 6], [0, 2, 6, 4], [1, 5, 7, 3]];
                foreach (var f in faces)
                    t.AddRange([f[0], f[1], f[2], f[0], f[2], f[3]]);
            }
            mesh = new() { name = type.ToString(), vertices = v.ToArray() };
            mesh.SetTriangles(t.ToArray(), 0);
            return primitives[type] = mesh;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new()
        {
            ["Standard"] = new("Standard", ["_Color", "_MainTex", "_Metallic", "_Glossiness"]),
            ["Unlit/Color"] = new("Unlit/Color", ["_Color"]),
        };

        Shader(string name, string[] properties)
        {
            this.name = name;
            Properties = properties;
        }

        public IReadOnlyList<string> Properties { get; }

        /// <summary>Only "Standard" and "Unlit/Color" exist here (the built-in render pipeline); any other name gives null.</summary>
        public static Shader? Find(string name) => shaders.GetValueOrDefault(name);
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = [];

        static Material? fallback;

        internal static Material Default => fallback ??= new(Shader.Find("Standard")!) { name = "Default-Material" };

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Shader shader { get; }

        public bool HasProperty(string property) => shader.Properties.Contains(property);

        void Set(string property, object value)
        {
            if (HasProperty(property))
                values[property] = value;
        }

        public void SetColor(string property, Color value) => Set(property, value);

        public Color GetColor(string property) => values.TryGetValue(property, out var v) ? (Color)v : Color.white;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetFloat(string property, float value) => Set(property, value);

        public void SetTexture(string property, Texture? value) => Set(property, value!);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }

        public int height { get; internal set; }

        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
        }

        static Texture2D? white;

        public static Texture2D whiteTexture => white ? white! : white = new(4, 4) { name = "UnityWhite" };
    }

    public static class ImageConversion
    {
        static readonly byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];

        /// <summary>Accepts PNG only: the size comes from the IHDR header (big-endian at bytes 16..23); pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable = false)
        {
            var bytes = data.ToArray();
            if (bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual(signature))
                return false;
            var (w, h) = (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
            if (w < 1 || h < 1)
                return false;
            (tex.width, tex.height) = (w, h);
            return true;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }

        public Mesh? mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new(0);

        public Material? sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = value is null ? new(0) : new([value]);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
    }
}
