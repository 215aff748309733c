using UnityEngine;

namespace RankedPeak.Tracking;

/// <summary>
/// Klont Prefabs so, dass von ihnen nur Bild bleibt: der Klon entsteht unter einem inaktiven
/// Halter (kein Awake, kein OnEnable), verliert dort Laufcode und Physik und wird erst dann
/// freigegeben.
/// </summary>
public static class GhostStrip
{
    private const string HolderName = "RankedPeak_InertHolder";

    /// <summary>Klon unter einem inaktiven Halter; mit <see cref="Release"/> wieder herausholen.</summary>
    public static GameObject InstantiateInert(GameObject prefab, Vector3 position, Quaternion rotation, string name)
    {
        var holder = new GameObject(HolderName);
        holder.SetActive(false);
        GameObject clone = Object.Instantiate(prefab, holder.transform);
        clone.name = name;
        clone.transform.SetPositionAndRotation(position, rotation);
        return clone;
    }

    /// <summary>
    /// Entfernt sofort alles ausser Transform, Renderer und MeshFilter: erst Skripte, dann Gelenke
    /// (sie halten Rigidbodies fest), dann den Rest. Sofort, weil der Klon gleich aktiv wird.
    /// </summary>
    public static void ToVisual(GameObject clone)
    {
        if (clone == null) return;
        foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour != null) Object.DestroyImmediate(behaviour);
        foreach (Joint joint in clone.GetComponentsInChildren<Joint>(true))
            if (joint != null) Object.DestroyImmediate(joint);
        foreach (Component component in clone.GetComponentsInChildren<Component>(true))
        {
            if (component == null || component is Transform || component is Renderer || component is MeshFilter) continue;
            Object.DestroyImmediate(component);
        }
    }

    /// <summary>Holt den Klon an Ort und Stelle aus dem Halter und raeumt den Halter weg.</summary>
    public static void Release(GameObject clone)
    {
        if (clone == null) return;
        Transform holder = clone.transform.parent;
        clone.transform.SetParent(null, true);
        if (holder != null && holder.name == HolderName) Object.Destroy(holder.gameObject);
    }
}
