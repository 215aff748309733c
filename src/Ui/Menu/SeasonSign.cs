/*
 * Adds a season sign to the menu by cloning the game's rotation sign and keeps its text current.
 * Attach chooses a template with PickSource and clones it into the same parent as
 * RankedSeasonSign. It then strips the cloned behaviours, places the clone below the template and
 * adds a SeasonSign, which Bind wires to a title label and a countdown label. Each frame, Update
 * writes the current season name and the time left until DailySeedService.GetNextSeasonResetUtc. A
 * RankedSeasonSign already present under the parent makes Attach return, so repeated calls do not
 * stack signs.
 */
using System;
using System.Globalization;
using RankedPeak.Localization;
using RankedPeak.Seeds;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Menu;

/// <summary>
/// Saison-Schild unter dem Rotations-Schild, optisch identisch zu diesem.
/// Es wird <b>geklont</b> statt von Null gebaut: dieselbe Papier-Textur,
/// derselbe Rahmen, dieselbe Schrift, derselbe Aufbau.
/// Geklont wird <c>NextLevelUI</c>, die vanillische Rotationsanzeige. Die
/// geklonten <c>NextLevelUI</c>- und <c>LocalizedText</c>-Komponenten werden
/// entfernt, damit nichts die eigenen Texte ueberschreibt.
///
/// Position wird NICHT uebernommen, sondern relativ zur Vorlage berechnet.
/// Als Vorlage wird bevorzugt ein aktives Schild mit Timer-Referenz gewaehlt.
/// </summary>
public class SeasonSign : MonoBehaviour
{
    /// <summary>
    /// Vertical gap in anchored-position units between the bottom of the template and the top of
    /// the clone.
    /// </summary>
    private const float GapBelowVanillaSign = 12f;

    private TextMeshProUGUI _titleLabel;

    private TextMeshProUGUI _timerLabel;

    public static void Attach()
    {
        try
        {
            var allUI = FindObjectsByType<NextLevelUI>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (allUI is null || allUI.Length == 0)
            {
                RankedLog.Warning("[Menu] Rotations-Schild (NextLevelUI) nicht gefunden - kein Saison-Schild.");
                return;
            }

            var rotationSign = PickSource(allUI);
            if (rotationSign == null)
            {
                RankedLog.Warning("[Menu] Kein brauchbares Rotations-Schild - kein Saison-Schild.");
                return;
            }

            // Placement relies on anchoredPosition and the sibling index, so a template without a
            // RectTransform or a parent is skipped silently.
            if (rotationSign.transform is not RectTransform sourceRect || sourceRect.parent == null)
            {
                return;
            }

            var parent = sourceRect.parent;
            if (parent.Find("RankedSeasonSign") != null)
            {
                return;
            }

            // The countdown object's name is read from the template. Instantiate keeps child
            // names, so Bind can find the same label in the clone by this name.
            var originalTimerMarker = rotationSign.timer != null ? rotationSign.timer.gameObject.name : null;
            var clone = Instantiate(rotationSign.gameObject, parent);
            clone.name = "RankedSeasonSign";

            // Activated explicitly because the chosen template may be inactive.
            clone.SetActive(true);
            foreach (var nextLevelUI in clone.GetComponentsInChildren<NextLevelUI>(true))
            {
                Destroy(nextLevelUI); // Don't keep showing the next map.
            }

            foreach (var localizedText in clone.GetComponentsInChildren<LocalizedText>(true))
            {
                Destroy(localizedText); // Their localization update swallows our own text.
            }

            var cloneRect = (RectTransform)clone.transform;
            // Example: template at (0, -100) with height 80 gives a clone at (0, -100 - (80 + 12))
            // = (0, -192).
            cloneRect.anchoredPosition = sourceRect.anchoredPosition - new Vector2(0f, sourceRect.rect.height + GapBelowVanillaSign);
            clone.transform.SetSiblingIndex(sourceRect.GetSiblingIndex() + 1);
            clone.AddComponent<SeasonSign>().Bind(clone, originalTimerMarker);
            RankedLog.Info(
                $"[Menu] Saison-Schild geklont: pos={cloneRect.anchoredPosition} " +
                $"(Vorlage {sourceRect.anchoredPosition}, Hoehe {sourceRect.rect.height})");
        }
        catch (Exception exception)
        {
            RankedLog.Error($"[Menu] Saison-Schild fehlgeschlagen: {exception}");
        }
    }

    private static NextLevelUI PickSource(NextLevelUI[] candidates)
    {
        NextLevelUI nextLevelUI = null;
        var bestRank = int.MinValue;
        foreach (var candidate in candidates)
        {
            if (candidate == null)
            {
                continue;
            }

            if (candidate.transform is not RectTransform rect || rect.parent == null)
            {
                continue;
            }

            // Active adds 4 and having a timer adds 2, then ×1000 minus the sibling index.
            // Example: active with timer at index 3 scores 5997, and active without timer at index
            // 0 scores 4000. Activity always outweighs the timer, and among equal flags the lower
            // sibling index wins. Because the comparison is strict, the earlier candidate in the
            // array wins an exact tie.
            var rank = 0;
            rank += candidate.gameObject.activeInHierarchy ? 4 : 0;
            rank += candidate.timer != null ? 2 : 0;
            rank = rank * 1000 - rect.GetSiblingIndex();
            if (rank <= bestRank)
            {
                continue;
            }

            bestRank = rank;
            nextLevelUI = candidate;
        }

        return nextLevelUI;
    }

    /// <summary>
    /// The label named like the template's countdown becomes _timerLabel, and the first active
    /// label with visible text becomes the title. If no label qualifies, the first label not named
    /// like the countdown is used. When several labels share the countdown name, the last one wins.
    /// </summary>
    private void Bind(GameObject clone, string timerName)
    {
        var labels = clone.GetComponentsInChildren<TextMeshProUGUI>(true);
        foreach (var label in labels)
        {
            if (timerName != null && label.gameObject.name == timerName)
            {
                _timerLabel = label;
            }
            else if (_titleLabel == null && label.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(label.text))
            {
                _titleLabel = label;
            }
        }

        if (_titleLabel == null)
        {
            foreach (var label in labels)
            {
                if (timerName == null || label.gameObject.name != timerName)
                {
                    _titleLabel = label;
                    break;
                }
            }
        }

        if (_timerLabel == null)
        {
            RankedLog.Warning("[Menu] Countdown-Zeile im Saison-Schild nicht erkannt.");
        }

        // This only logs which labels were found; a failure here is logged at debug level and
        // ignored.
        try
        {
            var labelNames = new string[labels.Length];
            for (var i = 0; i < labels.Length; i++)
            {
                labelNames[i] = labels[i].gameObject.name + (labels[i].gameObject.activeInHierarchy ? "" : " (inaktiv)");
            }

            RankedLog.Info(
                "[Menu] Saison-Schild Beschriftungen: " + string.Join(", ", labelNames) +
                " | Countdown='" + timerName +
                "' | Ueberschrift='" + (_titleLabel != null ? _titleLabel.gameObject.name : "-") + "'");
        }
        catch (Exception exception)
        {
            RankedLog.Debug("[Menu] Saison-Schild Diagnose fehlgeschlagen: " + exception.Message);
        }
    }

    /// <summary>
    ///     Liest <c>DailySeedService.CurrentSeason</c> jeden Frame und setzt
    ///     Ueberschrift und Countdown nur, wenn sich der Text aendert.
    /// </summary>
    private void Update()
    {
        // Without a title label nothing is updated, not even the countdown.
        if (_titleLabel == null)
        {
            return;
        }

        var seedService = DailySeedService.Instance;
        var seasonCurrent = seedService != null ? seedService.CurrentSeason : null;
        // An empty or missing season shows the "unknown" text; otherwise the season name is passed
        // into the title text.
        var seasonCurrentText = string.IsNullOrEmpty(seasonCurrent)
            ? Loc.T("season.sign.unknown")
            : Loc.T("season.sign.title", seasonCurrent);
        // Assigning only on a change keeps the label from being rewritten every frame.
        if (!string.Equals(_titleLabel.text, seasonCurrentText, StringComparison.Ordinal))
        {
            _titleLabel.text = seasonCurrentText;
        }

        if (_timerLabel == null)
        {
            return;
        }

        var seasonNextTimeText = FormatRemaining(DailySeedService.GetNextSeasonResetUtc() - DateTime.UtcNow);
        if (!string.Equals(_timerLabel.text, seasonNextTimeText, StringComparison.Ordinal))
        {
            _timerLabel.text = seasonNextTimeText;
        }
    }

    /// <summary>
    /// Examples: zero or less gives "-- -- --"; 5 h 3 min 9 s gives "5h 3m 9s"; 2 days 7 h 40 min
    /// gives "2d 7h", dropping the minutes. InvariantCulture keeps the digits the same in every
    /// locale.
    /// </summary>
    private static string FormatRemaining(TimeSpan remaining)
    {
        return remaining <= TimeSpan.Zero
            ? "-- -- --" :
            (remaining.TotalDays < 1d
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}h {1}m {2}s",
                    remaining.Hours,
                    remaining.Minutes,
                    remaining.Seconds)
                : string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}d {1}h",
                    (int) remaining.TotalDays,
                    remaining.Hours));
    }
}
