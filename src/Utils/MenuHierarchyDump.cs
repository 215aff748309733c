/*
 * Builds one diagnostic text of the title-screen UI tree and writes it as a single debug log
 * entry. Dump lists the page's direct children and every loaded TMP sprite asset with its sprite
 * names. It then walks the "Logo" and "LogoBlack" subtrees in full, with graphic, mask and
 * animator details, and shows the play button's parent container and that container's parent.
 * Last, it looks for a "RankedSignpostContainer". All helpers append to the one StringBuilder
 * passed down, so nothing is logged until the whole text is built.
 */
#nullable disable
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Utils;

public static class MenuHierarchyDump
{
    /// <summary>Loggt die Mast-Baeume des Title-Screens (Auslese-Hebel).</summary>
    public static void Dump(MainMenuMainPage page)
    {
        // Any exception from a lookup or helper ends the dump, and only a warning with its message
        // is logged, not the partial text.
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("[MenuDump] === Title-Menue-Hierarchie ===");
            sb.AppendLine($"[MenuDump] MainPage '{page.name}' {RectInfo(page.transform)} children={page.transform.childCount}:");
            // Starting indent and maxDepth are both 1, so only the page's direct children are
            // listed, with no recursion.
            DumpChildren(sb, page.transform, 1, 1);

            // Lists every loaded sprite asset, not only those used by this page.
            var sprites = Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>();
            if (sprites != null)
            {
                foreach (var s in sprites)
                {
                    var names = s.spriteCharacterTable != null
                        ? string.Join(", ", System.Linq.Enumerable.Select(s.spriteCharacterTable, c => c.name))
                        : "keine";
                    sb.AppendLine($"[MenuDump] SpriteAsset '{s.name}': {names}");
                }
            }

            DumpLogoDetail(sb, page.transform.Find("Logo"), "Logo");
            DumpLogoDetail(sb, page.transform.Find("LogoBlack"), "LogoBlack");

            // If the play button reference is unset, the left container section and the
            // grandparent fallback for the ranked container are both skipped.
            var originalMast = page.m_playButton != null ? page.m_playButton.transform.parent : null;
            if (originalMast != null)
            {
                sb.AppendLine($"[MenuDump] Linker Original-Mast (Sign-Container): '{originalMast.name}' {RectInfo(originalMast)}");
                // Indent 1 up to maxDepth 4 lists four nested levels below the container.
                DumpChildren(sb, originalMast, 1, 4);
                // The grandparent is listed only when it is not the page itself, whose children
                // were already written above.
                if (originalMast.parent != null && originalMast.parent != page.transform)
                {
                    sb.AppendLine($"[MenuDump] Linker Mast-Parent: '{originalMast.parent.name}' {RectInfo(originalMast.parent)}");
                    DumpChildren(sb, originalMast.parent, 1, 2);
                }
            }

            // Transform.Find by name is tried on the page first, then on the play button's
            // grandparent.
            var rankedContainer = page.transform.Find("RankedSignpostContainer")
                                  ?? (originalMast?.parent != null ? originalMast.parent.Find("RankedSignpostContainer") : null);
            if (rankedContainer != null)
            {
                sb.AppendLine($"[MenuDump] Rechter Ranked-Mast: '{rankedContainer.name}' {RectInfo(rankedContainer)}");
                DumpChildren(sb, rankedContainer, 1, 2);
            }
            else
            {
                sb.AppendLine("[MenuDump] Rechter Ranked-Mast: noch nicht gefunden.");
            }

            RankedLog.Debug(sb.ToString());
        }
        catch (System.Exception ex)
        {
            RankedLog.Warning($"[MenuDump] Fehler beim Hierarchie-Dump: {ex.Message}");
        }
    }

    private static void DumpLogoDetail(StringBuilder sb, Transform root, string label)
    {
        // A missing logo node gives a "not found" line instead of an exception in DumpLogoNode.
        if (root == null)
        {
            sb.AppendLine($"[MenuDump] {label}: nicht gefunden.");
            return;
        }

        sb.AppendLine($"[MenuDump] === {label} im Detail ===");
        DumpLogoNode(sb, root, 0);
    }

    /// <summary>
    /// Recurses with no depth limit, so the whole subtree is written; each level adds two spaces of
    /// padding.
    /// </summary>
    private static void DumpLogoNode(StringBuilder sb, Transform node, int indent)
    {
        var pad = new string(' ', indent * 2);
        sb.AppendLine($"{pad}'{node.name}' {RectInfo(node)} active={node.gameObject.activeSelf} ({Components(node)})");

        var graphic = node.GetComponent<Graphic>();
        if (graphic != null)
        {
            // materialForRendering is the material after modifiers such as Mask have been applied,
            // so it can differ from graphic.material.
            var material = graphic.materialForRendering;
            var shader = material != null && material.shader != null ? material.shader.name : "-";
            var matName = material != null ? material.name : "-";
            sb.AppendLine($"{pad}  -> Graphic {graphic.GetType().Name}: color={graphic.color} material='{matName}' shader='{shader}'");

            if (graphic is Image image)
            {
                var spriteName = image.sprite != null ? image.sprite.name : "-";
                var texName = image.sprite != null && image.sprite.texture != null ? image.sprite.texture.name : "-";
                sb.AppendLine($"{pad}  -> Image: sprite='{spriteName}' texture='{texName}' type={image.type} fill={image.fillAmount}");
            }

            if (material != null)
            {
                // Lists the names of the material's texture properties, not the textures assigned
                // to them.
                var props = material.GetTexturePropertyNames();
                if (props != null && props.Length > 0)
                    sb.AppendLine($"{pad}  -> Textur-Slots: {string.Join(", ", props)}");
            }
        }

        var mask = node.GetComponent<Mask>();
        if (mask != null)
            sb.AppendLine($"{pad}  -> Mask: showMaskGraphic={mask.showMaskGraphic}");

        var animator = node.GetComponent<Animator>();
        if (animator != null)
        {
            var ctrl = animator.runtimeAnimatorController;
            var clips = ctrl != null && ctrl.animationClips != null
                ? string.Join(", ", System.Linq.Enumerable.Select(ctrl.animationClips, c => c != null ? $"{c.name} ({c.length:0.##}s, loop={c.isLooping})" : "?"))
                : "keine";
            sb.AppendLine($"{pad}  -> Animator: controller='{(ctrl != null ? ctrl.name : "-")}' clips=[{clips}] enabled={animator.enabled} speed={animator.speed}");
        }

        for (var i = 0; i < node.childCount; i++)
            DumpLogoNode(sb, node.GetChild(i), indent + 1);
    }

    /// <summary>
    /// Recurses while indent &lt; maxDepth, so with indent 1 and maxDepth 2 children and
    /// grandchildren are shown. Each line carries its index among its siblings.
    /// </summary>
    private static void DumpChildren(StringBuilder sb, Transform parent, int indent, int maxDepth)
    {
        var pad = new string(' ', indent * 2);
        for (var i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            // With includeInactive true, the search covers inactive objects and starts at the
            // child itself. The text shown can therefore come from the first deeper descendant
            // that has one.
            var tmp = child.GetComponentInChildren<TextMeshProUGUI>(true);
            var textInfo = tmp != null ? $" text='{tmp.text}'" : string.Empty;
            var image = child.GetComponent<Image>();
            var spriteInfo = image != null && image.sprite != null ? $" sprite='{image.sprite.name}' type={image.type}" : string.Empty;
            sb.AppendLine($"{pad}[{i}] '{child.name}' {RectInfo(child)} active={child.gameObject.activeSelf}{textInfo}{spriteInfo} ({Components(child)})");
            if (indent < maxDepth)
                DumpChildren(sb, child, indent + 1, maxDepth);
        }
    }

    private static string RectInfo(Transform t)
    {
        // UI nodes get anchors, pivot and size. A plain Transform gets only its local position and
        // scale.
        if (t is RectTransform rt)
            return $"pos={rt.anchoredPosition} size={rt.sizeDelta} scale={rt.localScale} pivot={rt.pivot} anchorMin={rt.anchorMin} anchorMax={rt.anchorMax}";
        return $"localPos={t.localPosition} scale={t.localScale}";
    }

    private static string Components(Transform t)
    {
        var comps = t.GetComponents<Component>();
        var names = new string[comps.Length];
        for (var i = 0; i < comps.Length; i++)
            names[i] = comps[i] != null ? comps[i].GetType().Name : "?";
        return string.Join(",", names);
    }
}
