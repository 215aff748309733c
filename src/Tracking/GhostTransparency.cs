using System.Collections.Generic;
using UnityEngine;

namespace RankedPeak.Tracking;

/// <summary>
/// Macht die eigenen Materialien eines Klons (Gegenstand, Ballon) durchscheinend: jeder
/// Renderer bekommt transparente Kopien seiner Materialien, deren Deckkraft danach ueber
/// SetOpacity laeuft.
/// </summary>
public static class GhostTransparency
{
    /// <summary>
    /// Kopiert die Materialien, stellt sie auf Transparenz und Deckkraft <paramref name="opacity"/>.
    /// Die Kopien landen in <paramref name="owned"/> (zum Zerstoeren) und in
    /// <paramref name="materials"/> (fuer SetOpacity); <paramref name="tint"/> faerbt sie zusaetzlich.
    /// </summary>
    public static void Apply(IEnumerable<Renderer> renderers, float opacity, List<Object> owned,
        List<Material> materials, Color? tint = null)
    {
        if (renderers == null) return;
        var copies = new List<Material>();
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null) continue;
            Material[] shared = renderer.sharedMaterials;
            var replaced = new Material[shared.Length];
            for (int i = 0; i < shared.Length; i++)
            {
                // Empty slots stay empty.
                if (shared[i] == null) continue;
                var copy = new Material(shared[i]);
                MakeTransparent(copy);
                if (tint.HasValue) SetRgb(copy, tint.Value);
                replaced[i] = copy;
                copies.Add(copy);
                owned?.Add(copy);
                materials?.Add(copy);
            }
            renderer.sharedMaterials = replaced;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        SetOpacity(copies, opacity);
    }

    /// <summary>Deckkraft ueber _Opacity, wo das Material es hat, und ueber den Alphawert der Farbe.</summary>
    public static void SetOpacity(List<Material> materials, float opacity)
    {
        if (materials == null) return;
        foreach (Material material in materials)
        {
            if (material == null) continue;
            if (material.HasProperty("_Opacity")) material.SetFloat("_Opacity", opacity);
            // URP materials carry the colour in _BaseColor, others in the standard colour.
            if (material.HasProperty("_BaseColor"))
            {
                Color color = material.GetColor("_BaseColor");
                color.a = opacity;
                material.SetColor("_BaseColor", color);
            }
            else
            {
                Color color = material.color;
                color.a = opacity;
                material.color = color;
            }
        }
    }

    /// <summary>Dieselben URP-Werte wie GhostModelFactory.CreateMaterial: Alpha-Blending ohne Tiefenschreiben.</summary>
    private static void MakeTransparent(Material m)
    {
        m.SetFloat("_Surface", 1f);
        m.SetFloat("_Blend", 0f);
        m.SetOverrideTag("RenderType", "Transparent");
        m.SetInt("_SrcBlend", 5);   // SrcAlpha
        m.SetInt("_DstBlend", 10);  // OneMinusSrcAlpha
        m.SetInt("_ZWrite", 0);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
    }

    private static void SetRgb(Material m, Color tint)
    {
        string property = m.HasProperty("_BaseColor") ? "_BaseColor" : null;
        Color color = property != null ? m.GetColor(property) : m.color;
        color.r = tint.r; color.g = tint.g; color.b = tint.b;
        if (property != null) m.SetColor(property, color);
        else m.color = color;
    }
}
