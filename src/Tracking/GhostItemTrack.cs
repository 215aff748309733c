/*
 * Records which item the local player holds as a list of 16-bit item IDs, packs that list into
 * Base64 and back, and builds a ghost-tinted, inert copy of a held item or backpack for playback.
 * SampleFromLocalCharacter produces each sample, EncodeSamples packs the list and DecodeSamples
 * restores it. ResolvePrefab or ResolveBackpackPrefab then turns an ID into a prefab. CreateVisual
 * clones that prefab and runs its renderers through PrepareRenderers, and AttachToHand parents the
 * clone to a hand bone and corrects its scale. The only shared state is the backpack prefab cache,
 * which this class never clears.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RankedPeak.Tracking
{
    // Der Ghost traegt das, was der Spieler traegt.
    public static class GhostItemTrack
    {
        /// <summary>
        /// Sentinel for "nothing held": ushort.MaxValue, so it can never collide with a real ID
        /// stored in the same 16 bits.
        /// </summary>
        public const ushort NoItem = 65535;
        /// <summary>
        /// Also used by GhostModelFactory.FindHandBone to find the clone's right hand, and by
        /// IsUnderGrip together with "Hand_L".
        /// </summary>
        public const string HandBoneName = "Hand_R";

        // -------- Status ueben

        /// <summary>
        /// Welches Item der lokale Spieler gerade traegt.
        /// </summary>
        public static ushort SampleFromLocalCharacter()
        {
            // Any failure while reading the character counts as an empty hand, so the sampler
            // never throws into the recording loop.
            try
            {
                Character ch = Character.localCharacter;
                Item item = ch != null && ch.data != null ? ch.data.currentItem : null;
                return item != null ? item.itemID : NoItem;
            }
            catch (System.Exception)
            {
                return NoItem;
            }
        }

        // -------- Kodieren

        /// <summary>16 Bit pro Sample als Base64; null, wenn nichts getragen wurde.</summary>
        public static string EncodeSamples(List<ushort> samples)
        {
            // Null is also the result for a track that never held anything, so DecodeSamples must
            // treat null as "no item data".
            if (samples == null || samples.Count == 0)
            {
                return null;
            }
            // Scans for at least one real item; a track made only of NoItem samples is not stored
            // at all.
            bool any = false;
            foreach (ushort item in samples)
            {
                if (item != NoItem)
                {
                    any = true;
                    break;
                }
            }
            if (!any)
            {
                return null;
            }
            // Two bytes per sample in little-endian order: 0x0102 becomes bytes 02 01, and NoItem
            // becomes FF FF.
            byte[] bytes = new byte[samples.Count * 2];
            for (int i = 0; i < samples.Count; i++)
            {
                bytes[i * 2] = (byte)(samples[i] & 0xFF);
                bytes[i * 2 + 1] = (byte)((samples[i] >> 8) & 0xFF);
            }
            // Example: [0x0102, NoItem] gives the 4 bytes 02 01 FF FF, which encode to an
            // 8-character Base64 string.
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Inverse of EncodeSamples. Null or empty input and malformed Base64 all return null, so
        /// callers cannot tell a missing track from a damaged one.
        /// </summary>
        public static List<ushort> DecodeSamples(string itemData)
        {
            if (string.IsNullOrEmpty(itemData))
            {
                return null;
            }
            try
            {
                byte[] bytes = Convert.FromBase64String(itemData);
                // Integer division drops a trailing odd byte, so a 5-byte payload yields 2
                // samples.
                int count = bytes.Length / 2;
                List<ushort> list = new List<ushort>(count);
                for (int i = 0; i < count; i++)
                {
                    // Rebuilds the value low byte first: bytes 02 01 give 0x0102, matching the
                    // encoder.
                    list.Add((ushort)(bytes[i * 2] | (bytes[i * 2 + 1] << 8)));
                }
                return list;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        // -------- Klonen

        /// <summary>
        /// Das Item aus der Datenbank, per ID.
        /// </summary>
        public static Item ResolvePrefab(ushort itemId)
        {
            // NoItem returns null before the database is touched.
            if (itemId == NoItem)
            {
                return null;
            }
            try
            {
                ItemDatabase database = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
                if (database == null || database.itemLookup == null)
                {
                    return null;
                }
                // Unknown IDs, a missing database and any exception all give null, so callers only
                // need a null check.
                return database.itemLookup.TryGetValue(itemId, out Item item) ? item : null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Rucksack-Prefabs nach Rucksack-Typ; gesucht wird per Namen in der Item-Datenbank.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<byte, Item> BackpackPrefabs
            = new System.Collections.Generic.Dictionary<byte, Item>();

        /// <summary>
        /// Finds a backpack prefab by matching the enum name of backpackType against item names.
        /// Type 0 counts as no backpack and is neither looked up nor cached.
        /// </summary>
        public static Item ResolveBackpackPrefab(byte backpackType)
        {
            if (backpackType == 0)
            {
                return null;
            }
            // A cached null is returned as well, so a failed name search runs only once per type.
            if (BackpackPrefabs.TryGetValue(backpackType, out Item cached))
            {
                return cached;
            }
            Item match = null;
            try
            {
                // For a byte with no matching enum member, ToString yields the number as text,
                // which then simply finds no item.
                string backpackName = ((BackpackSlot.BackpackType)backpackType).ToString();
                ItemDatabase database = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
                if (database?.itemLookup != null)
                {
                    foreach (KeyValuePair<ushort, Item> entry in database.itemLookup)
                    {
                        // Returns the first case-insensitive name match in the dictionary's
                        // enumeration order.
                        if (entry.Value != null
                            && string.Equals(entry.Value.name, backpackName,
                                System.StringComparison.OrdinalIgnoreCase))
                        {
                            match = entry.Value;
                            break;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            // Stores the result even when it is null or the search threw.
            BackpackPrefabs[backpackType] = match;
            return match;
        }

        /// <summary>
        /// Klon des Items: inert instanzieren, aktivieren, Renderer mit dem Ghost-Material versehen.
        /// </summary>
        public static GameObject CreateVisual(Item prefab, Material ghostMaterial)
        {
            if (prefab == null)
            {
                return null;
            }
            GameObject clone = null;
            try
            {
                // The clone is created at the world origin; AttachToHand moves it later.
                clone = GhostStrip.InstantiateInert(prefab.gameObject, Vector3.zero,
                    Quaternion.identity, "RankedPeak_GhostItem");
                // The clone is switched on here, before GhostStrip.ToVisual runs, so that
                // everything after this point works on an active object.
                clone.SetActive(true);
                GhostStrip.ToVisual(clone);
                // Puts the clone and every child on layer 0 (Default).
                SetLayerRecursively(clone, 0);

                // Collects inactive renderers too, so that PrepareRenderers also styles parts that
                // become visible later.
                Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);
                PrepareRenderers(renderers, ghostMaterial);

                // Release runs only after every renderer has been prepared.
                GhostStrip.Release(clone);

                // Ist kein Renderer aktiv, werden alle einzeln eingeschaltet.
                if (!AnyVisible(renderers))
                {
                    // Activates each renderer's own GameObject only; an inactive parent keeps it
                    // hidden, so CountVisible in the next log line can still be below the renderer
                    // count.
                    foreach (Renderer r in renderers)
                    {
                        r.gameObject.SetActive(true);
                    }
                    RankedLog.Debug($"[Ghost] Item {prefab.name}: kein Renderer war aktiv, alle {renderers.Length} "
                        + "einzeln eingeschaltet.");
                }

                RankedLog.Debug($"[Ghost] Item {prefab.name} (ID {prefab.itemID}): {renderers.Length} Renderer, "
                    + $"davon sichtbar {CountVisible(renderers)}.");
                return clone;
            }
            catch (System.Exception ex)
            {
                RankedLog.Warning($"[Ghost] Item-Klon fehlgeschlagen ({prefab.name}): {ex.Message}");
                // A partially built clone is destroyed so that a failed clone leaves no object in
                // the scene; the caller gets null.
                if (clone != null)
                {
                    UnityEngine.Object.Destroy(clone);
                }
                return null;
            }
        }

        /// <summary>
        /// An die Hand haengen und auf dieselbe Weltgroesse bringen, in der das Original
        /// steht: die Hand skaliert ihren Inhalt, das Item sitzt am Griff gerade.
        /// </summary>
        public static void AttachToHand(GameObject visual, Transform hand, Item prefab)
        {
            // Passing false ignores the clone's previous world pose; position and rotation are
            // then reset so the item's origin sits exactly on the bone. Preconditions: visual and
            // hand are non-null; prefab may be null.
            visual.transform.SetParent(hand, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;

            // The hand's world scale divides out of the item, so the item keeps the world size of
            // its prefab.
            Vector3 handScale = hand.lossyScale;
            Vector3 itemScale = prefab != null ? prefab.transform.lossyScale : Vector3.one;
            // Per axis, prefab world scale divided by hand world scale. Example: prefab (1,1,1)
            // under a hand with lossy scale (0.01,0.01,0.01) gives local scale (100,100,100), so
            // the item again has world size 1 (exact only when no rotated scaling is involved).
            visual.transform.localScale = new Vector3(
                SafeDivide(itemScale.x, handScale.x),
                SafeDivide(itemScale.y, handScale.y),
                SafeDivide(itemScale.z, handScale.z));

            // Messen, nicht raten.
            try
            {
                Vector3 size = Vector3.zero;
                // Only active renderers are measured here; the size is used for logging and
                // nothing else.
                foreach (Renderer r in visual.GetComponentsInChildren<Renderer>())
                {
                    // Component-wise maximum of the bounds sizes, so x, y and z may each come from
                    // a different renderer.
                    size = Vector3.Max(size, r.bounds.size);
                }
                RankedLog.Info($"[Ghost] Item {prefab?.name} an {hand.name}: "
                    + $"Knochen-Weltskalierung {handScale}, "
                    + $"Item-Skalierung lokal {visual.transform.localScale}, "
                    + $"Groesse in der Welt {size}.");
            }
            catch (System.Exception ex)
            {
                RankedLog.Warning($"[Ghost] Item-Groesse nicht lesbar: {ex.Message}");
            }
        }

        /// <summary>
        /// A divisor of 1e-5 or less returns value unchanged instead of a huge or infinite scale;
        /// for example, 2 over 0 gives 2.
        /// </summary>
        private static float SafeDivide(float value, float by)
        {
            return Mathf.Abs(by) > 1e-5f ? value / by : value;
        }

        private static bool IsUnderGrip(Transform node)
        {
            // Walks the node and every ancestor, so a renderer anywhere below a hand bone counts
            // as gripped.
            for (Transform walk = node; walk != null; walk = walk.parent)
            {
                if (walk.name == HandBoneName || walk.name == "Hand_L")
                {
                    return true;
                }
            }
            return false;
        }

        // -------- gemeinsame Klon-Stuecke

        private static void PrepareRenderers(Renderer[] renderers, Material ghostMaterial)
        {
            foreach (Renderer r in renderers)
            {
                // Was unter einer Hand haengt, bleibt aus.
                if (IsUnderGrip(r.transform))
                {
                    // Only the renderer component is switched off; its GameObject stays active, so
                    // AnyVisible can still count it.
                    r.enabled = false;
                    continue;
                }
                // Undoes any hiding carried over from the prefab: enabled state, forced render-off
                // and per-renderer property overrides.
                r.enabled = true;
                r.forceRenderingOff = false;
                r.SetPropertyBlock(null);
                if (r is SkinnedMeshRenderer sm)
                {
                    sm.updateWhenOffscreen = true;
                }
                // With a null ghostMaterial the prefab's own materials stay in place; otherwise
                // every slot is replaced and the slot count is kept.
                if (ghostMaterial != null)
                {
                    Material[] shared = r.sharedMaterials;
                    Material[] mats = new Material[shared.Length];
                    for (int i = 0; i < mats.Length; i++)
                    {
                        mats[i] = ghostMaterial;
                    }
                    r.sharedMaterials = mats;
                }
                // The ghost neither casts nor receives shadows.
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        }

        /// <summary>
        /// Checks GameObject activity in the hierarchy, not renderer.enabled, so renderers disabled
        /// by PrepareRenderers still count as visible.
        /// </summary>
        private static bool AnyVisible(Renderer[] renderers)
        {
            foreach (Renderer r in renderers)
            {
                if (r.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as AnyVisible; the result is used only in the log.
        /// </summary>
        private static int CountVisible(Renderer[] renderers)
        {
            int count = 0;
            foreach (Renderer r in renderers)
            {
                if (r.gameObject.activeInHierarchy)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Same recursion as GhostModelFactory.SetLayerRecursively; it sets the root first and then
        /// goes depth-first through every child.
        /// </summary>
        private static void SetLayerRecursively(GameObject root, int layer)
        {
            root.layer = layer;
            foreach (Transform child in root.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }
    }
}
