/*
 * Builds and animates car objects from .rcmesh models, per-model .materials.json specs and image
 * textures found under AssetDirectory. When a model file is absent, it draws primitive
 * placeholders instead. Create fetches the preset's native configuration, stores it for Update and
 * registers every material it makes under the root's instance ID. Meshes and textures are cached
 * and shared across cars. Update toggles the boost flame, sets wheel height from suspension and
 * rolls wheels by integrated forward speed. Release frees one car, and Clear destroys every cache.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace BeetleballRocketCars;

internal static class CarVisual
{
    /// <summary>
    /// Root folder for .rcmesh files, .materials.json files and the Textures subfolder. Set it
    /// before Create.
    /// </summary>
    internal static string AssetDirectory = "";
    /// <summary>
    /// Keyed by preset index. Key 6 holds the shared Dieci wheel mesh, which is one past the last
    /// preset. Entries live until Clear.
    /// </summary>
    static readonly Dictionary<int, (Mesh Mesh, ModelData Data)> cache = [];
    /// <summary>
    /// Keyed by root instance ID, so Release destroys exactly the materials made for that car.
    /// </summary>
    static readonly Dictionary<int, List<Material>> ownedMaterials = [];
    /// <summary>
    /// Last native config per preset, written by Create and read by Update.
    /// </summary>
    static readonly Dictionary<int, CarConfig> configurations = [];
    static readonly Dictionary<string, Texture2D> textures = [];
    /// <summary>
    /// Parsed specs per model name. The entry is an empty map when the JSON file is missing or is
    /// 64 KiB or larger.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, MaterialSpec>> specifications = [];
    /// <summary>
    /// Per car root: the last unscaledTime seen and the rolled distance accumulated so far.
    /// </summary>
    static readonly Dictionary<int, (float Time, double Position)> spins = [];
    /// <summary>
    /// The index is the preset number. It picks the .rcmesh file name and the object name, so a
    /// preset outside 0–5 throws.
    /// </summary>
    internal static readonly string[] Names = ["Octane", "Dominus", "Plank", "Breakout", "Hybrid", "Merc"];

    /// <summary>
    /// One JSON entry per submesh material. For the base colour, Glass takes priority over Team,
    /// and Team over plain white.
    /// </summary>
    sealed class MaterialSpec
    {
        public string? Texture { get; set; }
        public bool Team { get; set; }
        public bool Glass { get; set; }
        public float Metallic { get; set; }
        public float Smoothness { get; set; }
    }

    internal static bool HasModel(int preset)
        => File.Exists(Path.Combine(AssetDirectory, Names[preset] + ".rcmesh"));

    /// <summary>
    /// Returns the cached entry when present. Otherwise it builds a 32-bit-indexed mesh with one
    /// submesh per part, copying positions and UVs index by index, so UV must be at least as long
    /// as Vertices.
    /// </summary>
    static (Mesh Mesh, ModelData Data) LoadMesh(int key, string name)
    {
        if (cache.TryGetValue(key, out var cached)) return cached;
        var data = ModelData.Read(Path.Combine(AssetDirectory, name + ".rcmesh"));
        var mesh = new Mesh { name = "Rocket Cars " + name, indexFormat = IndexFormat.UInt32 };
        var vertices = new Il2CppStructArray<Vector3>(data.Vertices.Length);
        var uv = new Il2CppStructArray<Vector2>(data.Vertices.Length);
        for (var i = 0; i < data.Vertices.Length; i++)
        {
            var vertex = data.Vertices[i];
            vertices[i] = new(vertex.X, vertex.Y, vertex.Z);
            uv[i] = new(data.UV[i].U, data.UV[i].V);
        }
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.subMeshCount = data.Parts.Length;
        for (var part = 0; part < data.Parts.Length; part++)
            mesh.SetTriangles(new Il2CppStructArray<int>(data.Parts[part].Triangles), part);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return cache[key] = (mesh, data);
    }

    /// <summary>
    /// The native config is stored before building starts. The material list is registered before
    /// the first material exists, so the catch's Release frees whatever was already made.
    /// </summary>
    internal static GameObject Create(int preset, Color team)
    {
        Native.Check(Native.rc_config(preset, out var config));
        configurations[preset] = config;
        var root = new GameObject("Rocket Cars " + Names[preset]);
        var materials = new List<Material>();
        ownedMaterials[root.GetInstanceID()] = materials;
        try
        {
        if (HasModel(preset))
        {
            var mesh = LoadMesh(preset, Names[preset]);
            var filter = root.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh.Mesh;
            var renderer = root.AddComponent<MeshRenderer>();
            var materialsForModel = new Il2CppReferenceArray<Material>(mesh.Data.Parts.Length);
            for (var part = 0; part < materialsForModel.Length; part++)
            {
                var material = mesh.Data.Parts[part].Material.ToLowerInvariant();
                // Applies only when the model's spec file lacks this part. For example, a part
                // named "Body_Glass" lowers to "body_glass" and gets the dark tint, while
                // unmatched names take the team colour.
                var fallback = material.Contains("glass") ? new(0.025f, 0.04f, 0.07f) :
                    material.Contains("chrome") ? new Color(0.65f, 0.68f, 0.72f) :
                    material.Contains("trim") || material.Contains("rubber") || material.Contains("chassis") ? new Color(0.045f, 0.05f, 0.06f) : team;
                materialsForModel[part] = ModelMaterial(Names[preset], mesh.Data.Parts[part].Material, team, fallback);
                materials.Add(materialsForModel[part]);
            }
            renderer.sharedMaterials = materialsForModel;
        }
        else
        {
            // A box sized and offset from the native configuration stands in for the body.
            var placeholder = Piece(root, "Missing model placeholder", PrimitiveType.Cube, Units.ToUnity(config.Offset), Units.ToUnity(config.Size));
            var marker = Material(Color.white);
            materials.Add(marker);
            placeholder.GetComponent<Renderer>().sharedMaterial = marker;
        }
        // The tire material is created and owned even when Dieci wheels replace the cylinders.
        var tire = Material(new(0.025f, 0.025f, 0.03f));
        materials.Add(tire);
        var hasDieciWheel = File.Exists(Path.Combine(AssetDirectory, "Dieci.rcmesh"));
        Il2CppReferenceArray<Material>? dieciMaterials = null;
        (Mesh Mesh, ModelData Data) dieci = default;
        if (hasDieciWheel)
        {
            dieci = LoadMesh(6, "Dieci");
            dieciMaterials = new(dieci.Data.Parts.Length);
            for (var part = 0; part < dieciMaterials.Length; part++)
            {
                // Without a spec entry, part 0 falls back to grey and the other parts to tire
                // black.
                dieciMaterials[part] = ModelMaterial("Dieci", dieci.Data.Parts[part].Material, team, part == 0 ? new(0.38f, 0.4f, 0.43f) : new Color(0.025f, 0.025f, 0.03f));
                materials.Add(dieciMaterials[part]);
            }
        }
        for (var wheel = 0; wheel < 4; wheel++)
        {
            var front = wheel < 2;
            var local = front ? config.Front : config.Rear;
            // The native radius is divided by 100 here, as suspension is in Update.
            var radius = (front ? config.FrontRadius : config.RearRadius) / 100;
            // Fixed vertical drops per axle, with preset 1 using its own pair of values.
            var wheelDrop = front ? preset == 1 ? 0.3395f : 0.38755f : preset == 1 ? 0.3385f : 0.37055f;
            var mountPosition = Units.ToUnity(local);
            // Wheels 0 and 1 are front. Even indices sit on the +x side, and odd ones are mirrored
            // to −x.
            mountPosition.x *= wheel % 2 == 0 ? 1 : -1;
            mountPosition.y -= wheelDrop;
            if (hasDieciWheel)
            {
                var mount = new GameObject("Wheel " + wheel);
                mount.transform.SetParent(root.transform, false);
                mount.transform.localPosition = mountPosition;
                // The scale is radius divided by 0.1588901. For example, a radius of 0.3177802
                // gives a scale of exactly 2.
                mount.transform.localScale = Vector3.one * (radius / 0.1588901f);
                // Odd wheels are turned 180° about y. Update reapplies this turn whenever it
                // rewrites the rotation.
                mount.transform.localRotation = Quaternion.Euler(0, wheel % 2 == 0 ? 0 : 180, 0);
                mount.AddComponent<MeshFilter>().sharedMesh = dieci.Mesh;
                mount.AddComponent<MeshRenderer>().sharedMaterials = dieciMaterials!;
                continue;
            }
            var cylinder = Piece(root, "Wheel " + wheel, PrimitiveType.Cylinder, mountPosition, new(radius * 2, 0.055f, radius * 2));
            // Lays the cylinder on its side so its axis runs along x. Update reapplies this base
            // rotation.
            cylinder.transform.localRotation = Quaternion.Euler(0, 0, 90);
            cylinder.GetComponent<Renderer>().sharedMaterial = tire;
        }
        // Update finds this child by the name "Boost", just as it finds wheels by "Wheel n". It
        // starts hidden until flag bit 8 is set.
        var boost = Piece(root, "Boost", PrimitiveType.Cylinder, new(0, 0.12f, -0.7f), new(0.12f, 0.35f, 0.12f));
        boost.transform.localRotation = Quaternion.Euler(90, 0, 0);
        var flame = Material(new(1, 0.6f, 0.12f));
        materials.Add(flame);
        boost.GetComponent<Renderer>().sharedMaterial = flame;
        boost.SetActive(false);
        return root;
        }
        catch
        {
            // Destroys the partial root and its registered materials before rethrowing. Cached
            // meshes and textures stay.
            Release(root);
            throw;
        }
    }

    /// <summary>
    /// Tries URP Lit, then Standard, then Unlit/Color. The colour is written to whichever of
    /// _BaseColor or _Color the shader exposes.
    /// </summary>
    static Material Material(Color c)
    {
        var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
        if (shader == null)
            throw new InvalidOperationException("A car rendering shader is unavailable.");
        var material = new Material(shader);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", c);
        if (material.HasProperty("_Color")) material.color = c;
        return material;
    }

    /// <summary>
    /// Reads the model's spec file once per model name. A part with no entry gets a plain material
    /// in the fallback colour.
    /// </summary>
    static Material ModelMaterial(string model, string part, Color team, Color fallback)
    {
        if (!specifications.TryGetValue(model, out var specs))
        {
            var path = Path.Combine(AssetDirectory, model + ".materials.json");
            specs = File.Exists(path) && new FileInfo(path).Length < 65_536
                ? JsonSerializer.Deserialize<Dictionary<string, MaterialSpec>>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? []
                : [];
            specifications[model] = specs;
        }
        if (!specs.TryGetValue(part, out var spec)) return Material(fallback);
        // Spec colour: dark tint for glass, the team colour for team parts, otherwise white so a
        // texture shows unaltered.
        var material = Material(spec.Glass ? new(0.02f, 0.04f, 0.07f) : spec.Team ? team : Color.white);
        try
        {
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", Mathf.Clamp01(spec.Metallic));
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", Mathf.Clamp01(spec.Smoothness));
        if (!string.IsNullOrEmpty(spec.Texture))
        {
            // Rejects any value that contains a directory part.
            if (Path.GetFileName(spec.Texture) != spec.Texture)
                throw new InvalidDataException("Invalid car texture path.");
            if (!textures.TryGetValue(spec.Texture, out var texture))
            {
                var path = Path.Combine(AssetDirectory, "Textures", spec.Texture);
                if (!File.Exists(path) || new FileInfo(path).Length > 32L * 1024 * 1024)
                    throw new InvalidDataException("A required car texture is unavailable.");
                var bytes = File.ReadAllBytes(path);
                // Requires a fixed eight-byte header and at least 24 bytes, so width and height
                // can be read big-endian at offsets 16 and 20 before full decoding.
                if (bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual((ReadOnlySpan<byte>)[137, 80, 78, 71, 13, 10, 26, 10]))
                    throw new InvalidDataException("Invalid car texture.");
                var width = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4));
                var height = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4));
                // Dimensions outside 1–4096 are refused before LoadImage allocates anything.
                if (width is < 1 or > 4096 || height is < 1 or > 4096)
                    throw new InvalidDataException("Oversized car texture.");
                // A 2×2 mipmapped texture that LoadImage resizes to the decoded image.
                texture = new(2, 2, TextureFormat.RGBA32, true) { name = "Rocket Cars " + spec.Texture };
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    // A failed decode destroys the texture, so the cache never holds it.
                    UnityEngine.Object.Destroy(texture);
                    throw new InvalidDataException("Car texture could not be decoded.");
                }
                texture.anisoLevel = 4;
                // Cached by file name and shared across models and cars. It is freed only by
                // Clear, never by Release.
                textures[spec.Texture] = texture;
            }
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
        }
        return material;
        }
        catch
        {
            // The material is not yet in any owned list, so it is destroyed here before
            // rethrowing.
            UnityEngine.Object.Destroy(material);
            throw;
        }
    }

    internal static Material ColorMaterial(Color c) => Material(c);

    /// <summary>
    /// Creates a primitive with its collider removed. Because parenting does not keep world
    /// position, position and scale are local to parent.
    /// </summary>
    static GameObject Piece(GameObject parent, string name, PrimitiveType type, Vector3 position, Vector3 scale)
    {
        var piece = GameObject.CreatePrimitive(type);
        piece.name = name;
        piece.transform.SetParent(parent.transform, false);
        piece.transform.localPosition = position;
        piece.transform.localScale = scale;
        if (piece.GetComponent<Collider>() is { } collider)
            UnityEngine.Object.Destroy(collider);
        return piece;
    }

    internal static void Update(GameObject root, CarState state, int preset)
    {
        var boost = root.transform.Find("Boost");
        if (boost != null) boost.gameObject.SetActive((state.Flags & 8) != 0);
        // Wheel placement and spin need the config stored by Create. Without it, only the flame is
        // updated.
        if (!configurations.TryGetValue(preset, out var config)) return;
        var now = Time.unscaledTime;
        // A car's first call starts at distance 0 with no elapsed time.
        var previous = spins.GetValueOrDefault(root.GetInstanceID(), (now, 0));
        // Elapsed time is clamped to 0–0.1 s. For example, a 0.5 s gap at speed 1000 adds only 100
        // to the distance.
        var delta = Mathf.Clamp(now - previous.Time, 0, 0.1f);
        // Speed along the car's forward direction, which is negative when reversing and so spins
        // the wheels backwards.
        var speed = F3.Dot(state.Body.Velocity, state.Body.Forward);
        var position = previous.Position + speed * delta;
        spins[root.GetInstanceID()] = (now, position);
        for (var index = 0; index < 4; index++)
        {
            var wheel = root.transform.Find("Wheel " + index);
            if (wheel == null) continue;
            var mountPosition = Units.ToUnity(index < 2 ? config.Front : config.Rear);
            mountPosition.x *= index % 2 == 0 ? 1 : -1;
            // Suspension travel is divided by 100 and lowers the wheel from its mount.
            mountPosition.y -= state.Suspension.At(index) / 100;
            wheel.localPosition = mountPosition;
            var steer = Quaternion.Euler(0, state.Steering.At(index) * Mathf.Rad2Deg, 0);
            var radius = index < 2 ? config.FrontRadius : config.RearRadius;
            // Distance over radius is the roll angle in radians. For example, distance 314.16 with
            // radius 50 gives about 6.283 rad, 360°, which wraps to about 0.
            var angle = (float)(position / radius * Mathf.Rad2Deg % 360);
            // Compares against the cached key-6 mesh to pick the same base rotation that Create
            // applied.
            var dieci = wheel.GetComponent<MeshFilter>()?.sharedMesh == cache.GetValueOrDefault(6).Mesh;
            // Odd Dieci wheels roll with a negated angle to offset their 180° turn. Cylinders roll
            // about their own y axis after being laid on their side.
            wheel.localRotation = steer * (dieci ?
                Quaternion.Euler(0, index % 2 == 0 ? 0 : 180, 0) * Quaternion.AngleAxis(angle * (index % 2 == 0 ? 1 : -1), Vector3.right) :
                Quaternion.Euler(0, 0, 90) * Quaternion.AngleAxis(angle, Vector3.up));
        }
    }

    /// <summary>
    /// Drops the car's spin and material records, then destroys each material and finally the root.
    /// Shared meshes and textures stay cached.
    /// </summary>
    internal static void Release(GameObject root)
    {
        RestoreBatch restore = new();
        var id = root.GetInstanceID();
        spins.Remove(id);
        if (ownedMaterials.Remove(id, out var materials))
            foreach (var material in materials)
                restore.Run(() => { if (material != null) UnityEngine.Object.Destroy(material); });
        restore.Run(() => UnityEngine.Object.Destroy(root));
        restore.ThrowIfFailed();
    }

    /// <summary>
    /// Destroys every cached mesh and texture and every still-registered material, then empties all
    /// caches. Car GameObjects themselves are not destroyed here.
    /// </summary>
    internal static void Clear()
    {
        RestoreBatch restore = new();
        foreach (var mesh in cache.Values)
            restore.Run(() => { if (mesh.Mesh != null) UnityEngine.Object.Destroy(mesh.Mesh); });
        cache.Clear();
        configurations.Clear();
        specifications.Clear();
        spins.Clear();
        foreach (var texture in textures.Values)
            restore.Run(() => { if (texture != null) UnityEngine.Object.Destroy(texture); });
        textures.Clear();
        foreach (var materials in ownedMaterials.Values)
            foreach (var material in materials)
                restore.Run(() => { if (material != null) UnityEngine.Object.Destroy(material); });
        ownedMaterials.Clear();
        restore.ThrowIfFailed();
    }
}
