using UnityEngine;
namespace BeetleballRocketCars;

/// <summary>
/// Copies the scene's static arena into a native world. The game's read-only meshes cannot be
/// read back under IL2CPP, so each collider's mesh comes from the local collision bank.
/// </summary>
internal static class ArenaImport
{
    /// <summary>
    /// Imports every enabled, active, solid MeshCollider that no rigidbody moves and returns how
    /// many. A collider the bank cannot resolve throws, and EnsureWorld disposes the world.
    /// </summary>
    internal static int Import(PhysicsWorld world)
    {
        var imported = 0;
        foreach (var collider in UnityEngine.Object.FindObjectsOfType<MeshCollider>())
        {
            if (collider == null || !collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy ||
                collider.sharedMesh is not Mesh mesh || collider.attachedRigidbody != null) continue;
            var data = CollisionBank.Resolve(mesh);
            // The bank holds the mesh in its own space; the collider's transform places it.
            var vertices = data.Vertices.Select(v => Units.ToRL(collider.transform.TransformPoint(new Vector3(v.X, v.Y, v.Z)), 100f)).ToArray();
            foreach (var part in data.Parts)
                if (part.Triangles.Length > 0) world.AddMesh(vertices, part.Triangles);
            imported++;
        }
        return imported;
    }
}
