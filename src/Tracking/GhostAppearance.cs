/*
 * Captures the local player's eight customization indices and badge flags, turns them into a short
 * text and back, and dresses a ghost figure with them. CaptureLocal reads the persistent
 * customization data and the character's badge status. Encode writes the v1 text, and Decode
 * parses that text into a new instance. ApplyTo looks each index up in the Customization catalog,
 * bounding it with Clamp, then writes meshes, materials, textures and active flags onto the
 * renderers held by a GhostLookRefs. Every Material and Texture2D it creates is added to the
 * caller's owned list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Zorro.Core;

namespace RankedPeak.Tracking;

/// <summary>
/// Das Aussehen der Ghost-Figur: die acht Auswahlindizes (Haut, Accessoire,
/// Augen, Mund, Kleidung, Hut, Schaerpe, Medaille) und die Abzeichen.
/// </summary>
public class GhostAppearance
{
    /// <summary>
    /// This is both the length of Values and the exact number of dot-separated values Decode
    /// accepts; any other count makes Decode return null.
    /// </summary>
    public const int ValueCount = 8;

    /// <summary>
    /// These are positions inside Values; Encode writes the numbers and Decode reads them back in
    /// this order.
    /// </summary>
    private const int Skin = 0, Accessory = 1, Eyes = 2, Mouth = 3,
        Outfit = 4, Hat = 5, Sash = 6, Medal = 7;

    /// <summary>
    /// The shader property IDs are resolved once for the type rather than on every ApplyTo call.
    /// </summary>
    private static readonly int SkinColorId = Shader.PropertyToID("_SkinColor");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

    /// <summary>
    /// The array reference is fixed, but CaptureLocal and Decode fill its eight slots in place.
    /// </summary>
    public readonly int[] Values = new int[ValueCount];
    /// <summary>
    /// There is one flag per stored badge. An empty array means no badges and makes ApplyBadges do
    /// nothing.
    /// </summary>
    public bool[] Badges = Array.Empty<bool>();

    /// <summary>Liest den eigenen Aussehen-Satz - null, wenn noch keiner da ist.</summary>
    public static GhostAppearance CaptureLocal()
    {
        try
        {
            Character character = Character.localCharacter;
            // Without a local character or a Photon local player there is nothing to read, so null
            // is returned rather than a default look.
            if (character == null || Photon.Pun.PhotonNetwork.LocalPlayer == null) return null;
            var data = GameHandler.GetService<PersistentPlayerDataService>()
                ?.GetPlayerData(Photon.Pun.PhotonNetwork.LocalPlayer)
                ?.customizationData;
            if (data == null) return null;
            var appearance = new GhostAppearance();
            appearance.Values[Skin] = data.currentSkin;
            appearance.Values[Accessory] = data.currentAccessory;
            appearance.Values[Eyes] = data.currentEyes;
            appearance.Values[Mouth] = data.currentMouth;
            appearance.Values[Outfit] = data.currentOutfit;
            appearance.Values[Hat] = data.currentHat;
            appearance.Values[Sash] = data.currentSash;
            appearance.Values[Medal] = data.currentMedal;
            // The array is cloned so the snapshot stays as captured if the character's own array
            // changes later.
            appearance.Badges = character.data?.badgeStatus != null
                ? (bool[])character.data.badgeStatus.Clone()
                : Array.Empty<bool>();
            return appearance;
        }
        catch (Exception e)
        {
            RankedLog.Warning("[Ghost/Look] Eigenes Aussehen nicht lesbar: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// v1:ACHT Werte mit Punkt getrennt : Abzeichen als Hex-Nybbles,
    /// je Nybble bit0 = erstes Abzeichen der vier.
    /// </summary>
    public string Encode()
    {
        var builder = new StringBuilder("v1:");
        for (int i = 0; i < ValueCount; i++)
        {
            if (i > 0) builder.Append('.');
            builder.Append(Values[i].ToString(CultureInfo.InvariantCulture));
        }
        builder.Append(':');
        // Four badges go into each hex digit. Example: values 3,0,1,2,5,0,1,1 and badges
        // true,false,true,false,true give "v1:3.0.1.2.5.0.1.1:51". The first four badges set bits
        // 0 and 2 (5); the fifth badge alone sets bit 0 (1).
        for (int i = 0; i < Badges.Length; i += 4)
        {
            int nybble = 0;
            for (int b = 0; b < 4 && i + b < Badges.Length; b++)
                if (Badges[i + b]) nybble |= 1 << b;
            builder.Append("0123456789abcdef"[nybble]);
        }
        return builder.ToString();
    }

    public static GhostAppearance Decode(string text)
    {
        // Only text with the v1 prefix is accepted; any other text, null or an empty string
        // returns null.
        if (string.IsNullOrEmpty(text) || !text.StartsWith("v1:", StringComparison.Ordinal))
            return null;
        try
        {
            string[] parts = text.Split(':');
            // parts[0] is the v1 tag, parts[1] holds the eight values and parts[2] holds the
            // optional badge digits.
            string[] values = parts[1].Split('.');
            if (values.Length != ValueCount) return null;
            var appearance = new GhostAppearance();
            for (int i = 0; i < ValueCount; i++)
                appearance.Values[i] = int.Parse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture);
            string nybbles = parts.Length > 2 ? parts[2] : string.Empty;
            // Each digit expands to four flags, so "51" decodes to eight flags
            // (true,false,true,false,true,false,false,false). The padding added by Encode comes
            // back as false entries.
            appearance.Badges = new bool[nybbles.Length * 4];
            for (int i = 0; i < nybbles.Length; i++)
            {
                // A non-hex character throws here and also makes Decode return null.
                int nybble = Convert.ToInt32(nybbles[i].ToString(), 16);
                for (int b = 0; b < 4; b++)
                    appearance.Badges[i * 4 + b] = (nybble & (1 << b)) != 0;
            }
            return appearance;
        }
        catch (Exception)
        {
            return null; // kein lesbares Aussehen
        }
    }

    /// <summary>
    /// Keeps an index inside a catalog of the given length. An in-range value passes unchanged. An
    /// out-of-range value is replaced by fallback, bounded to 0..length-1. An empty catalog gives
    /// -1. Example: value 9 with length 5 and fallback 0 gives 0; with fallback 7 it gives 4.
    /// </summary>
    private static int Clamp(int value, int length, int fallback)
    {
        if (length <= 0) return -1;
        if (value < 0 || value >= length)
            return Mathf.Clamp(fallback, 0, length - 1);
        return value;
    }

    /// <summary>Zieht den Aussehen-Satz an. Erzeugtes Material gehoert <paramref name="owned"/>.</summary>
    public void ApplyTo(GhostLookRefs refs, List<UnityEngine.Object> owned)
    {
        Customization catalog = Singleton<Customization>.Instance;
        // Nothing changes when either the refs or the Customization singleton is missing.
        if (refs == null || catalog == null) return;

        // Haut und Augen werden gemeinsam in der Hautfarbe gefaerbt.
        int skin = Clamp(Values[Skin], catalog.skins.Length, 0);
        if (skin >= 0)
        {
            // The eye renderers take the skin colour here and, further down, the eye texture as
            // well.
            Color skinColor = catalog.skins[skin].color;
            foreach (var renderer in refs.PlayerRenderers) SetColor(renderer, skinColor);
            foreach (var renderer in refs.EyeRenderers) SetColor(renderer, skinColor);
        }

        int outfit = Clamp(Values[Outfit], catalog.fits.Length, 0);
        if (outfit >= 0 && refs.MainRenderer != null)
        {
            var fit = catalog.fits[outfit];
            refs.MainRenderer.sharedMesh = fit.fitMesh;
            // Material 0 bleibt, nur Kleidung und Schuhe werden ersetzt.
            refs.MainRenderer.sharedMaterials = new[]
            {
                refs.MainRenderer.sharedMaterials[0], // unveraendert
                Own(new Material(fit.fitMaterial), owned),
                Own(new Material(fit.fitMaterialShoes), owned),
            };
            // Rock oder Hose je nach Kleidung, mit eigenem Material.
            if (refs.Skirt != null && refs.Shorts != null)
            {
                // noPants hides both skirt and shorts. Otherwise exactly one of them is shown, and
                // only that one gets a copied pants material.
                refs.Skirt.gameObject.SetActive(!fit.noPants && fit.isSkirt);
                refs.Shorts.gameObject.SetActive(!fit.noPants && !fit.isSkirt);
                if (!fit.noPants)
                    (fit.isSkirt ? refs.Skirt : refs.Shorts).sharedMaterial =
                        Own(new Material(fit.fitPantsMaterial), owned);
            }
            // Only the first two hat renderers receive the fit's hat material.
            for (int i = 0; i < refs.Hats.Length && i < 2; i++)
                if (refs.Hats[i] != null)
                    refs.Hats[i].sharedMaterial = Own(new Material(fit.fitHatMaterial), owned);
            // Der Kleidung mitgeliefert Hut (overrideHat) schlaegt die Hutwahl -
            // der Hut sitzt auf einem der Hut-Renderer, nie mehreren zugleich.
            int activeHat = fit.overrideHat ? fit.overrideHatIndex : Values[Hat];
            // activeHat is not clamped, so an index that matches no renderer leaves every hat
            // hidden.
            for (int i = 0; i < refs.Hats.Length; i++)
                if (refs.Hats[i] != null)
                    refs.Hats[i].gameObject.SetActive(i == activeHat);
        }

        int eyes = Clamp(Values[Eyes], catalog.eyes.Length, 0);
        if (eyes >= 0) foreach (var renderer in refs.EyeRenderers)
            if (renderer != null) renderer.sharedMaterial.SetTexture(MainTexId, catalog.eyes[eyes].texture);

        int mouth = Clamp(Values[Mouth], catalog.mouths.Length, 0);
        if (mouth >= 0 && refs.Mouth != null)
            refs.Mouth.sharedMaterial.SetTexture(MainTexId, catalog.mouths[mouth].texture);

        int accessory = Clamp(Values[Accessory], catalog.accessories.Length, 0);
        if (accessory >= 0 && refs.Accessory != null)
        {
            var option = catalog.accessories[accessory];
            refs.Accessory.sharedMaterial.SetTexture(MainTexId, option.texture);
            // drawUnderEye picks the lower of the two render queues, which makes the accessory
            // render earlier than it would with the other value.
            refs.Accessory.sharedMaterial.renderQueue = option.drawUnderEye ? 3007 : 3009;
            // A third-eye accessory hides the flat accessory renderer and shows the separate
            // third-eye object instead.
            refs.Accessory.enabled = !option.isThirdEye;
            if (refs.ThirdEye != null) refs.ThirdEye.SetActive(option.isThirdEye);
        }

        if (refs.Sash != null && refs.SashAscentMaterials.Length > 0)
        {
            // Eine ungueltige Wahl faellt auf das letzte Ascent-Material zurueck.
            int sash = Clamp(Values[Sash], Mathf.Min(catalog.sashes.Length,
                refs.SashAscentMaterials.Length), refs.SashAscentMaterials.Length - 1);
            // Nur den zweiten Material-Schlitz ersetzen; der erste traegt die Abzeichen.
            refs.Sash.sharedMaterials = new[]
            {
                refs.Sash.sharedMaterials[0], // Grund: unveraendert
                Own(new Material(refs.SashAscentMaterials[sash]), owned),
            };
            // This runs after slot 1 is replaced. The badge texture goes into slot 0, which the
            // new array kept.
            ApplyBadges(refs.Sash, owned);
        }

        if (refs.Medal != null)
        {
            // Die Medaille ist nur bei Index 1 sichtbar.
            int medal = Clamp(Values[Medal], catalog.medals.Length,
                catalog.medals.Length - 1);
            // The index is bounded first, with the last medal as fallback; the medal object is
            // active only when the result is exactly 1.
            refs.Medal.gameObject.SetActive(medal == 1);
        }
    }

    private void ApplyBadges(Renderer sash, List<UnityEngine.Object> owned)
    {
        // With no stored badges, the sash keeps whatever badge texture it already had.
        if (Badges.Length == 0) return;
        // Ohne Abzeichen-Katalog gilt die Reihenfolge der gespeicherten Abzeichen.
        BadgeData[] data = GUIManager.instance?.mainBadgeManager?.badgeData;
        // With the badge manager's catalog, each catalog entry is drawn at its visualID column,
        // and entries beyond the stored flags count as locked. Without the catalog, the stored
        // flags are drawn in their own order.
        int count = data != null ? data.Length : Badges.Length;
        // The width is at least one, so an empty catalog still yields a valid texture. Point
        // filtering keeps neighbouring badge pixels from blending.
        var texture = new Texture2D(Mathf.Max(1, count), 1) { filterMode = FilterMode.Point };
        for (int i = 0; i < count; i++)
        {
            bool unlocked = i < Badges.Length && Badges[i];
            int visual = data != null && data[i] != null ? data[i].visualID : i;
            texture.SetPixel(visual, 1, unlocked ? Color.white : Color.black);
        }
        texture.Apply();
        // The texture is registered in owned alongside the created materials.
        owned.Add(texture);
        sash.sharedMaterials[0].SetTexture("BadgeUnlockTexture", texture);
    }

    /// <summary>
    /// Adds a newly created object to the caller's list and returns it, so creation can stay inline
    /// in expressions.
    /// </summary>
    private static Material Own(Material material, List<UnityEngine.Object> owned)
    {
        owned.Add(material);
        return material;
    }

    private static void SetColor(Renderer renderer, Color color)
    {
        // Null entries are skipped silently.
        if (renderer != null) renderer.sharedMaterial.SetColor(SkinColorId, color);
    }
}
