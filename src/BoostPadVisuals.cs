/*
 * Keeps one pair of cylinders (a base plus a pickup light) per boost pad in step with an array of
 * pad states. Sync rebuilds the whole set whenever the pad count changes, then moves and sizes
 * each base and shows or hides its light from the state flags. Dispose destroys the pad objects
 * and their materials.
 */
using UnityEngine;

namespace BeetleballRocketCars;

internal sealed class BoostPadVisuals : IDisposable
{
    readonly List<(GameObject Base, GameObject Light, Material BaseMaterial, Material LightMaterial)> pads = [];

    internal void Sync(PadState[] states)
    {
        // A count mismatch tears down and recreates every pad, so pads[i] lines up with states[i]
        // in the loop below.
        if (states.Length != pads.Count)
        {
            Dispose();
            foreach (var state in states)
                Add(state);
        }
        for (var i = 0; i < states.Length; i++)
        {
            var state = states[i];
            var (root, light, _, _) = pads[i];
            root.transform.position = Units.ToUnity(state.Position) + Vector3.up * 0.025f;
            // Flag bit 2 selects the large 0.7 footprint, otherwise 0.35. Flag bit 1 shows the
            // pickup light.
            var scale = (state.Flags & 2) != 0 ? 0.7f : 0.35f;
            root.transform.localScale = new(scale, 0.015f, scale);
            light.SetActive((state.Flags & 1) != 0);
        }
    }

    void Add(PadState state)
    {
        var root = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        root.name = "Rocket Cars boost pad";
        if (root.GetComponent<Collider>() is { } collider)
            UnityEngine.Object.Destroy(collider);
        var baseMaterial = CarVisual.ColorMaterial(new(0.12f, 0.12f, 0.12f));
        root.GetComponent<Renderer>().sharedMaterial = baseMaterial;
        var light = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        light.name = "Boost pickup";
        light.transform.SetParent(root.transform, false);
        light.transform.localPosition = new(0, 0.9f, 0);
        light.transform.localScale = new(0.85f, 0.25f, 0.85f);
        if (light.GetComponent<Collider>() is { } lightCollider)
            UnityEngine.Object.Destroy(lightCollider);
        var lightMaterial = CarVisual.ColorMaterial(new(1, 0.65f, 0.05f));
        light.GetComponent<Renderer>().sharedMaterial = lightMaterial;
        pads.Add((root, light, baseMaterial, lightMaterial));
    }

    public void Dispose()
    {
        RestoreBatch restore = new();
        // The list is copied and cleared before anything is destroyed, so the instance is already
        // empty for a later Sync even if a destruction fails.
        var stale = pads.ToArray();
        pads.Clear();
        foreach (var (root, _, baseMaterial, lightMaterial) in stale)
        {
            // The light is a child of root, so destroying root also removes it. Only the two
            // materials need their own Destroy calls.
            restore.Run(() => { if (root != null) UnityEngine.Object.Destroy(root); });
            restore.Run(() => { if (baseMaterial != null) UnityEngine.Object.Destroy(baseMaterial); });
            restore.Run(() => { if (lightMaterial != null) UnityEngine.Object.Destroy(lightMaterial); });
        }
        restore.ThrowIfFailed();
    }
}
