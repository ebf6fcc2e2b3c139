// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform,
// Rigidbody): not Unity; written from the mod's calls. A live registry of GameObjects backs FindObjectsOfType; the
// host enumerates it through GameObject.All (and a GameObject's Components list). Destroy takes effect at once (Unity
// defers it to the frame's end): the object leaves the registry and compares equal to null. Transforms form a real
// hierarchy.
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    static int nextId;
    readonly int id = Interlocked.Increment(ref nextId);
    string objectName = "";

    public bool IsDestroyed { get; internal set; }

    public virtual string name { get => objectName; set => objectName = value; }

    public int GetInstanceID() => id;

    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

    public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    public static void Destroy(Object? target)
    {
        if (target is null || target.IsDestroyed)
            return;
        if (target is GameObject g)
            g.DestroyTree();
        else if (target is Component c)
        {
            c.gameObject.Components.Remove(c);
            c.IsDestroyed = true;
        }
        else
            target.IsDestroyed = true;
    }

    static bool Alive(Object? o) => o is not null && !o.IsDestroyed;

    public static bool operator ==(Object? a, Object? b) => ReferenceEquals(a, b) || !Alive(a) && !Alive(b);

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public static implicit operator bool(Object? o) => Alive(o);

    // Reference identity (and null for a destroyed object), so hashing by instance id stays consistent.
    public override bool Equals(object? other) => ReferenceEquals(this, other) || other is null && !Alive(this);

    public override int GetHashCode() => id;
}

public class GameObject : Object
{
    static readonly List<GameObject> live = [];

    /// <summary>Every GameObject not yet destroyed, in creation order (the host enumerates the scene through it).</summary>
    public static IReadOnlyList<GameObject> All => live;

    public readonly List<Component> Components = [];

    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
        live.Add(this);
    }

    public Transform transform => (Transform)Components[0];

    public int layer { get; set; }

    public bool activeSelf { get; private set; } = true;

    public bool activeInHierarchy => activeSelf && !IsDestroyed && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

    /// <summary>
    /// In Unity this also runs OnEnable or OnDisable on the behaviours of the object and its
    /// children; here it only sets activeSelf.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    T Attach<T>(T component) where T : Component
    {
        component.owner = this;
        Components.Add(component);
        return component;
    }

    /// <summary>A primitive with Unity's collider sizes: a unit cube, a cylinder of height 2 (with a capsule collider, as
    /// in Unity). Its mesh holds no geometry: nothing reads it back.</summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        GameObject g = new(type.ToString());
        g.AddComponent<MeshFilter>().sharedMesh = new() { name = type.ToString() };
        g.AddComponent<MeshRenderer>();
        // Every type but Cube gets a CapsuleCollider here, while Unity gives a Sphere a
        // SphereCollider and a Plane or Quad a MeshCollider.
        if (type == PrimitiveType.Cube)
            g.AddComponent<BoxCollider>();
        else
            g.AddComponent<CapsuleCollider>();
        return g;
    }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = Attach(new T());
        // Awake runs here at once, even on an inactive object; Unity waits until the object is
        // first active in the hierarchy.
        component.Awake();
        return component;
    }

    public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault()!;

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
    {
        List<T> found = [];
        Collect(this, found, includeInactive);
        return [.. found];
    }

    static void Collect<T>(GameObject g, List<T> found, bool includeInactive) where T : class
    {
        if (!includeInactive && !g.activeInHierarchy)
            return;
        found.AddRange(g.Components.OfType<T>());
        foreach (var child in g.transform.children)
            Collect(child.gameObject, found, includeInactive);
    }

    public T[] GetComponentsInParent<T>(bool includeInactive) where T : class
    {
        List<T> found = [];
        for (var t = transform; t is not null; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy)
                found.AddRange(t.gameObject.Components.OfType<T>());
        return [.. found];
    }

    internal void DestroyTree()
    {
        foreach (var child in transform.children.ToArray())
            child.gameObject.DestroyTree();
        transform.SetParent(null, false);
        foreach (var c in Components)
            c.IsDestroyed = true;
        IsDestroyed = true;
        live.Remove(this);
    }
}

public class Component : Object
{
    internal GameObject? owner;

    public GameObject gameObject => owner ?? throw new InvalidOperationException("component is not on a GameObject");

    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    /// <summary>Called by AddComponent once gameObject is set, as Unity calls Awake.</summary>
    protected internal virtual void Awake() { }

    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T[] GetComponentsInParent<T>(bool includeInactive) where T : class => gameObject.GetComponentsInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;

    public bool isActiveAndEnabled => enabled && !IsDestroyed && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
}

public class Transform : Component
{
    internal readonly List<Transform> children = [];
    Transform? parentTransform;

    public Vector3 localPosition { get; set; }

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform? parent => parentTransform;

    /// <summary>
    /// Unity's Find also takes a slash-separated path such as a/b. Here only the exact name of a
    /// direct child matches, and the first such child in child order is returned.
    /// </summary>
    public Transform? Find(string name) => children.FirstOrDefault(c => c.name == name);

    /// <summary>The local pose is kept: every caller passes worldPositionStays false.</summary>
    public void SetParent(Transform? newParent, bool worldPositionStays)
    {
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
    }

    static float Div(float a, float b) => b == 0 ? 0 : a / b;

    public Vector3 position
    {
        get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 eulerAngles => rotation.eulerAngles;

    public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 right => rotation * Vector3.right;

    public Vector3 TransformPoint(Vector3 point)
    {
        var local = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parentTransform is null ? local : parentTransform.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var local = parentTransform is null ? point : parentTransform.InverseTransformPoint(point);
        var v = Quaternion.Inverse(localRotation) * (local - localPosition);
        return new(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
    }
}

/// <summary>
/// Unity's enum also has None, FreezePosition, FreezeRotation and FreezeAll; only the single-axis
/// flags exist here.
/// </summary>
[Flags]
public enum RigidbodyConstraints
{
    FreezePositionX = 2,
    FreezePositionY = 4,
    FreezePositionZ = 8,
    FreezeRotationX = 16,
    FreezeRotationY = 32,
    FreezeRotationZ = 64,
}

public class Rigidbody : Component
{
    public Vector3 position { get => transform.position; set => transform.position = value; }

    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    /// <summary>
    /// Nothing moves the body here: velocities, mass, gravity and constraints are only stored,
    /// where Unity's physics step would act on them.
    /// </summary>
    public Vector3 linearVelocity { get; set; }

    public Vector3 angularVelocity { get; set; }

    /// <summary>The centre of mass is at the body's position here.</summary>
    public Vector3 worldCenterOfMass => position;

    public float mass { get; set; } = 1;

    public bool isKinematic { get; set; }

    public bool useGravity { get; set; } = true;

    public RigidbodyConstraints constraints { get; set; }
}
