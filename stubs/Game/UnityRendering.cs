// Stand-in for UnityEngine's rendering types (Mesh, Material, Shader, Texture2D, ImageConversion, MeshFilter, Renderer,
// MeshRenderer, Camera, CanvasGroup, PrimitiveType, TextureFormat, UnityEngine.Rendering.IndexFormat): not Unity;
// written from the mod's calls. Nothing is drawn: meshes keep their vertices and bounds, materials their shader.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt32,
    }
}

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Cylinder,
        Cube,
    }

    public enum TextureFormat
    {
        RGBA32,
    }

    public class Mesh : Object
    {
        Vector3[] points = [];

        public Il2CppStructArray<Vector3> vertices
        {
            get => (Vector3[])points.Clone();
            set
            {
                points = value.ToArray();
                RecalculateBounds();
            }
        }

        public Il2CppStructArray<Vector2> uv { get; set; } = new(0);

        public int vertexCount => points.Length;

        public IndexFormat indexFormat { get; set; }

        public Bounds bounds { get; set; }

        public int subMeshCount { get; set; } = 1;

        /// <summary>Triangles are not kept: nothing reads them back.</summary>
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh) { }

        /// <summary>
        /// Does nothing in this stub, whereas Unity computes vertex normals from the triangles.
        /// </summary>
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
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new()
        {
            ["Standard"] = new("Standard", ["_Color", "_MainTex", "_Metallic"]),
        };

        Shader(string name, string[] properties)
        {
            this.name = name;
            Properties = properties;
        }

        public IReadOnlyList<string> Properties { get; }

        /// <summary>Only "Standard" exists here (the built-in render pipeline); any other name gives null.</summary>
        public static Shader? Find(string name) => shaders.GetValueOrDefault(name);
    }

    /// <summary>Knows its shader's properties; the values set are not kept, since nothing reads them back.</summary>
    public class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }

        public bool HasProperty(string property) => shader.Properties.Contains(property);

        public void SetColor(string property, Color value) { }

        /// <summary>
        /// Kept apart from the shader here, whereas in Unity this reads and writes the material's
        /// main colour property, the same value SetColor("_Color") sets.
        /// </summary>
        public Color color { get; set; }

        public void SetFloat(string property, float value) { }

        public void SetTexture(string property, Texture? value) { }
    }

    public class Texture : Object
    {
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip-chain arguments are ignored in this stub, whereas Unity allocates the
        /// texture with them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => (this.width, this.height) = (width, height);

        public int width { get; internal set; }

        public int height { get; internal set; }

        static Texture2D? white;

        public static Texture2D whiteTexture => white ? white! : white = new(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
    }

    public static class ImageConversion
    {
        static readonly byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];

        /// <summary>Accepts PNG only, by its signature, and takes the size from its header; pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable = false)
        {
            byte[] bytes = data.ToArray();
            // Unity's LoadImage also decodes JPG and fills the pixels; this stub returns false for
            // anything but a PNG header.
            if (bytes.Length < 24 || !bytes.AsSpan().StartsWith(signature)) return false;
            (tex.width, tex.height) = (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
            return true;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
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
