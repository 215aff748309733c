/*
 * Gathers, from a cloned figure, the renderers and materials that GhostAppearance.ApplyTo dresses,
 * plus the GameObjects that only cast shadows. From finds the clone's CustomizationRefs and copies
 * its references into the fields. It then fills ShadowOnly from the shadow renderers, the hat
 * shadow mesh and a HideTheBody component's casters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RankedPeak.Tracking;

/// <summary>
/// Die Bauteil-Referenzen der Ghost-Figur aus <see cref="CustomizationRefs"/>,
/// dazu die rein schattenwerfenden Bauteile.
/// </summary>
public class GhostLookRefs
{
    /// <summary>
    /// The arrays default to empty, and From swaps null arrays for empty ones, so ApplyTo can loop
    /// over them without null checks.
    /// </summary>
    public Renderer[] PlayerRenderers = Array.Empty<Renderer>(); // Haut
    public Renderer[] EyeRenderers = Array.Empty<Renderer>();    // gemeinsam mit der Haut faerben
    public SkinnedMeshRenderer MainRenderer;                    // Mesh + Material[1..2] (Kleidung je Wechsel)
    public Renderer[] Hats = Array.Empty<Renderer>();           // Material + Aktiv-Schalter
    public Renderer Mouth;
    public Renderer Accessory;
    public GameObject ThirdEye;
    public Renderer Shorts;
    public Renderer Skirt;
    public Renderer Sash;
    public Renderer Medal;
    /// <summary>
    /// This array is indexed by the chosen sash; ApplyTo skips the sash entirely when it is empty.
    /// </summary>
    public Material[] SashAscentMaterials = Array.Empty<Material>();
    /// <summary>Rein schattenwerfende Bauteile.</summary>
    public readonly List<GameObject> ShadowOnly = new();

    /// <summary>
    /// The search includes inactive children. Without a CustomizationRefs anywhere in the clone,
    /// the result is null rather than a partly filled object.
    /// </summary>
    public static GhostLookRefs From(GameObject clone)
    {
        var refs = clone.GetComponentInChildren<CustomizationRefs>(true);
        if (refs == null) return null;
        var look = new GhostLookRefs
        {
            MainRenderer = refs.mainRenderer,
            PlayerRenderers = refs.PlayerRenderers ?? Array.Empty<Renderer>(),
            EyeRenderers = refs.EyeRenderers ?? Array.Empty<Renderer>(),
            Mouth = refs.mouthRenderer,
            Accessory = refs.accessoryRenderer,
            ThirdEye = refs.thirdEye != null ? refs.thirdEye.gameObject : null,
            Shorts = refs.shorts,
            Skirt = refs.skirt,
            Hats = refs.playerHats ?? Array.Empty<Renderer>(),
            Sash = refs.sashRenderer,
            Medal = refs.medalRenderer,
            SashAscentMaterials = refs.sashAscentMaterials ?? Array.Empty<Material>(),
        };
        // Die Schatten-Bauteile der Figur sammeln.
        AddShadow(look, refs.mainRendererShadow);
        // AddShadow ignores null renderers, so a missing shadow part simply adds no entry.
        AddShadow(look, refs.skirtShadow);
        AddShadow(look, refs.shortsShadow);
        AddShadow(look, refs.headShadow);
        // Dazu der Hut-Schatten und die Schatten-Caster des Koerpers.
        if (refs.hatShadowMeshFilter != null)
            look.ShadowOnly.Add(refs.hatShadowMeshFilter.gameObject);
        // HideTheBody is optional; without it, ShadowOnly holds only the parts taken from
        // CustomizationRefs.
        var rig = clone.GetComponentInChildren<HideTheBody>(true);
        if (rig != null)
        {
            if (rig.shadowCaster != null) look.ShadowOnly.Add(rig.shadowCaster);
            if (rig.shadowCasterHat != null) look.ShadowOnly.Add(rig.shadowCasterHat);
        }
        return look;
    }

    private static void AddShadow(GhostLookRefs refs, Renderer renderer)
    {
        if (renderer != null) refs.ShadowOnly.Add(renderer.gameObject);
    }
}
