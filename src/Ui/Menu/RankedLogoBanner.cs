/*
 * Attach builds a tilted holder under the menu page, sized from the logo sprite's aspect ratio,
 * and fills it with an optional shadow layer and then the logo layer. Both sprites come from
 * LoadSprite. LoadSprite decodes each embedded PNG at most once and keeps the result, including a
 * failure, in static fields that every Attach call shares. The logo layer borrows the material of
 * the vanilla title logo, and the holder is moved to sit right after that logo. Calling Attach
 * again on the same page adds nothing because the holder's name is checked first.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Menu;

/// <summary>
/// The RANKED wordmark on the main menu page: a tilted logo image that
/// shares the vanilla title logo's material, plus a translucent black
/// shadow layer drawn from a blurred copy of the artwork. Runtime assets
/// are embedded PNG sprites; a missing asset or material logs and falls
/// back gracefully — never breaks the menu.
/// </summary>
public static class RankedLogoBanner
{
    /// <summary>
    /// Manifest resource names must match exactly; a mismatch makes LoadSprite log every embedded
    /// name and return null.
    /// </summary>
    private const string LogoResource = "RankedPeak.Assets.RankedLogo.png";
    private const string ShadowResource = "RankedPeak.Assets.RankedLogo_Blurred.png";
    /// <summary>
    /// Offsets from the page center, since the holder anchors and pivots at the center.
    /// </summary>
    private const float LogoX = 340f;
    private const float LogoY = 235f;
    /// <summary>
    /// Only the width is fixed; the height follows the sprite's aspect ratio.
    /// </summary>
    private const float LogoWidth = 520f;
    private const float LogoTiltDegrees = 13f;
    private const float ShadowOffsetY = -2.5f;
    private const float ShadowAlpha = 0.333f;

    private static Sprite _logoSprite;
    private static Sprite _shadowSprite;
    /// <summary>
    /// Once a flag is set, LoadSprite returns the cached sprite, or null, without trying again, so
    /// a broken asset is only reported once.
    /// </summary>
    private static bool _logoAttempted;
    private static bool _shadowAttempted;

    public static void Attach(Transform mainPage)
    {
        // The name check makes Attach idempotent: a page that already has the holder is left
        // untouched.
        if (mainPage == null || mainPage.Find("RankedLogo") != null)
        {
            return;
        }

        Sprite logo = LoadSprite(LogoResource, ref _logoSprite, ref _logoAttempted);
        if (logo == null)
        {
            return; // nothing to show
        }

        var holder = new GameObject("RankedLogo", typeof(RectTransform));
        holder.transform.SetParent(mainPage, false);
        var holderRect = (RectTransform)holder.transform;
        holderRect.anchorMin = new Vector2(0.5f, 0.5f);
        holderRect.anchorMax = new Vector2(0.5f, 0.5f);
        holderRect.pivot = new Vector2(0.5f, 0.5f);
        holderRect.anchoredPosition = new Vector2(LogoX, LogoY);
        // Keeps the artwork's proportions: for example, a 1040x400 px sprite gives a holder of 520
        // x 200.
        holderRect.sizeDelta = new Vector2(LogoWidth, LogoWidth * logo.rect.height / logo.rect.width);
        // Both layers stretch over the holder, so they inherit this tilt and stay aligned with
        // each other.
        holderRect.localEulerAngles = new Vector3(0f, 0f, LogoTiltDegrees);

        Sprite blurred = LoadSprite(ShadowResource, ref _shadowSprite, ref _shadowAttempted);
        if (blurred != null)
        {
            // The shadow is created first so it is the earlier sibling and draws beneath the logo.
            Image shadow = CreateLayer(holder.transform, "Shadow", blurred);
            shadow.color = new Color(0f, 0f, 0f, ShadowAlpha);
            ((RectTransform)shadow.transform).anchoredPosition = new Vector2(0f, ShadowOffsetY);
        }

        Image logoImage = CreateLayer(holder.transform, "Logo", logo);
        logoImage.color = Color.white;
        // If the lookup returns null, the Image uses Unity's default UI material.
        logoImage.material = FindVanillaLogoMaterial(mainPage);

        // Directly after the vanilla logo in the sibling order.
        Transform vanillaLogo = mainPage.Find("Logo");
        if (vanillaLogo != null)
        {
            // A later sibling draws later, so the wordmark renders on top of the vanilla logo.
            holder.transform.SetSiblingIndex(vanillaLogo.GetSiblingIndex() + 1);
        }

        RankedLog.Debug($"[Logo] RANKED-Schriftzug platziert: pos={holderRect.anchoredPosition} " +
            $"size={holderRect.sizeDelta} tilt={LogoTiltDegrees} " +
            $"material='{(logoImage.material != null ? logoImage.material.name : "-")}'");
    }

    /// <summary>A fill child of the holder: stretched over the holder,
    /// sharing its pivot so it stays centered and tilt-aligned.</summary>
    private static Image CreateLayer(Transform parent, string name, Sprite sprite)
    {
        var layer = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        layer.transform.SetParent(parent, false);
        Image image = layer.GetComponent<Image>();
        image.sprite = sprite;
        image.raycastTarget = false;
        var rect = (RectTransform)layer.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;
        return image;
    }

    private static Material FindVanillaLogoMaterial(Transform mainPage)
    {
        try
        {
            // The path looks for a child named Logo inside the page's own Logo child.
            Transform vanilla = mainPage.Find("Logo/Logo");
            var vanillaImage = vanilla != null ? vanilla.GetComponent<Image>() : null;
            if (vanillaImage != null && vanillaImage.material != null)
            {
                return vanillaImage.material;
            }

            RankedLog.Warning("[Logo] Vanilla-Logo-Material nicht gefunden - RANKED bleibt ohne animierte Schattierung.");
        }
        catch (System.Exception e)
        {
            RankedLog.Warning($"[Logo] Materialsuche fehlgeschlagen: {e.Message}");
        }

        return null;
    }

    private static Sprite LoadSprite(string resourceName, ref Sprite cache, ref bool attempted)
    {
        if (attempted)
        {
            return cache;
        }
        // The flag is set before loading, so a missing resource or an exception is not retried on
        // later calls.
        attempted = true;

        try
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    RankedLog.Warning(
                        $"[Logo] Ressource '{resourceName}' nicht in der DLL gefunden. " +
                        $"Vorhanden: {string.Join(", ", assembly.GetManifestResourceNames())}");
                    return null;
                }

                // Stream.Read may return fewer bytes than requested, hence the loop. A zero count
                // stops it early and leaves the rest of the buffer zeroed.
                var png = new byte[stream.Length];
                int read = 0;
                while (read < png.Length)
                {
                    int count = stream.Read(png, read, png.Length - read);
                    if (count <= 0)
                    {
                        break;
                    }

                    read += count;
                }

                // LoadImage resizes the texture to the PNG's dimensions. Mipmaps are enabled so
                // that trilinear filtering and anisotropy smooth the tilted, downscaled logo.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Trilinear;
                texture.anisoLevel = 4;
                if (!texture.LoadImage(png))
                {
                    RankedLog.Warning($"[Logo] PNG '{resourceName}' konnte nicht dekodiert werden.");
                    // The texture failed to decode and nothing references it, so it is released
                    // here.
                    Object.Destroy(texture);
                    return null;
                }

                texture.name = resourceName;
                // The sprite covers the whole texture with a centered pivot; the on-screen size
                // still comes from the RectTransform.
                cache = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f);
                cache.name = resourceName;
                RankedLog.Debug($"[Logo] '{resourceName}' geladen: {texture.width}x{texture.height} px.");
            }
        }
        catch (System.Exception e)
        {
            RankedLog.Error($"[Logo] Laden von '{resourceName}' fehlgeschlagen: {e}");
            // Clears any sprite assigned before the failure; the attempted flag stays true, so
            // later calls return null.
            cache = null;
        }

        return cache;
    }
}
