/*
 * Draws two overlays on the shared native canvas from values it reads off RaceService each frame:
 * a center countdown with a rulebook briefing beneath it, and a top-of-screen warning for the
 * race's final seconds. Update builds both lazily, rebuilds them when the canvas objects have been
 * destroyed, refreshes the end warning, and then picks a countdown, "go" or hidden state from the
 * start hold. The briefing text is cached in its label and regenerated only after being cleared,
 * which happens whenever no hold is running. The "go" deadline is pushed forward on every
 * countdown frame, so it is measured from the last frame with a positive hold.
 */
using System.Collections.Generic;
using RankedPeak.Localization;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui;

// Pre-race overlay, drawn center-screen: a big "3/2/1" while the server hold
// (ms_until_start) counts down, a "go" once as the hold is released, and
// below it a briefing of the rulebook being run.
public class RaceCountdownOverlay : MonoBehaviour
{
    /// <summary>
    /// Unscaled real seconds that "go" stays up after the hold reaches zero, because it is compared
    /// against Time.realtimeSinceStartup.
    /// </summary>
    private const float GoDisplaySeconds = 1.2f;

    private static readonly Color CountColor = new(1f, 1f, 1f, 0.95f);
    private static readonly Color GoColor = new(0.35f, 0.9f, 0.45f, 1f);
    private static readonly Color CaptionColor = new(0.94f, 0.96f, 1f, 0.95f);
    private static readonly Color AscentColor = new(0.62f, 0.78f, 1f, 1f);
    private static readonly Color ReviveColor = new(0.45f, 0.86f, 0.52f, 1f);

    private RectTransform _root = null!;
    private TextMeshProUGUI _numberLabel = null!;
    private TextMeshProUGUI _captionLabel = null!;
    private TextMeshProUGUI _briefLabel = null!;
    private bool _built;
    /// <summary>
    /// Starts at 0, so if the first observed hold is already zero or negative, no "go" is shown at
    /// all.
    /// </summary>
    private float _hideGoAt;

    private static readonly Color EndColor = new(0.98f, 0.72f, 0.3f, 0.95f);
    private static readonly Color EndUrgentColor = new(0.94f, 0.42f, 0.38f, 1f);

    /// <summary>
    /// Window in milliseconds: the end warning appears only when 0 &lt; MsUntilEnd &lt;= 30000.
    /// </summary>
    private const long EndWarningMs = 30_000;

    private RectTransform _endRoot = null!;
    private TextMeshProUGUI _endNumberLabel = null!;
    private TextMeshProUGUI _endCaptionLabel = null!;

    // Gives the label a private, already-outlined material instance so it
    // stands out, while every other label keeps the stock material.
    private static void AddContrast(TMP_Text? label, float outlineWidth)
    {
        // A null label or a label without a font leaves the label unchanged.
        TMP_FontAsset? font = label != null ? label.font : null;
        if (font == null) return;
        // Copies the font's material so the outline settings do not change every other label that
        // shares the stock material.
        var material = new Material(font.material);
        material.SetFloat("_OutlineWidth", outlineWidth);
        material.SetColor("_OutlineColor", new Color(0.07f, 0.06f, 0.05f, 0.9f));
        material.EnableKeyword("OUTLINE_ON");
        // Here label is non-null, because a non-null font could only have come from it.
        label!.fontSharedMaterial = material;
    }

    private void Update()
    {
        // Destroyed Unity objects compare equal to null, so a lost canvas clears _built and Build
        // creates fresh roots on the new one.
        if (_built && (_root == null || _endRoot == null))
            _built = false; // Canvas rebuilt; rehost both overlays
        if (!_built) Build();

        // Runs before the countdown branches so the end warning still updates when they return
        // early.
        UpdateEndWarning();

        long? untilStart = RaceService.Instance?.MsUntilStart;
        if (untilStart == null)
        {
            // Clearing the briefing here makes Show regenerate it for the next countdown.
            _briefLabel.text = string.Empty;
            Hide();
            return;
        }

        if (untilStart.Value > 0)
        {
            // Rounds up, so 2500 ms shows "3" and 1 ms shows "1"; a positive hold never shows "0".
            Show(string.Format("{0}", Mathf.CeilToInt(untilStart.Value / 1000f)),
                Loc.T("race.countdown.caption"), CountColor);
            _hideGoAt = Time.realtimeSinceStartup + GoDisplaySeconds;
            return;
        }

        // Once the hold has elapsed the briefing goes away, and Show will not rebuild it, because
        // the "go" caption is empty.
        _briefLabel.text = string.Empty;
        if (Time.realtimeSinceStartup < _hideGoAt)
            Show(Loc.T("race.countdown.go"), string.Empty, GoColor);
        else
            Hide();
    }

    // Urgent last-30-seconds HUD at the top of the screen. Only a climber
    // still in the race who is not spectating sees it.
    private void UpdateEndWarning()
    {
        RaceService? raceService = RaceService.Instance;
        long? until = raceService?.MsUntilEnd;
        bool warn = until != null && until.Value > 0
            && until.Value <= EndWarningMs
            && raceService!.IsSpectator == false
            && raceService.SelfIsOut == false;

        if (!warn)
        {
            // Only deactivates on a real change, avoiding a SetActive call every frame.
            if (_endRoot != null && _endRoot.gameObject.activeSelf)
                _endRoot.gameObject.SetActive(false);
            return;
        }

        NativeUiFactory.EnsureCanvasAlive();
        if (!_endRoot.gameObject.activeSelf)
        {
            _endRoot.gameObject.SetActive(true);
            // Called only when the warning turns visible, not every frame.
            NativeUiFactory.EnsureTopMost();
        }

        // Example: 10001 ms gives 11 in the normal color, and 10000 ms gives 10 in the urgent
        // color.
        int secs = Mathf.CeilToInt(until!.Value / 1000f);
        _endNumberLabel.text = secs.ToString();
        _endNumberLabel.color = secs <= 10 ? EndUrgentColor : EndColor;
        // Set every frame, so the caption follows the current Loc lookup.
        _endCaptionLabel.text = Loc.T("race.countdown.endCaption");
    }

    private void Show(string number, string caption, Color color)
    {
        NativeUiFactory.EnsureCanvasAlive();
        if (!_root.gameObject.activeSelf)
        {
            _root.gameObject.SetActive(true);
            NativeUiFactory.EnsureTopMost();
        }

        // Built once per countdown: only while the label is empty and a caption is present. If
        // CurrentRace is still null, it stays empty and is retried on the next frame.
        if (_briefLabel.text.Length == 0 && !string.IsNullOrEmpty(caption))
            _briefLabel.text = BuildBriefing();

        _numberLabel.text = number;
        _numberLabel.color = color;
        _captionLabel.text = caption;
        // Hides the caption row for "go", whose caption is empty.
        _captionLabel.gameObject.SetActive(!string.IsNullOrEmpty(caption));
    }

    private string BuildBriefing()
    {
        RaceInfo? race = RaceService.Instance?.CurrentRace;
        if (race == null)
            return string.Empty;

        // The first line always holds the colored ascent name, three spaces, and its description;
        // extra lines follow only for revive and custom rules.
        var lines = new List<string>
        {
            $"<color=#{ColorUtility.ToHtmlStringRGB(AscentColor)}>{RunConfigService.GetAscentName(race.Ascent)}</color>"
                + "   " + RunConfigService.GetAscentDescription(race.Ascent),
        };
        if (race.ReviveDead)
            lines.Add($"<color=#{ColorUtility.ToHtmlStringRGB(ReviveColor)}>{Loc.T("race.brief.revive", 4)}</color>");
        if (race.HasCustomRules)
            lines.Add($"<color=#{ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Danger)}>{Loc.T("race.brief.rules")}</color>");

        return string.Join("\n", lines);
    }

    private void Hide()
    {
        if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
    }

    private void Build()
    {
        // Set first so Update does not call Build again during this frame.
        _built = true;
        Canvas canvas = NativeUiFactory.GetCanvas();

        var rootGo = new GameObject("RankedPeak_RaceCountdown", typeof(RectTransform));
        rootGo.transform.SetParent(canvas.transform, false);
        _root = (RectTransform)rootGo.transform;
        _root.anchorMin = new Vector2(0.5f, 0.5f);
        _root.anchorMax = new Vector2(0.5f, 0.5f);
        _root.pivot = new Vector2(0.5f, 0.5f);
        // Centered on the screen, 60 units above the middle, in a 900x320 box.
        _root.anchoredPosition = new Vector2(0f, 60f);
        _root.sizeDelta = new Vector2(900f, 320f);

        _captionLabel = PeakWindowStyle.CreateText(_root, "Caption", string.Empty, 34f, CaptionColor,
            TextAlignmentOptions.Center, false, 8f);
        var captionRect = (RectTransform)_captionLabel.transform;
        captionRect.anchorMin = new Vector2(0f, 1f);
        captionRect.anchorMax = new Vector2(1f, 1f);
        captionRect.pivot = new Vector2(0.5f, 1f);
        captionRect.anchoredPosition = Vector2.zero;
        // A 44-unit caption strip pinned to the root's top edge.
        captionRect.sizeDelta = new Vector2(0f, 44f);

        _numberLabel = PeakWindowStyle.CreateText(_root, "Number", string.Empty, 200f, CountColor,
            TextAlignmentOptions.Center, true, 0f);
        var numberRect = (RectTransform)_numberLabel.transform;
        numberRect.anchorMin = Vector2.zero;
        numberRect.anchorMax = Vector2.one;
        numberRect.offsetMin = new Vector2(0f, 0f);
        // The number fills the root except the top 50 units, which sit under the caption.
        numberRect.offsetMax = new Vector2(0f, -50f);

        _briefLabel = PeakWindowStyle.CreateText(_root, "Briefing", string.Empty, 26f, CaptionColor,
            TextAlignmentOptions.Top, false, 0f);
        _briefLabel.textWrappingMode = TextWrappingModes.Normal;
        _briefLabel.lineSpacing = 12f;
        var briefRect = (RectTransform)_briefLabel.transform;
        briefRect.anchorMin = new Vector2(0f, 0f);
        briefRect.anchorMax = new Vector2(1f, 0f);
        // A top pivot on the bottom anchor hangs the briefing below the root box: 6 units down,
        // 120 tall, and 20 units narrower on each side.
        briefRect.pivot = new Vector2(0.5f, 1f);
        briefRect.anchoredPosition = new Vector2(0f, -6f);
        briefRect.sizeDelta = new Vector2(-40f, 120f);

        AddContrast(_numberLabel, 0.1f);
        AddContrast(_captionLabel, 0.12f);
        AddContrast(_briefLabel, 0.14f);

        // Starts hidden; Show activates it.
        _root.gameObject.SetActive(false);

        // HUD-style end warning docked just under the top edge of the screen,
        // drawn straight onto the canvas.
        var endGo = new GameObject("RankedPeak_RaceEndWarning", typeof(RectTransform));
        endGo.transform.SetParent(canvas.transform, false);
        _endRoot = (RectTransform)endGo.transform;
        _endRoot.anchorMin = new Vector2(0.5f, 1f);
        _endRoot.anchorMax = new Vector2(0.5f, 1f);
        _endRoot.pivot = new Vector2(0.5f, 1f);
        // Pinned 70 units below the top edge, in a 700x170 box.
        _endRoot.anchoredPosition = new Vector2(0f, -70f);
        _endRoot.sizeDelta = new Vector2(700f, 170f);

        _endCaptionLabel = PeakWindowStyle.CreateText(_endRoot, "Caption", string.Empty, 28f, CaptionColor,
            TextAlignmentOptions.Center, false, 8f);
        var endCaptionRect = (RectTransform)_endCaptionLabel.transform;
        endCaptionRect.anchorMin = new Vector2(0f, 1f);
        endCaptionRect.anchorMax = new Vector2(1f, 1f);
        endCaptionRect.pivot = new Vector2(0.5f, 1f);
        endCaptionRect.anchoredPosition = Vector2.zero;
        endCaptionRect.sizeDelta = new Vector2(0f, 36f);

        _endNumberLabel = PeakWindowStyle.CreateText(_endRoot, "Number", string.Empty, 110f, EndColor,
            TextAlignmentOptions.Center, true, 0f);
        var endNumberRect = (RectTransform)_endNumberLabel.transform;
        endNumberRect.anchorMin = Vector2.zero;
        endNumberRect.anchorMax = Vector2.one;
        endNumberRect.offsetMin = Vector2.zero;
        // The number fills the box below the 36-unit caption strip.
        endNumberRect.offsetMax = new Vector2(0f, -36f);

        AddContrast(_endNumberLabel, 0.1f);
        AddContrast(_endCaptionLabel, 0.12f);

        // Starts hidden; UpdateEndWarning activates it inside the warning window.
        _endRoot.gameObject.SetActive(false);
    }
}
