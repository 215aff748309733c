/*
 * Shows an update message as a speech bubble on the main menu page while UpdateCheckService
 * reports an update. Attach creates a named container anchored at the page centre and tries to
 * clone the game's DevMessageUI bubble into it. If no clone can be made, it builds a plain bubble
 * with PeakWindowStyle; either way the content starts hidden. Each frame, Update reads the
 * service, toggles the content when visibility changes and copies the message into every label. It
 * also moves the container up and down when the bubble has no animation of its own, and logs one
 * position check after a short delay.
 */
using System;
using RankedPeak.Localization;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Menu;

/// <summary>
/// Update-Sprechblase im Hauptmenue. Wird wie das Saison-Schild
/// <b>geklont</b>: Vorlage ist PEAKs eigene Dev-Ansage (DevMessageUI),
/// deren Komponenten im Klon entfernt werden. Fehlt die Vorlage, wird eine
/// eigene Blase gebaut. Die Blase wird nur eingeblendet, solange ein Update
/// gemeldet wird.
/// </summary>
public class UpdateNoticeBubble : MonoBehaviour
{
    /// <summary>
    /// The offset is sin(t × 1.3) × 7, so the bubble moves 7 units above and below its rest
    /// position with a period of 2π / 1.3 ≈ 4.8 s.
    /// </summary>
    private const float BobAmplitude = 7f;
    private const float BobSpeed = 1.3f;
    /// <summary>
    /// Rest position of the container relative to the page centre. Update's bobbing also writes it,
    /// so changing these moves the bubble in both places.
    /// </summary>
    private const float BubbleX = 166f;
    private const float BubbleY = 385f;
    private const float FallbackWidth = 300f;
    private const float FallbackHeight = 76f;
    private const string BubbleName = "RankedUpdateBubble";
    private const string LogoName = "RankedLogo";

    private static readonly Color FallbackFill = new Color(0.98f, 0.86f, 0.42f);
    private static readonly Color FallbackText = new Color(0.27f, 0.19f, 0.06f);

    private void Awake()
    {
        // The random phase only sets where in the sine cycle the bobbing starts.
        _bobPhase = UnityEngine.Random.Range(0f, 10f);
        // Awake runs when the component is added in Attach. The diagnosis is therefore timed from
        // creation, not from when the bubble first shows.
        _diagnoseAt = Time.time + 1.5f; // Nach den Start-Zuweisungen ablesen.
    }

    private RectTransform _root;

    private RectTransform _clone;

    private GameObject _content;

    private TextMeshProUGUI[] _labels;

    private string _shownText;

    private float _bobPhase;

    private bool _bob;

    private bool _visible;

    private float _diagnoseAt;

    private bool _diagnosed;

    /// <summary>
    /// TryCloneVanilla puts the clone at (0, 0). If its local position later lies more than 1 unit
    /// from there (sqrMagnitude &gt; 1), something on the clone moved it, and that is logged at
    /// info level. The fallback bubble has no _clone, so nothing is logged for it.
    /// </summary>
    private void DiagnoseOnce()
    {
        try
        {
            if (_clone == null)
            {
                return;
            }

            var bubbleCloneLocalPosition = _clone.anchoredPosition;
            var diagnoseReport =
                $"[Menu] Update-Sprechblase nach 1,5 s: klonLokal={bubbleCloneLocalPosition} " +
                $"containerPos={_root.anchoredPosition} klonSkala={_clone.localScale}";
            if (bubbleCloneLocalPosition.sqrMagnitude > 1f)
            {
                RankedLog.Info(diagnoseReport + " - Animator verschiebt den Klon.");
            }
            else
            {
                RankedLog.Debug(diagnoseReport);
            }
        }
        catch (Exception exception)
        {
            RankedLog.Debug("[Menu] Diagnose der Update-Sprechblase fehlgeschlagen: " + exception.Message);
        }
    }

    /// <summary>
    /// _shownText starts null, so the first non-null message is always written. Null entries in the
    /// label array are skipped.
    /// </summary>
    private void SetText(string text)
    {
        if (text == _shownText)
        {
            return;
        }

        _shownText = text;
        foreach (var label in _labels)
        {
            if (label != null)
            {
                label.text = text;
            }
        }
    }

    private void Update()
    {
        // Returns until Attach has set up a root and at least one label. A bubble without labels
        // therefore stays hidden for good.
        if (_root == null || _labels is null || _labels.Length == 0)
        {
            return;
        }

        var updateCheckService = UpdateCheckService.Instance;
        var message = updateCheckService != null && updateCheckService.HasUpdate
            ? updateCheckService.Message
            : null;
        var visible = !string.IsNullOrEmpty(message);
        // SetActive is only called when visibility flips, not every frame.
        if (visible != _visible)
        {
            _visible = visible;
            if (_content != null)
            {
                _content.SetActive(visible);
            }
        }

        if (!visible)
        {
            return;
        }

        SetText(message);
        // Only the container moves, and the bubble moves with it as its child. Example: Y swings
        // between 378 and 392.
        if (_bob)
        {
            var bobOffset = Mathf.Sin((Time.time + _bobPhase) * BobSpeed) * BobAmplitude;
            _root.anchoredPosition = new Vector2(BubbleX, BubbleY + bobOffset);
        }

        // The check only runs while the bubble is visible. If no update is ever reported, no
        // diagnosis is logged.
        if (!_diagnosed && Time.time >= _diagnoseAt)
        {
            _diagnosed = true;
            DiagnoseOnce();
        }
    }

    public static void Attach(Transform mainPage)
    {
        // A child already named RankedUpdateBubble makes repeated calls do nothing.
        if (mainPage == null || mainPage.Find(BubbleName) != null)
        {
            return;
        }

        var container = new GameObject(BubbleName, typeof(RectTransform));
        container.transform.SetParent(mainPage, false);
        PlaceBehindIntroFade(container.transform, mainPage);

        var anchored = (RectTransform) container.transform;
        anchored.anchorMin = new Vector2(0.5f, 0.5f);
        anchored.anchorMax = new Vector2(0.5f, 0.5f);
        anchored.pivot = new Vector2(0f, 0.5f); // Spitze links
        // With the pivot on the left edge at half height, BubbleX is the left edge of the bubble,
        // not its centre.
        anchored.anchoredPosition = new Vector2(BubbleX, BubbleY);

        var notice = container.AddComponent<UpdateNoticeBubble>();
        notice._root = anchored;

        var bubbleClone = TryCloneVanilla(container.transform);
        if (bubbleClone != null)
        {
            // The container takes the clone's size, so both share the same rect.
            anchored.sizeDelta = bubbleClone.rect.size;
            notice._clone = bubbleClone;
            notice._content = bubbleClone.gameObject;
            notice._labels = bubbleClone.GetComponentsInChildren<TextMeshProUGUI>(true);
            // Own bobbing is used only when the clone has neither an Animator nor an Animation
            // anywhere below it.
            notice._bob = bubbleClone.GetComponentInChildren<Animator>(true) == null &&
                          bubbleClone.GetComponentInChildren<Animation>(true) == null;
            RankedLog.Info(
                $"[Menu] Update-Sprechblase aus Vanilla geklont: size={anchored.sizeDelta} " +
                $"labels={notice._labels.Length} eigenesSchweben={notice._bob}");
        }
        else
        {
            anchored.sizeDelta = new Vector2(FallbackWidth, FallbackHeight);
            var fallback = BuildFallback(container.transform);
            notice._content = fallback;
            notice._labels = fallback.GetComponentsInChildren<TextMeshProUGUI>(true);
            notice._bob = true;
            RankedLog.Warning("[Menu] Vanilla-Sprechblase (DevMessageUI) nicht gefunden - eigene Blase gebaut.");
        }

        if (notice._content != null)
        {
            // _visible also starts false, so Update turns the content on only once a message
            // appears.
            notice._content.SetActive(false); // erst wenn ein Update da ist
        }
    }

    private static void PlaceBehindIntroFade(Transform container, Transform mainPage)
    {
        // The container becomes the sibling directly after the logo, so it draws above it. If
        // neither name is found, it stays the last child.
        var logo = mainPage.Find(LogoName) ?? mainPage.Find("Logo");
        if (logo != null)
        {
            container.SetSiblingIndex(logo.GetSiblingIndex() + 1);
        }
    }

    private static RectTransform TryCloneVanilla(Transform parent)
    {
        try
        {
            var allInstances = UnityEngine.Object.FindObjectsByType<DevMessageUI>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (allInstances is null || allInstances.Length == 0)
            {
                return null;
            }

            // Clones the GameObject referenced by the first DevMessageUI's parent field, not the
            // object carrying that component.
            var source = allInstances[0].parent;
            if (source == null)
            {
                return null;
            }

            var bubbleClone = Instantiate(source, parent);
            bubbleClone.name = "Bubble";
            bubbleClone.SetActive(true);
            foreach (var originalBehaviour in bubbleClone.GetComponentsInChildren<DevMessageUI>(true))
            {
                Destroy(originalBehaviour); // Der Klon zeigt nicht PEAKs eigene Dev-Ansage
            }

            // A clone without a RectTransform is destroyed, and the caller falls back to the built
            // bubble.
            if (bubbleClone.transform is not RectTransform rectTransform)
            {
                Destroy(bubbleClone);
                return null;
            }

            // The size is read before the anchors collapse to a point. Otherwise a clone with
            // stretched anchors and a zero sizeDelta would end up with a size of zero.
            var size = rectTransform.rect.size;
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.sizeDelta = size; // Nur die Groesse belegen, Vanilla-Lage nicht mitnehmen
            rectTransform.localScale = Vector3.one;
            return rectTransform;
        }
        catch (Exception exception)
        {
            RankedLog.Warning("[Menu] Klonen der Vanilla-Sprechblase fehlgeschlagen: " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Builds a filled surface stretched over the container, a 20 × 20 square at its left edge
    /// rotated 45° as the tail, and a wrapping centred text label inset from the edges.
    /// </summary>
    private static GameObject BuildFallback(Transform parent)
    {
        var surface = PeakWindowStyle.CreateSurface(parent, "Bubble", FallbackFill, 16);
        var surfaceRect = (RectTransform) surface.transform;
        surfaceRect.anchorMin = Vector2.zero;
        surfaceRect.anchorMax = Vector2.one;
        surfaceRect.offsetMin = Vector2.zero;
        surfaceRect.offsetMax = Vector2.zero;

        var tail = (RectTransform) PeakWindowStyle.CreateSurface(surface.transform, "Tail", FallbackFill, 2).transform;
        tail.anchorMin = new Vector2(0f, 0.5f);
        tail.anchorMax = new Vector2(0f, 0.5f);
        tail.pivot = new Vector2(0.5f, 0.5f);
        // The rotated square's half-diagonal is about 14.1, so centred 6 units left of the edge it
        // reaches about 20 units out and 8 units into the bubble.
        tail.anchoredPosition = new Vector2(-6f, 0f);
        tail.sizeDelta = new Vector2(20f, 20f);
        tail.localEulerAngles = new Vector3(0f, 0f, 45f);

        var text = PeakWindowStyle.CreateText(surface.transform, "Text", string.Empty, 16f, FallbackText, TextAlignmentOptions.Center, false, 0f);
        text.textWrappingMode = TextWrappingModes.Normal;
        var textRect = (RectTransform) text.transform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        // Insets of 14 horizontally and 8 vertically. With the 300 × 76 fallback size this leaves
        // a 272 × 60 text area.
        textRect.offsetMin = new Vector2(14f, 8f);
        textRect.offsetMax = new Vector2(-14f, -8f);
        return surface.gameObject;
    }
}
