// Stand-in for UnityEngine's physics queries and colliders (Collider, Box/Sphere/Capsule/MeshCollider, Physics.Raycast,
// RaycastHit, LayerMask, QueryTriggerInteraction): not Unity; written from the mod's calls. A collider's world bounds
// are the axis-aligned box around its transformed local shape, and Raycast hits those boxes (no exact shapes).
namespace UnityEngine;

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;

    public bool isTrigger { get; set; }

    public Rigidbody? attachedRigidbody => GetComponentsInParent<Rigidbody>(true).FirstOrDefault();

    /// <summary>The collider's box in its own transform's space.</summary>
    protected abstract Bounds LocalBounds { get; }

    public virtual Bounds bounds
    {
        get
        {
            var local = LocalBounds;
            Bounds world = new(transform.TransformPoint(local.center), Vector3.zero);
            for (var corner = 0; corner < 8; corner++)
            {
                var e = local.extents;
                world.Encapsulate(transform.TransformPoint(local.center + new Vector3((corner & 1) == 0 ? -e.x : e.x, (corner & 2) == 0 ? -e.y : e.y, (corner & 4) == 0 ? -e.z : e.z)));
            }
            return world;
        }
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }

    public Vector3 size { get; set; } = Vector3.one;

    protected override Bounds LocalBounds => new(center, size);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }

    public float radius { get; set; } = 0.5f;

    protected override Bounds LocalBounds => new(center, Vector3.one * (2 * radius));

    // A scaled sphere stays a sphere in Unity, with the radius scaled by the largest axis.
    public override Bounds bounds
    {
        get
        {
            var s = transform.lossyScale;
            var r = radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
            return new(transform.TransformPoint(center), Vector3.one * (2 * r));
        }
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }

    public float radius { get; set; } = 0.5f;

    public float height { get; set; } = 2;

    /// <summary>The axis of the capsule: 0 X, 1 Y, 2 Z.</summary>
    public int direction { get; set; } = 1;

    protected override Bounds LocalBounds
    {
        get
        {
            var size = Vector3.one * (2 * radius);
            size[direction] = MathF.Max(height, 2 * radius);
            return new(center, size);
        }
    }
}

public class MeshCollider : Collider
{
    public Mesh? sharedMesh { get; set; }

    protected override Bounds LocalBounds => sharedMesh?.bounds ?? default;
}

public enum QueryTriggerInteraction
{
    Ignore,
}

public struct LayerMask
{
    public int value { get; set; }

    public static implicit operator LayerMask(int value) => new() { value = value };
}

public struct RaycastHit
{
    public Vector3 point { get; set; }

    public Vector3 normal { get; set; }

    public float distance { get; set; }
}

public static class Physics
{
    /// <summary>
    /// The nearest enabled, non-trigger collider on an active GameObject, in the mask, hit by the ray within maxDistance,
    /// testing each collider's world bounds. A box that holds the origin is not hit, as Unity does not hit a collider
    /// from inside.
    /// </summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        var dir = direction.normalized;
        var best = maxDistance;
        var found = false;
        foreach (var collider in Object.FindObjectsOfType<Collider>())
        {
            if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0 || collider.isTrigger)
                continue;
            var b = collider.bounds;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            var axis = -1;
            for (var i = 0; i < 3 && enter <= exit; i++)
            {
                if (MathF.Abs(dir[i]) < 1e-9f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i])
                        exit = float.NegativeInfinity;
                    continue;
                }
                var (t0, t1) = ((b.min[i] - origin[i]) / dir[i], (b.max[i] - origin[i]) / dir[i]);
                if (t0 > t1)
                    (t0, t1) = (t1, t0);
                if (t0 > enter)
                    (enter, axis) = (t0, i);
                exit = MathF.Min(exit, t1);
            }
            if (axis < 0 || enter > exit || enter < 0 || enter > best)
                continue;
            var normal = Vector3.zero;
            normal[axis] = dir[axis] > 0 ? -1 : 1;
            best = enter;
            found = true;
            hitInfo = new() { point = origin + dir * enter, normal = normal, distance = enter };
        }
        return found;
    }
}
