/*
 * Builds a drawable copy of the local player's model for a replay ghost. Create clones the
 * animated model, strips everything except transforms, animators, renderers and mesh filters, and
 * then either gives every renderer one shared flat ghost material or gives each renderer its own
 * copies of its materials with the recorded appearance applied. It also measures the model's
 * offset from the player's camera point and finds the right-hand bone for held items. The
 * resulting GhostModel tracks every object created for it; ApplyOpacity later changes its
 * transparency, and Destroy must be called to free the root, the flat material and all owned
 * copies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RankedPeak.Tracking
{
    // Ein zeichenfaehiger Klon der lokalen Figur: Mesh, Materialien und Knochen bleiben,
    // der Laufcode wird entfernt.
    public class GhostModel
    {
        /// <summary>
        /// The stripped clone; Destroy removes it together with all its children.
        /// </summary>
        public UnityEngine.GameObject Root;
        public Animator Animator;  // null, wenn der Klon keinen Animator hat
        public Transform HandBone; // null, wenn der Knochen nicht gefunden wurde
        /// <summary>
        /// The flat material from CreateMaterial. It is created even in real-look mode, and Destroy
        /// frees it in every case.
        /// </summary>
        public UnityEngine.Material Material;

        // Arme des Klons.
        public GhostArmRig Arms;

        public Vector3 ModelOffset; // Weltversatz der Figur gegenueber Root

        // true: eigene Materialkopien mit uebernommenem Aussehen; false: einfarbig.
        public bool RealLook;
        public string LookText; // was der Klon wirklich uebernommen hat

        /// <summary>
        /// Material copies and any other objects added by GhostAppearance.ApplyTo; Destroy frees
        /// each one and then clears the list.
        /// </summary>
        public readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();

        public float AppliedOpacity = -1f; // Wert des letzten _Opacity-Setzens; -1 = noch nie gesetzt

        /// <summary>
        /// Uses Unity's null check, so it becomes false once Root has been destroyed.
        /// </summary>
        public bool IsValid => Root != null;
    }

    public static class GhostModelFactory
    {
        private static readonly int BaseColorId = UnityEngine.Shader.PropertyToID("_BaseColor");
        private static readonly int VertexGhostId = UnityEngine.Shader.PropertyToID("_VertexGhost");
        private static readonly int OpacityId = UnityEngine.Shader.PropertyToID("_Opacity");

        // Versatz, wenn die Kamera-Rechnung unsinnig ist.
        private static readonly Vector3 FallbackOffset = Vector3.down * RecordDrop;

        /// <summary>
        /// Also the source of FallbackOffset, which is (0, -0.8, 0).
        /// </summary>
        private const float RecordDrop = 0.8f;       // Abstand vom Kamerapunkt nach unten
        private const float CameraForwardOffset = -0.5f;  // Argument fuer den Kamerapunkt der Figur
        private const float MaxPlausibleOffset = 3f; // betraglich groesserer Versatz ist unsinnig

        /// <summary>
        /// Returns null when the local character or its animator is missing, or when any step
        /// throws (the error is logged).
        /// </summary>
        public static GhostModel Create(string name, Color color, GhostAppearance look = null, string lookText = null)
        {
            try
            {
                Character localCharacter = Character.localCharacter;
                Animator animator = localCharacter != null && localCharacter.refs != null
                    ? localCharacter.refs.animator : null;
                if (animator == null)
                {
                    return null;
                }
                // Created before the cloning starts, so the flat path can assign it and the model
                // can keep it for ApplyColor.
                Material material = CreateMaterial(color);
                List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

                // Klon der laufenden Figur.
                GameObject clone = UnityEngine.Object.Instantiate(animator.gameObject);
                clone.name = name;

                // Aussehens-Referenzen noch vor dem Strippen aus dem Klon lesen.
                GhostLookRefs lookRefs = look != null ? GhostLookRefs.From(clone) : null;
                // With a look but no refs, the ghost falls back to the flat colour, and RealLook
                // ends up false.
                if (look != null && lookRefs == null)
                {
                    RankedLog.Warning($"[Ghost/Look] '{name}': keine CustomizationRefs im Klon - einfarbig.");
                }

                // Der Klon uebernimmt die Weltskalierung der Originalfigur.
                clone.transform.localScale = animator.transform.lossyScale;

                // Kameras, Lichter und Audioquellen aus dem Klon entfernen.
                foreach (Camera c in clone.GetComponentsInChildren<Camera>(true))
                {
                    // Whole GameObjects are removed, including any children under a camera, light
                    // or audio source.
                    UnityEngine.Object.Destroy(c.gameObject);
                }
                foreach (Light l in clone.GetComponentsInChildren<Light>(true))
                {
                    UnityEngine.Object.Destroy(l.gameObject);
                }
                foreach (AudioSource a in clone.GetComponentsInChildren<AudioSource>(true))
                {
                    UnityEngine.Object.Destroy(a.gameObject);
                }

                // Puts every part of the clone on layer 0 (Default).
                SetLayerRecursively(clone, 0);

                // Laufcode weg; Transform, Animator, Renderer und MeshFilter bleiben.
                foreach (MonoBehaviour mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Removes all scripts, including anything that would drive the clone like the
                    // live player.
                    if (mb != null)
                    {
                        UnityEngine.Object.Destroy(mb);
                    }
                }
                // Joints get their own pass before the general sweep.
                foreach (Joint joint in clone.GetComponentsInChildren<Joint>(true))
                {
                    if (joint != null)
                    {
                        UnityEngine.Object.Destroy(joint);
                    }
                }
                // The general sweep destroys every remaining component type except the four kept
                // here, for example colliders and rigidbodies.
                foreach (Component comp in clone.GetComponentsInChildren<Component>(true))
                {
                    if (comp is Transform || comp is Animator || comp is Renderer || comp is MeshFilter)
                    {
                        continue;
                    }
                    if (comp != null)
                    {
                        UnityEngine.Object.Destroy(comp);
                    }
                }

                int rendererCount = 0;
                // Real look only when appearance refs were found; otherwise every renderer gets
                // the flat material.
                if (lookRefs != null)
                {
                    rendererCount = PrepareRealLook(clone, look, lookRefs, owned);
                }
                else
                {
                    // Einfarbig: alle Renderer bekommen das Ghost-Material.
                    foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
                    {
                        // Re-enables renderers the live model may have hidden, including inactive
                        // ones, since the search includes them.
                        renderer.enabled = true;
                        renderer.forceRenderingOff = false;
                        renderer.SetPropertyBlock(null);
                        if (renderer is SkinnedMeshRenderer sm)
                        {
                            sm.updateWhenOffscreen = true;
                        }
                        // Every slot points at the same material, so a single ApplyColor call
                        // recolours the whole ghost.
                        Material[] mats = new Material[renderer.sharedMaterials.Length];
                        for (int m = 0; m < mats.Length; m++)
                        {
                            mats[m] = material;
                        }
                        renderer.sharedMaterials = mats;
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        renderer.receiveShadows = false;
                        rendererCount++;
                    }
                }

                Animator cloneAnimator = clone.GetComponentInChildren<Animator>(true);
                if (cloneAnimator != null)
                {
                    // Root motion is off so the animation cannot move the clone away from the
                    // position playback gives it; AlwaysAnimate keeps it animating while the clone
                    // is off-screen.
                    cloneAnimator.applyRootMotion = false;
                    cloneAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }

                // Measured from the live model, not from the clone.
                Vector3 offset = RecordingOffset(localCharacter, animator.transform.position);
                RankedLog.Info($"[Ghost] '{name}': {rendererCount} Renderer, "
                               + $"Animator: {(cloneAnimator != null ? "ja" : "nein")}, Aussehen: "
                               + (lookRefs != null ? lookText : "einfarbig") + ".");

                // FindHandBone can return null, and then the ghost carries no items.
                GhostModel model = new GhostModel
                {
                    Root = clone,
                    Animator = cloneAnimator,
                    HandBone = FindHandBone(clone.transform, cloneAnimator),
                    Material = material,
                    ModelOffset = offset,
                    RealLook = lookRefs != null,
                    Arms = GhostArmRig.From(clone.transform),
                };
                // LookText is set only when the real look was applied.
                model.LookText = lookRefs != null ? lookText : null;
                model.Owned.AddRange(owned);
                return model;
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[Ghost] Modell-Klon '{name}' fehlgeschlagen: {ex.Message}");
                return null;
            }
        }

        // Echtes Aussehen: jeder Renderer bekommt eigene Kopien seiner Materialien, auf die das
        // Aussehen uebertragen wird.
        private static int PrepareRealLook(GameObject clone, GhostAppearance look,
            GhostLookRefs refs, List<UnityEngine.Object> owned)
        {
            // Reine Schatten-Objekte aus.
            foreach (GameObject o in refs.ShadowOnly)
            {
                // Objects listed by refs as shadow-only are deactivated, since the ghost casts no
                // shadows.
                if (o != null)
                {
                    o.SetActive(false);
                }
            }

            // Jeder Renderer erhaelt eigene Materialkopien.
            int rendererCount = 0;
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Unlike the flat path, renderer.enabled is left as the clone had it.
                renderer.SetPropertyBlock(null);
                renderer.forceRenderingOff = false;
                if (renderer is SkinnedMeshRenderer sm)
                {
                    sm.updateWhenOffscreen = true;
                }
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                Material[] original = renderer.sharedMaterials;
                Material[] copy = new Material[original.Length];
                for (int m = 0; m < original.Length; m++)
                {
                    // Empty slots stay null in the copy array, so the slot layout matches the
                    // original.
                    if (original[m] == null)
                    {
                        continue;
                    }
                    // Each copy is added to owned, so the shared project materials are never
                    // modified and Destroy frees the copies.
                    copy[m] = new Material(original[m]);
                    owned.Add(copy[m]);
                }
                // The copies must be in place before ApplyTo, which then changes them rather than
                // the originals.
                renderer.sharedMaterials = copy;
                rendererCount++;
            }

            // ApplyTo may add further objects to owned; the loop below covers those too.
            look.ApplyTo(refs, owned);

            // _VertexGhost auf allen eigenen Materialien abschalten.
            int vertexGhostZeroed = 0;
            foreach (UnityEngine.Object obj in owned)
            {
                // Only materials that expose the property are changed; the count is used for the
                // log.
                if (obj is Material m && m.HasProperty(VertexGhostId))
                {
                    m.SetFloat(VertexGhostId, 0f);
                    vertexGhostZeroed++;
                }
            }
            RankedLog.Info($"[Ghost/Look] {rendererCount} Renderer mit eigenen Materialien, {vertexGhostZeroed} "
                           + $"aus der Ich-Perspektive geholt, {refs.ShadowOnly.Count} Schatten-Objekte aus.");
            // Counts renderers rather than materials, matching what the flat path returns.
            return rendererCount;
        }

        /// <summary>
        /// Deckkraft setzen: einfarbig ueber die Farbe, mit echtem Aussehen ueber _Opacity an
        /// allen eigenen Materialien.
        /// </summary>
        public static void ApplyOpacity(GhostModel model, Color color)
        {
            // A null model is ignored.
            if (model == null)
            {
                return;
            }
            // The flat ghost carries its opacity in the alpha of the colour.
            if (!model.RealLook)
            {
                ApplyColor(model.Material, color);
                return;
            }
            // Skips changes below 0.02: after 0.50, a request for 0.51 does nothing but 0.53 is
            // applied. The initial -1 is at least 1 away from any alpha between 0 and 1, so the
            // first call always applies.
            if (Mathf.Abs(model.AppliedOpacity - color.a) < 0.02f)
            {
                return;
            }
            // Must be read before AppliedOpacity is overwritten; it limits the log line to the
            // first application.
            bool first = model.AppliedOpacity < 0f;
            model.AppliedOpacity = color.a;
            int count = 0;
            foreach (UnityEngine.Object o in model.Owned)
            {
                if (o is Material m && m.HasProperty(OpacityId))
                {
                    // Owned materials without _Opacity keep their current transparency.
                    m.SetFloat(OpacityId, color.a);
                    count++;
                }
            }
            if (first)
            {
                RankedLog.Info($"[Ghost/Look] Deckkraft {color.a:0.00} ueber _Opacity an {count} "
                               + $"von {model.Owned.Count} eigenen Materialien.");
            }
        }

        public static void Destroy(GhostModel model)
        {
            if (model == null)
            {
                return;
            }
            // Each object is checked on its own, so a partly destroyed model can be destroyed
            // again safely.
            if (model.Root != null)
            {
                UnityEngine.Object.Destroy(model.Root);
            }
            if (model.Material != null)
            {
                UnityEngine.Object.Destroy(model.Material);
            }
            foreach (UnityEngine.Object o in model.Owned)
            {
                if (o != null)
                {
                    UnityEngine.Object.Destroy(o);
                }
            }
            // Clearing the list lets a second Destroy call skip the already destroyed objects.
            model.Owned.Clear();
        }

        // -------- Modell-Klon

        /// <summary>
        /// Versatz der Figur gegenueber dem Kamerapunkt des Spielers; bei unplausiblem Wert
        /// oder Fehler der feste Ersatzversatz.
        /// </summary>
        private static Vector3 RecordingOffset(Character character, Vector3 modelRoot)
        {
            try
            {
                if (character != null)
                {
                    // Offset = model root minus (camera point of the character, then 0.8 down);
                    // playback can add it to a recorded camera point to place the model.
                    Vector3 offset = modelRoot
                                     - (character.GetCameraPos(CameraForwardOffset)
                                        + Vector3.down * RecordDrop);
                    // Example: an offset of (0, -0.1, 0.2) has length about 0.22 and is kept; any
                    // offset longer than 3 falls back.
                    if (offset.magnitude <= MaxPlausibleOffset)
                    {
                        return offset;
                    }
                    RankedLog.Warning($"[Ghost] Versatz {offset} unplausibel - genommen wird {FallbackOffset}.");
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Ghost] Kamerapunkt der Figur nicht lesbar ({ex.Message}) - Versatz geschaetzt.");
            }
            // Reached on a null character, an implausible offset or an exception.
            return FallbackOffset;
        }

        /// <summary>
        /// Einfarbiges, transparentes Ghost-Material (URP Unlit, sonst Legacy).
        /// </summary>
        public static Material CreateMaterial(Color color)
        {
            // URP Unlit is tried first; the Legacy shader is used only when it cannot be found.
            Shader urp = Shader.Find("Universal Render Pipeline/Unlit");
            if (urp != null)
            {
                Material m = new Material(urp);
                m.SetColor(BaseColorId, color);
                // Sets up URP transparency: alpha blending, no depth writes, and the transparent
                // render queue, so the ghost's alpha is honoured.
                m.SetFloat("_Surface", 1f);
                m.SetFloat("_Blend", 0f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", 5);   // SrcAlpha
                m.SetInt("_DstBlend", 10);  // OneMinusSrcAlpha
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                return m;
            }
            // Legacy path: the colour, including alpha, goes through Material.color.
            return new Material(Shader.Find("Legacy Shaders/Transparent/Diffuse")) { color = color };
        }

        /// <summary>
        /// Farbe setzen: _BaseColor, wenn vorhanden, sonst die Standardfarbe.
        /// </summary>
        public static void ApplyColor(Material material, Color color)
        {
            // Null is ignored.
            if (material == null)
            {
                return;
            }
            // URP materials use _BaseColor; materials without it use the main colour property
            // instead.
            if (material.HasProperty(BaseColorId))
            {
                material.SetColor(BaseColorId, color);
                return;
            }
            material.color = color;
        }

        // -------- Handknochen-Suche

        /// <summary>
        /// Die rechte Hand des Klons: per Namen, sonst ueber den Avatar.
        /// </summary>
        private static Transform FindHandBone(Transform cloneRoot, Animator animator)
        {
            // Exact name search first, depth-first from the clone root; the first match wins,
            // including inactive bones.
            foreach (Transform t in cloneRoot.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == GhostItemTrack.HandBoneName)
                {
                    return t;
                }
            }
            // Fallback for humanoid rigs only; GetBoneTransform may still return null.
            Transform fromAvatar = animator != null && animator.isHuman
                ? animator.GetBoneTransform(HumanBodyBones.RightHand)
                : null;
            if (fromAvatar != null)
            {
                RankedLog.Debug($"[Ghost] Handknochen ueber den Avatar gefunden: {fromAvatar.name}.");
                return fromAvatar;
            }
            try
            {
                List<string> candidates = new List<string>();
                foreach (Transform t in cloneRoot.GetComponentsInChildren<Transform>(true))
                {
                    // Collects at most 12 names containing "hand" for the warning, to help pick
                    // the right bone name.
                    if (candidates.Count < 12
                        && t.name.IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        candidates.Add(t.name);
                    }
                }
                RankedLog.Warning($"[Ghost] Handknochen '{GhostItemTrack.HandBoneName}' nicht gefunden - Ghost bleibt ohne Item. "
                    + $"Kandidaten mit 'hand' im Namen: {(candidates.Count > 0 ? string.Join(", ", candidates) : "keine")}.");
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Ghost] Handknochen nicht gefunden, Namensauszug fehlgeschlagen: {ex.Message}");
            }
            // Null here means the ghost will never show held items.
            return null;
        }

        // -------- gemeinsame Stuecke

        public static void SetLayerRecursively(GameObject root, int layer)
        {
            // Sets the root first and then recurses through every child.
            root.layer = layer;
            foreach (Transform child in root.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }
    }
}
