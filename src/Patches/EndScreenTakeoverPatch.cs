/*
 * Replaces the vanilla results report with a ranked summary, but only when the race timer holds a
 * finished run record. The Initialize postfix logs the sheet layout once, then BuildTakeover
 * climbs four parents up from the timeline panel to reach the sheet and gives it a fixed size. It
 * hands the total time, the banner labels and a verdict to an EndScreenTakeover component, hides
 * the scout windows and then reuses the column's second and third sections. Those become the
 * splits panel and either live race standings (handed to the overlay to fill) or static run info.
 * Active records whether this takeover happened; any exception sets it to false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using RankedPeak.Localization;
using RankedPeak.Models;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Patches;

/// <summary>
/// Übernimmt den Ergebnisbildschirm. Nach Vanilla-EndScreen.Initialize bekommt das Blatt
/// ein festes Maß, die Gesamtzeit und das Verdikt kommen auf die Vanilla-Anzeige, die Scout-Fenster
/// werden unsichtbar und zwei Sektionen zeigen die Splits sowie Rennstand bzw. Run-Infos.
/// Ohne abgeschlossenen Run bleibt der Vanilla-Bericht.
/// </summary>
[HarmonyPatch(typeof(EndScreen), "Initialize")]
public static class EndScreenTakeoverPatch
{
    /// <summary>Name des eigenen Inhalts-Containers in einer Sektion.</summary>
    private const string ContentName = "RankedPeak_Content";

    /// <summary>Das Blatt bekommt ein festes Maß.</summary>
    private const float PaperWidth = 780f;
    /// <summary>
    /// Inside a section the content area loses 8 px at the bottom and 34 px at the top, so a box of
    /// this height leaves 175 - 42 = 133 px for rows in the splits panel.
    /// </summary>
    private const float PaperHeight = 580f;

    /// <summary>Feste Höhen der beiden Sektionen.</summary>
    private const float SplitsBoxHeight = 175f;
    /// <summary>
    /// 215 - 42 = 173 px of content, which fits the 16 px header plus eight 18 px rows starting at
    /// y = 20 (the last row ends at 20 + 7 * 18 + 18 = 164).
    /// </summary>
    private const float StandingsBoxHeight = 215f;
    /// <summary>
    /// Tied to StandingsBoxHeight: raising it past 8 pushes rows below the 173 px content area.
    /// </summary>
    private const int MaxStandingRows = 8;

    /// <summary>Einmaliger Struktur-Dump des Ergebnisbildschirms.</summary>
    private static bool _structureLogged;

    /// <summary>
    /// True nur, wenn der Bericht wirklich übernommen wurde.
    /// </summary>
    public static bool Active { get; private set; }

    /// <summary>Postfix nach Vanilla-Initialize: der Bericht entsteht nach der Vanilla-Befüllung.</summary>
    [HarmonyPostfix]
    public static void InitializePostfix(EndScreen __instance)
    {
        // A failure anywhere in dumping or building leaves Active false, so other code treats the
        // screen as vanilla.
        try
        {
            // Runs before BuildTakeover so that the dump shows the sheet before it is resized and
            // its sections are rewritten.
            LogStructureOnce(__instance);
            // Set on every Initialize call, so a later screen without a finished run resets Active
            // to false.
            Active = BuildTakeover(__instance);
        }
        catch (Exception ex)
        {
            Active = false;
            RankedLog.Error($"[EndScreen] Uebernahme fehlgeschlagen: {ex}");
        }
    }

    /// <summary>
    /// Baut den Bericht auf dem Blatt auf. Liefert true, wenn er übernommen wurde;
    /// ohne abgeschlossenen Run false (Vanilla bleibt).
    /// </summary>
    private static bool BuildTakeover(EndScreen endScreen)
    {
        // A null EndScreen also ends up here through the null panel.
        RectTransform timelinePanel = endScreen != null ? endScreen.timelinePanel : null;
        if (timelinePanel == null)
        {
            RankedLog.Warning("[EndScreen] timelinePanel fehlt - Bericht bleibt Vanilla.");
            return false;
        }

        RaceTimer timer = RaceTimer.Instance;
        RunRecord record = timer != null ? timer.LastRunRecord : null;
        // Both conditions are required: a record left over while the timer is in any state other
        // than Finished keeps the vanilla report.
        if (record == null || timer.State != TimerState.Finished)
        {
            RankedLog.Info("[EndScreen] Kein abgeschlossener Run - Bericht bleibt Vanilla.");
            return false;
        }

        // Vanilla-Hierarchie: timelinePanel > Sektion > Spalte > ... > Blatt.
        Transform sectionBox = timelinePanel.parent;
        // Each step is guarded so that a missing level yields null instead of throwing; a null
        // ground makes sheet null, so checking column and sheet covers every level.
        Transform column = sectionBox != null ? sectionBox.parent : null;
        Transform ground = column != null ? column.parent : null;
        Transform sheet = ground != null ? ground.parent : null;
        if (column == null || sheet == null)
        {
            RankedLog.Warning("[EndScreen] Berichtsaufbau unerwartet - Bericht bleibt Vanilla.");
            return false;
        }

        // The cast throws if the sheet is not a RectTransform; the postfix's catch then sets
        // Active to false.
        RectTransform paperRect = (RectTransform)sheet;
        paperRect.sizeDelta = new Vector2(PaperWidth, PaperHeight);

        TMP_Text timeLabel = endScreen.endTime;
        // The current race comes first; after it has closed, the last finished race keeps the race
        // verdict and standings available.
        RaceInfo race = RaceService.Instance?.CurrentRace ?? RaceService.Instance?.LastFinishedRace; // Ergebnis auch nach Rennende
        // A repeated Initialize on the same EndScreen reuses the component instead of stacking a
        // second one.
        EndScreenTakeover overlay = endScreen.gameObject.GetComponent<EndScreenTakeover>()
                                    ?? endScreen.gameObject.AddComponent<EndScreenTakeover>();
        overlay.Initialize(timeLabel, FormatTime(record.TotalMs), CollectBannerLabels(endScreen),
                           BannerText(record, race));

        HideScoutWindows(endScreen);
        WidenTimeBox(endScreen);

        // Only used in the debug line below.
        float columnHeight = ((RectTransform)column).rect.height;
        List<Transform> sections = CollectBoxes(column);
        RankedLog.Debug($"[EndScreen] Blatt {PaperWidth}x{PaperHeight}, Spaltenhoehe {columnHeight:0.#}, " +
                        $"{sections.Count} Sektionen.");
        // Section 0 is left as it is; with only one or two children the missing panel is simply
        // skipped.
        Transform splitsBox = sections.Count > 1 ? sections[1] : null;
        Transform raceBox = sections.Count > 2 ? sections[2] : null;

        if (splitsBox != null)
        {
            RectTransform splits = PrepareBox(splitsBox, Loc.T("summary.box.splits"), timeLabel, SplitsBoxHeight);
            FillSplits(splits, record, timeLabel);
        }

        if (raceBox != null)
        {
            string title = race != null ? Loc.T("summary.box.race") : Loc.T("summary.box.run");
            RectTransform standings = PrepareBox(raceBox, title, timeLabel, StandingsBoxHeight);
            // In a race the rows start empty and the overlay keeps filling them; in a solo run the
            // panel is written once from the record.
            if (race != null)
            {
                List<TextMeshProUGUI> rows = CreateStandingRows(standings, timeLabel);
                overlay.TrackStandings(standings, timeLabel, rows);
            }
            else
            {
                FillRunInfo(standings, record, timeLabel);
            }
        }

        RankedLog.Info($"[EndScreen] Bericht uebernommen ({(race != null ? "Race" : "Solo")}, " +
                       $"{record.Splits.Count} Splits).");
        return true;
    }

    /// <summary>
    /// Sammelt die Texte der fünf Vanilla-Ergebnisbanner und entfernt ihre LocalizedText-Komponenten,
    /// damit das eigene Verdikt nicht überschrieben wird.
    /// </summary>
    private static TMP_Text[] CollectBannerLabels(EndScreen endScreen)
    {
        // Banners that are null are skipped below, so any subset of the five may exist.
        GameObject[] banners =
        {
            endScreen.peakBanner,
            endScreen.peakNadirBanner,
            endScreen.deadBanner,
            endScreen.yourFriendsWonBanner,
            endScreen.miniWinBanner,
        };
        List<TMP_Text> texts = new List<TMP_Text>();
        foreach (GameObject banner in banners)
        {
            if (banner == null)
            {
                continue;
            }

            // includeInactive is true, so labels on banners that are currently hidden are
            // collected too.
            foreach (TMP_Text label in banner.GetComponentsInChildren<TMP_Text>(true))
            {
                LocalizedText loc = label.GetComponent<LocalizedText>();
                if (loc != null)
                {
                    // Without this, the localization component could write its own text back over
                    // the verdict set by the overlay.
                    UnityEngine.Object.DestroyImmediate(loc);
                }

                texts.Add(label);
            }
        }

        return texts.ToArray();
    }

    private static string BannerText(RunRecord record, RaceInfo race)
    {
        // Death and abort take priority over any race placement.
        if (record.Result == RunResult.Died)
        {
            return Loc.T("verdict.died");
        }

        if (record.Result == RunResult.Aborted)
        {
            return Loc.T("verdict.aborted");
        }

        if (race != null)
        {
            // The local player is matched by Steam ID; if not found, me is null.
            RaceParticipant me = race.Participants.Find(
                p => p.SteamId == SteamIdentity.GetSteamId64());
            if (me != null && me.Rank == 1)
            {
                return Loc.T("verdict.raceWon");
            }

            // me?.Rank.HasValue is null when me is null, so "== true" covers both a missing entry
            // and a missing rank. Example: rank 3 gives placeN with 3, and no rank gives
            // verdict.finished.
            return me?.Rank.HasValue == true ? Loc.T("verdict.placeN", me.Rank) : Loc.T("verdict.finished");
        }

        // Reached only for a completed solo run.
        return Loc.T("verdict.done");
    }

    /// <summary>
    /// Die Vanilla-Scout-Fenster werden unsichtbar: sie ignorieren das Layout und ihre CanvasGroup
    /// fällt auf alpha 0.
    /// </summary>
    private static void HideScoutWindows(EndScreen endScreen)
    {
        if (endScreen.scoutWindows == null)
        {
            return;
        }

        foreach (EndScreenScoutWindow window in endScreen.scoutWindows)
        {
            if (window == null)
            {
                continue;
            }

            LayoutElement layout = window.GetComponent<LayoutElement>() ?? window.gameObject.AddComponent<LayoutElement>();
            // Taking the windows out of layout frees their space for the sections, and alpha 0
            // hides them while leaving the objects active.
            layout.ignoreLayout = true;
            CanvasGroup group = window.GetComponent<CanvasGroup>() ?? window.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
        }
    }

    /// <summary>
    /// Verbreitert die Box der Vanilla-Zeitanzeige, damit die volle Zeit ohne Umbruch passt.
    /// </summary>
    private static void WidenTimeBox(EndScreen endScreen)
    {
        TMP_Text timeLabel = endScreen.endTime;
        if (timeLabel == null)
        {
            return;
        }

        Transform parent = timeLabel.transform.parent;
        if (parent == null)
        {
            return;
        }

        LayoutElement size = parent.GetComponent<LayoutElement>() ?? parent.gameObject.AddComponent<LayoutElement>();
        // flexibleWidth 0 stops the layout from stretching or shrinking the box away from 340 px.
        size.preferredWidth = 340f;
        size.flexibleWidth = 0f;
        timeLabel.textWrappingMode = TextWrappingModes.NoWrap;
        timeLabel.overflowMode = TextOverflowModes.Overflow;
    }

    /// <summary>Die Sektionen der Spalte in ihrer Reihenfolge.</summary>
    private static List<Transform> CollectBoxes(Transform column)
    {
        List<Transform> boxes = new List<Transform>();
        for (int i = 0; i < column.childCount; i++)
        {
            // Sibling order is kept, which is what the index-based choice of sections in
            // BuildTakeover relies on.
            boxes.Add(column.GetChild(i));
        }

        return boxes;
    }

    /// <summary>
    /// Richtet eine Vanilla-Sektion als Panel ein: feste Höhe, der "Title" wird zur Überschrift
    /// (ohne LocalizedText), alles außer Titel und Border wird ausgeblendet, und ein neuer
    /// Inhalts-Container wird angelegt.
    /// </summary>
    private static RectTransform PrepareBox(Transform box, string title, TMP_Text template, float height)
    {
        RectTransform boxRect = (RectTransform)box;

        LayoutElement size = box.GetComponent<LayoutElement>() ?? box.gameObject.AddComponent<LayoutElement>();
        size.preferredHeight = height;
        size.flexibleHeight = 0f;
        // Sets the height directly as well as through the LayoutElement, so it applies whether or
        // not a layout group drives the box.
        boxRect.sizeDelta = new Vector2(boxRect.sizeDelta.x, height);

        // Removes the container from an earlier takeover of the same box so that repeated
        // Initialize calls do not stack content.
        Transform old = box.Find(ContentName);
        if (old != null)
        {
            UnityEngine.Object.DestroyImmediate(old.gameObject);
        }

        // DestroyImmediate above has already removed the old container, and the new one is created
        // after this loop, so it is never hidden here.
        for (int i = 0; i < box.childCount; i++)
        {
            Transform child = box.GetChild(i);
            if (child.name == "Title")
            {
                LocalizedText loc = child.GetComponent<LocalizedText>();
                if (loc != null)
                {
                    UnityEngine.Object.DestroyImmediate(loc);
                }

                TMP_Text titleText = child.GetComponent<TMP_Text>();
                if (titleText != null)
                {
                    titleText.text = title;
                }
            }
            else if (child.name != "Border")
            {
                // Deactivated rather than destroyed, so the vanilla objects remain in the
                // hierarchy.
                child.gameObject.SetActive(false); // übriger Vanilla-Inhalt der Sektion
            }
        }

        GameObject contentGo = new GameObject(ContentName, typeof(RectTransform));
        contentGo.transform.SetParent(box, false);
        RectTransform content = (RectTransform)contentGo.transform;
        // Stretches to the whole box, then insets 12 px left and right, 8 px at the bottom and 34
        // px at the top.
        content.anchorMin = Vector2.zero;
        content.anchorMax = Vector2.one;
        content.offsetMin = new Vector2(12f, 8f);
        content.offsetMax = new Vector2(-12f, -34f); // Platz für die Panel-Überschrift

        return content;
    }

    /// <summary>Die Splits-Karte: Kopfzeile + bis zu sechs Segment-Zeilen in festen 18-px-Zeilen.</summary>
    private static void FillSplits(RectTransform content, RunRecord record, TMP_Text template)
    {
        // TextMeshPro <pos=…%> tags place the columns at fixed fractions of the width, so header
        // and rows line up without separate objects.
        TextMeshProUGUI header = CreateLabel(content, "Header",
                                      "#" +
                                      "<pos=12%>" + Loc.T("summary.col.segment") +
                                      "<pos=55%>" + Loc.T("summary.col.total") +
                                      "<pos=80%>" + Loc.T("summary.col.time"),
                                      template, fontSize: 11f, alpha: 0.55f);
        Place(header, 0f, 16f);

        // Six rows end at 20 + 5 * 18 + 18 = 128 px, inside the 133 px available; further splits
        // are not shown.
        int rows = Math.Min(record.Splits.Count, 6);
        for (int i = 0; i < rows; i++)
        {
            SplitRecord split = record.Splits[i];
            // Segment time is the difference from the previous split. Example: splits at 60000 and
            // 150000 ms make the second row show 02:30.000 total and 01:30.000 segment.
            long prev = i > 0 ? record.Splits[i - 1].ElapsedMs : 0;

            TextMeshProUGUI row = CreateLabel(content, $"Split{i}",
                                       $"{i + 1}" +
                                       "<pos=12%>" + split.SegmentName +
                                       "<pos=55%>" + FormatTime(split.ElapsedMs) +
                                       "<pos=80%>" + FormatTime(split.ElapsedMs - prev),
                                       template, fontSize: 13f, alpha: 0.95f);
            Place(row, 20f + i * 18f, 18f);
        }
    }

    /// <summary>
    /// Die Standings-Karte: Kopfzeile mit dem Raumcode und acht feste, zunächst leere 18-px-Zeilen.
    /// </summary>
    private static List<TextMeshProUGUI> CreateStandingRows(RectTransform content, TMP_Text template)
    {
        // Same lookup as in BuildTakeover; with no race the header shows only "RACE ".
        RaceInfo race = RaceService.Instance?.CurrentRace ?? RaceService.Instance?.LastFinishedRace; // Ergebnis auch nach Rennende
        string raceLabel = race != null ? race.InviteCode : string.Empty;
        TextMeshProUGUI header = CreateLabel(content, "Header",
                                      "RACE " + raceLabel +
                                      "<pos=45%>" + Loc.T("summary.col.player") +
                                      "<pos=80%>" + Loc.T("summary.col.time"),
                                      template, fontSize: 11f, alpha: 0.55f);
        Place(header, 0f, 16f);

        List<TextMeshProUGUI> rows = new List<TextMeshProUGUI>();
        for (int i = 0; i < MaxStandingRows; i++)
        {
            TextMeshProUGUI row = CreateLabel(content, $"Standing{i}", string.Empty, template, fontSize: 13f, alpha: 0.85f);
            Place(row, 20f + i * 18f, 18f);
            // The overlay is expected to fill and activate rows; unused ones stay hidden.
            row.gameObject.SetActive(false); // leere Zeilen bleiben unsichtbar
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>Die Run-Info-Karte (kein Rennen): Modus, Karte, Ascent, Seed, Route und Ergebnis.</summary>
    private static void FillRunInfo(RectTransform content, RunRecord record, TMP_Text template)
    {
        RaceTimer timer = RaceTimer.Instance;
        // The first entry packs mode, map and ascent into one line, so the panel has three fixed
        // lines plus at most one result line.
        List<string> lines = new List<string>
        {
            Loc.T("summary.info.mode", record.Mode) + "      " +
            Loc.T("summary.info.map", record.MapName, MapCatalog.ToDisplaySignature(record.BiomeId)) + "      " +
            Loc.T("summary.info.ascent", record.AscentLevel, record.GameVersion),
            Loc.T("summary.info.seed", record.Seed),
            Loc.T("summary.info.route", RunConfigService.GetRouteName(record.RouteIndex, record.LevelIndex)) +
                (string.IsNullOrEmpty(record.RouteBiomeName) ? string.Empty : " (" + record.RouteBiomeName + ")"),
        };
        // A completed run with no timer adds no result line.
        if (record.Result == RunResult.Completed && timer != null)
        {
            lines.Add(timer.LastRunWasPersonalBest
                ? Loc.T("summary.newPb")
                : Loc.T("summary.pbDelta", FormatDelta(timer.LastRunDeltaToPbMs)));
        }
        else if (record.Result != RunResult.Completed)
        {
            lines.Add(Loc.T(record.Result == RunResult.Died ? "hud.died" : "hud.aborted"));
        }

        for (int i = 0; i < lines.Count; i++)
        {
            // Lines are 20 px tall starting at y = 4, so four lines sit at 4, 24, 44 and 64.
            Place(CreateLabel(content, $"Info{i}", lines[i], template, fontSize: 13f, alpha: 0.9f),
                  4f + i * 20f, 20f);
        }
    }

    /// <summary>
    /// Tabellensortierung: Ankunft vor Unterwegs vor Aufgabe – bei Ankunft nach Rang, sonst nach
    /// Fortschritt.
    /// </summary>
    private static int CompareStandings(RaceParticipant a, RaceParticipant b)
    {
        int Weight(RaceParticipant p) => p.State == "finished" ? 0
            : p.State == "dnf" ? 2 : 1;
        int byState = Weight(a).CompareTo(Weight(b));
        if (byState != 0)
        {
            return byState;
        }

        return Weight(a) == 0 ? (a.Rank ?? int.MaxValue).CompareTo(b.Rank ?? int.MaxValue)
                              : b.Progress.CompareTo(a.Progress);
    }

    /// <summary>
    /// Textzeile für die Panel-Tabelle. Schrift und Farbe kommen vom Vanilla-Text.
    /// </summary>
    private static TextMeshProUGUI CreateLabel(RectTransform parent, string name, string text,
                                               TMP_Text template, float fontSize, float alpha)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
        // Font and material are copied only together, and only when the template has a font;
        // otherwise the TextMeshPro default font stays.
        if (template != null && template.font != null)
        {
            label.font = template.font;
            label.fontSharedMaterial = template.fontSharedMaterial;
        }

        label.text = text;
        label.fontSize = fontSize;
        // Without a template a fixed dark colour is used; the alpha argument replaces the
        // template's alpha in both cases.
        Color color = template != null ? template.color : new Color(0.25f, 0.22f, 0.19f);
        color.a = alpha;
        label.color = color;
        label.alignment = TextAlignmentOptions.Left;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
        // Labels do not block pointer input for the screen's own controls.
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// Anchors the label to the top edge at full width; y counts downward from the top, so y = 20
    /// gives anchoredPosition (0, -20).
    /// </summary>
    private static void Place(TextMeshProUGUI label, float y, float height)
    {
        RectTransform rt = (RectTransform)label.transform;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(0f, -y);
        rt.sizeDelta = new Vector2(0f, height);
    }

    /// <summary>
    /// Einmaliger Struktur-Dump: das Blatt mit seinen Kindern und der umschließende Canvas mit seinen Kindern.
    /// </summary>
    private static void LogStructureOnce(EndScreen endScreen)
    {
        if (_structureLogged || endScreen == null || endScreen.timelinePanel == null)
        {
            return;
        }

        // The flag is set before the sheet lookup, so at most one dump is attempted per session
        // even when the sheet is missing.
        _structureLogged = true;
        // The same four-parent walk as in BuildTakeover, done here with null-conditional steps.
        Transform paper = endScreen.timelinePanel.parent?.parent?.parent?.parent;
        if (paper == null)
        {
            return;
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"[EndScreenDump] Blatt '{paper.name}' {Describe(paper)}");
        for (int i = 0; i < paper.childCount; i++)
        {
            Transform child = paper.GetChild(i);
            sb.AppendLine($"  [{i}] {Describe(child)}");
        }

        Transform canvas = paper.parent;
        if (canvas != null)
        {
            sb.AppendLine($"[EndScreenDump] Canvas '{canvas.name}' Kinder:");
            for (int i = 0; i < canvas.childCount; i++)
            {
                Transform child = canvas.GetChild(i);
                sb.AppendLine($"  [{i}] {Describe(child)}");
            }
        }

        RankedLog.Debug(sb.ToString());
    }

    private static string Describe(Transform t)
    {
        // Only RectTransforms carry layout data; other transforms log just their name and active
        // state.
        return t is RectTransform rt
            ? $"'{t.name}' pos={rt.anchoredPosition} size={rt.sizeDelta} " +
              $"anchorMin={rt.anchorMin} anchorMax={rt.anchorMax} active={t.gameObject.activeSelf}"
            : $"'{t.name}' active={t.gameObject.activeSelf}";
    }

    private static string FormatTime(long ms)
    {
        TimeSpan span = TimeSpan.FromMilliseconds(ms);
        // Minutes come from TotalMinutes, so they do not wrap at an hour. Example: 3723456 ms
        // gives 62:03.456.
        return $"{(int)span.TotalMinutes:00}:{span.Seconds:00}.{span.Milliseconds:000}";
    }

    /// <summary>
    /// The two-section format puts "+" on positive and zero values and "-" on negative ones.
    /// Example: 1234 gives "+1.234 s", 0 gives "+0.000 s" and -500 gives "-0.500 s".
    /// </summary>
    private static string FormatDelta(long deltaMs)
        => (deltaMs / 1000d).ToString("+0.000' s';-0.000' s'", CultureInfo.InvariantCulture);
}
