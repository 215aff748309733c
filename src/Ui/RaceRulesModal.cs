/*
 * Builds and drives a single sidebar window where a race's gameplay rules are viewed and, when
 * editable, changed by tapping pills. OpenWindow hands in the shared RaceRules, an ascent getter
 * and a change callback. BuildContent then turns the game's RunSettings registry or its modifiable
 * item list into sections of pills, or builds the preset view for the fifth tab. Each tap goes
 * through Cycle, which writes the new value into the rules' Items or Settings dictionary together
 * with its baseline, fires the change callback and calls RefreshControls. Presets are saved,
 * loaded and deleted through RulePresetStore, and each status change rebuilds the preset tab so
 * the stored status text and name reappear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RankedPeak.Localization;
using RankedPeak.Models;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui
{
    /// <summary>
    /// Sidebar window for the race's built-in peak gameplay rules.
    /// The tabs hold general rules, hazards grouped by biome, ordinary items,
    /// mystical items and saved presets. Each tap cycles a value; a value that
    /// differs from its baseline counts as a custom rule for this race.
    /// </summary>
    public class RaceRulesModal : PeakSidebarModal
    {
        // ----- controls -------------------------------------------------
        private const float PillHeight = 44f;
        /// <summary>
        /// Gap between pills both across and down; the preset tab also uses it between the name
        /// input and the status line.
        /// </summary>
        private const float PillGap = 8f;
        /// <summary>
        /// Pills per row in every grouped tab; a section needs ceil(entries / 3) rows, so 7 entries
        /// take 3 rows.
        /// </summary>
        private const int Columns = 3;
        /// <summary>
        /// Vertical space reserved above the lists for the hint label, which is placed 56 high; the
        /// remaining 8 are spacing.
        /// </summary>
        private const float HintHeight = 64f;

        // Saved configurations are shown as a fifth category.
        private const int PresetCategory = 4;

        /// <summary>
        /// Localisation keys for the tab labels. Their order fixes the category indices used by
        /// SectionsFor and BuildContent, so the presets key must stay at index 4 to match
        /// PresetCategory.
        /// </summary>
        private static readonly string[] CategoryKeys =
        {
            "rules.cat.rules", "rules.cat.hazards", "rules.cat.items",
            "rules.cat.mystical", "rules.cat.presets"
        };

        // ----- catalogue ------------------------------------------------
        private static readonly HashSet<string> Hidden = new HashSet<string>
        {
            // Run-structure settings, deliberately not rule controls.
            "MiniRun", "MiniRunBiome", "GameMode", "TimeScale",
            // PEAK's deprecated compatibility copies of newer hazard keys.
            "Hazard_Sawblades", "Hazard_SpinnySpikes", "Hazard_SpikeTraps",
            "Hazard_SwingingSpikeballs", "Hazard_NapberryHypno",
            // Further settings that are not offered as race rules.
            "ChaosItems", "RevivalAllowed", "PetrificationDamage"
        };

        /// <summary>
        /// Biome groups for the hazards tab, shown in this order. Keys absent from the game's
        /// registry are skipped, a group with no present key is dropped, and registry hazards
        /// listed nowhere here go to the catch-all section.
        /// </summary>
        private static readonly (string Title, string[] Keys)[] HazardGroups =
        {
            ("SHORE", new[] { "Hazard_Jellyfish", "Hazard_Urchins" }),
            ("TROPICS", new[] { "Hazard_ExplodingMushrooms", "Hazard_Bees", "Hazard_Rain" }),
            ("ROOTS", new[] { "Hazard_Zombies", "Hazard_Beetles", "Hazard_Spiders",
                              "Hazard_Mandrake", "Hazard_SporeClouds" }),
            ("ALPINE", new[] { "Hazard_Wind", "Hazard_Geysers", "Hazard_FlashPlant",
                               "Hazard_Storm" }),
            ("MESA", new[] { "Hazard_Tornado", "Hazard_Thorns", "Hazard_Dynamite",
                             "Hazard_Tumbleweeds", "Hazard_Antlion", "Hazard_Heat",
                             "Hazard_Scorpions" }),
            ("CALDERA", new[] { "Hazard_Scoutmaster", "Hazard_Condors", "Hazard_TheLavaRises" }),
            ("GLOOM", new[] { "Hazard_SleepyGloom", "Hazard_FrogTongues", "Hazard_Ravens",
                              "Hazard_BigGhost", "Hazard_Flytraps", "Hazard_ArrowTraps",
                              "Hazard_TrapChest", "Hazard_EtcTraps", "Hazard_PetrifyingStones",
                              "Hazard_TheGloomRises" })
        };

        // Display names for keys whose humanised form differs from the game's label.
        private static readonly Dictionary<string, string> VanillaNames =
            new Dictionary<string, string>
        {
            ["Hazard_ExplodingMushrooms"] = "SPORE BOMBS",
            ["Hazard_FlashPlant"] = "FLASH BULBS",
            ["Hazard_Storm"] = "BLIZZARDS",
            ["Hazard_Tornado"] = "TORNADOES",
            ["Hazard_Thorns"] = "CACTUS THORNS",
            ["Hazard_Antlion"] = "ANTLIONS",
            ["Hazard_Heat"] = "BLAZING SUN",
            ["Hazard_Scoutmaster"] = "THE SCOUTMASTER",
            ["Hazard_Ravens"] = "TRICKY RAVENS",
            ["Hazard_TrapChest"] = "LUGGAGE TRAPS",
            ["Fog"] = "THE FOG RISES",
            ["HelpingHand"] = "KICK MODE",
            ["EtcDamage"] = "OTHER DAMAGE",
            ["ColdNight"] = "COLD AT NIGHT",
        };

        /// <summary>
        /// One pill in a grouped tab: the key into RunSettings or the item list, the shown label,
        /// the RaceRules dictionary it writes to, and the range it cycles over.
        /// </summary>
        private sealed class Entry
        {
            public string Key;
            public string Label;
            /// <summary>
            /// True routes reads and writes to RaceRules.Items and makes Baseline return Vanilla
            /// directly; false uses RaceRules.Settings and the ascent baseline.
            /// </summary>
            public bool IsItem;
            /// <summary>
            /// Registry default for settings; for items the vanilla value, with a missing one
            /// stored as 1.
            /// </summary>
            public int Vanilla;
            /// <summary>
            /// Highest value a tap reaches before wrapping to 0; it is at least 1, and a value of 1
            /// makes the pill an on/off toggle.
            /// </summary>
            public int Max;
        }

        /// <summary>
        /// A headed group of pills; a null Heading draws no title or separator and reserves no
        /// heading height.
        /// </summary>
        private sealed class Section
        {
            public string Heading;
            public readonly List<Entry> Entries = new List<Entry>();
        }

        // =============================================================
        private static RaceRulesModal _instance;
        /// <summary>
        /// Supplies the current ascent each time a baseline is computed, so a changed ascent moves
        /// the baselines without reopening the window; defaults to ascent 0.
        /// </summary>
        private Func<int> _ascent = () => 0;
        /// <summary>
        /// The rules object shown and edited in place; every tap, preset load and reset mutates it
        /// directly.
        /// </summary>
        private RaceRules _rules;
        /// <summary>
        /// Gates every mutation path: pills are built non-interactable, and Cycle, LoadPreset and
        /// the reset pill return early when this is false.
        /// </summary>
        private bool _editable;
        /// <summary>
        /// Called after each change to _rules; may be null.
        /// </summary>
        private Action _onChanged;
        /// <summary>
        /// Kept outside the input field because the preset tab is rebuilt after each status change,
        /// and the rebuilt field is seeded from this value.
        /// </summary>
        private string _presetName = string.Empty;
        /// <summary>
        /// Last preset message, reapplied to the status line on each rebuild for the same reason.
        /// </summary>
        private string _presetStatus = string.Empty;
        /// <summary>
        /// Replaced on every BuildContent or BuildPresets call; RefreshHint writes to whichever
        /// label is current.
        /// </summary>
        private TextMeshProUGUI _hintLabel;
        private Button _vanillaButton;
        /// <summary>
        /// Selects the preset tail of the hint instead of the edit and ascent tail.
        /// </summary>
        private bool _currentPresetView;

        private const float HeadingHeight = 30f;
        private const float SectionGap = 14f;
        /// <summary>
        /// Pseudo key for the revive-dead toggle, whose value lives in RaceRules.ReviveDead rather
        /// than in either dictionary.
        /// </summary>
        private const string ReviveKey = "__ReviveDead";


        // The host's second 'Delete?' tap is armed for three seconds.
        private string _pendingDelete;
        /// <summary>
        /// Deadline in Time.realtimeSinceStartup seconds, so the confirmation window runs in real
        /// time regardless of time scale.
        /// </summary>
        private float _pendingDeleteUntil;
        /// <summary>
        /// Row pitch of the preset list: a 28 high name, a 22 high detail line below it, and a
        /// separator 4 above the next row.
        /// </summary>
        private const float PresetRowHeight = 58f;

        /// <summary>
        /// The value a tap cycles back to: the ascent default for ordinary settings,
        /// the item's vanilla value for items.
        /// </summary>
        private int Baseline(Entry entry)
        {
            // Items ignore the ascent entirely.
            if (entry.IsItem)
            {
                return entry.Vanilla;
            }

            // A negative result means the service has no ascent baseline for the key, and the
            // registry default applies instead. With BaselineValue returning 2 the pill cycles
            // back to 2; with -1 it uses entry.Vanilla.
            int baseline = RunConfigService.BaselineValue(entry.Key, _ascent());
            return baseline >= 0 ? baseline : entry.Vanilla;
        }

        protected override float WindowWidth => 1420f;
        protected override float WindowHeight => 900f;
        protected override string WindowTitle => Loc.T("rules.title");
        protected override string WindowSubtitle => Loc.T("rules.subtitle");

        protected override string[] Categories
        {
            get
            {
                // Labels are translated on each read rather than cached.
                var labels = new string[CategoryKeys.Length];
                for (int i = 0; i < CategoryKeys.Length; i++)
                {
                    labels[i] = Loc.T(CategoryKeys[i]);
                }

                return labels;
            }
        }

        private void Awake()
        {
            // Awake also runs when OpenWindow adds the component, so _instance is set here and
            // then again by the assignment there.
            _instance = this;
        }

        public static void OpenWindow(RaceRules rules, bool editable,
                                      Func<int> ascent, Action onChanged)
        {
            // Creates the window object once and keeps it across scene loads; later calls reuse it
            // and only swap in new rules, editability, ascent getter and callback before opening.
            // A null rules argument gives an empty RaceRules, and a null ascent getter yields
            // ascent 0.
            if (_instance == null)
            {
                var go = new GameObject("RankedPeak_RaceRules");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<RaceRulesModal>();
            }

            _instance._rules = rules ?? new RaceRules();
            _instance._editable = editable;
            _instance._ascent = ascent ?? (() => 0);
            _instance._onChanged = onChanged;
            _instance.OpenPanel(-1);
        }

        public static void CloseWindow()
        {
            // Does nothing when no window exists yet or it is already closed.
            if (_instance != null && _instance.isOpen)
            {
                _instance.ClosePanel();
            }
        }

        /// <summary>
        /// False before the first OpenWindow call as well as while the panel is closed.
        /// </summary>
        public static bool IsAnyOpen => _instance != null && _instance.isOpen;

        protected override void BuildTitleBarActions(RectTransform titleBar, float rightEdge)
        {
            // Two pills sit at the right of the title bar: the reset pill, 260 wide and ending at
            // rightEdge, and the presets pill, 190 wide and ending 12 units to its left.
            const float presetWidth = 190f;
            Button presets = PeakWindowStyle.CreatePill(
                titleBar, "BtnPresets", Loc.T("rules.btn.presets"),
                rightEdge - 260f - 12f - presetWidth, 20f, presetWidth,
                42f, 17f);
            TintOnBar(presets);
            // Jumps straight to the presets tab from any tab.
            presets.onClick.AddListener(() => SwitchCategory(PresetCategory));

            _vanillaButton = PeakWindowStyle.CreatePill(
                titleBar, "BtnVanilla", Loc.T("rules.btn.vanilla"),
                rightEdge - 260f, 20f, 260f,
                42f, 17f);
            TintOnBar(_vanillaButton);
            // Resetting clears every item and setting deviation and turns revive-dead off, so
            // every pill falls back to its baseline; read-only windows ignore the tap even though
            // OnOpen also hides the button.
            _vanillaButton.onClick.AddListener(() =>
            {
                if (_rules == null || !_editable)
                {
                    return;
                }

                _rules.Items.Clear();
                _rules.Settings.Clear();
                _rules.ReviveDead = false;
                _onChanged?.Invoke();
                RefreshControls();
            });
        }

        public override void OnOpen()
        {
            // The reset pill is built once with the title bar, so its visibility is set on each
            // open from the editable flag of the latest OpenWindow call.
            base.OnOpen();
            if (_vanillaButton != null)
            {
                _vanillaButton.gameObject.SetActive(_editable);
            }
        }

        protected override void BuildContent(int categoryIndex, RectTransform host,
                                             float width, float height)
        {
            // Presets go to BuildPresets; the other tabs get a hint line plus a scroll area of
            // pills, or an unavailable message when the catalogue cannot be read.
            if (categoryIndex == PresetCategory)
            {
                BuildPresets(host, width, height);
                return;
            }

            _hintLabel = PeakWindowStyle.CreateText(host, "Hint", string.Empty, 19f,
                                 PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
            _hintLabel.textWrappingMode = TextWrappingModes.Normal;
            NativeUiFactory.Place(_hintLabel.transform, 0f, 0f, width, 56f);
            // The hint is registered alongside the pills because the deviation count it shows
            // changes after each tap.
            Refreshers.Add(RefreshHint);

            // Reset here because the same instance switches between the preset tab and the grouped
            // tabs.
            _currentPresetView = false;
            List<Section> sections = SectionsFor(categoryIndex);
            if (sections == null)
            {
                TextMeshProUGUI empty = PeakWindowStyle.CreateText(host, "Unavailable", Loc.T("rules.unavailable"),
                                     21f, PeakWindowStyle.TextPrimary);
                empty.textWrappingMode = TextWrappingModes.Normal;
                NativeUiFactory.Place(empty.transform, 0f, HintHeight, width, 80f);
                return;
            }

            // Grouped sections run edge-to-edge, three across, with headings and
            // separators between them.
            float contentHeight = 0f;
            // This first pass only measures: each section adds 30 for a heading, ceil(count / 3)
            // rows of 52 and a 14 gap. A headed section of 10 entries takes 30 + 4 × 52 + 14 =
            // 252.
            foreach (Section section in sections)
            {
                if (section.Heading != null)
                {
                    contentHeight += HeadingHeight;
                }

                contentHeight += Mathf.CeilToInt(section.Entries.Count / (float)Columns) * (PillHeight + PillGap);
                contentHeight += SectionGap;
            }

            // The trailing gap after the last section is left out of the scroll height, and the
            // floor of 1 keeps an empty tab from getting zero content height.
            PeakWindowStyle.ScrollArea scroll = PeakWindowStyle.CreateScrollArea(
                host, "List", 0f, HintHeight, width, height - HintHeight, Mathf.Max(1f, contentHeight - SectionGap));
            // Columns share the content width left after two gaps; with a content width of 1000,
            // each column is (1000 - 16) / 3 = 328.
            float columnWidth = (scroll.ContentWidth - (Columns - 1) * PillGap) / Columns;

            float top = 0f;
            foreach (Section section in sections)
            {
                if (section.Heading != null)
                {
                    NativeUiFactory.Place(PeakWindowStyle.CreateText(
                        scroll.Content, "Head_" + section.Heading, section.Heading, 17f,
                        PeakWindowStyle.Heading, TextAlignmentOptions.Left, false, 4f).transform,
                        4f, top, scroll.ContentWidth, HeadingHeight);
                    // The separator sits 4 above the heading's lower edge so it underlines the
                    // title.
                    PeakWindowStyle.CreateSeparator(scroll.Content, "Sep_" + section.Heading,
                        0f, top + HeadingHeight - 4f, scroll.ContentWidth);
                    top += HeadingHeight;
                }

                // Pills fill the grid row by row: entry i goes to column i % 3 and row i / 3, so
                // entry 4 lands in the second column of the second row.
                for (int i = 0; i < section.Entries.Count; i++)
                {
                    Entry entry = section.Entries[i];
                    Button pill = PeakWindowStyle.CreatePill(scroll.Content,
                        "Rule_" + entry.Key, string.Empty,
                        (i % Columns) * (columnWidth + PillGap),
                        top + (i / Columns) * (PillHeight + PillGap), columnWidth, PillHeight, 16f);
                    // Read-only windows still show every value but disable the pills.
                    pill.interactable = _editable;
                    // The lambda captures this iteration's entry and pill, so each pill keeps its
                    // own key.
                    pill.onClick.AddListener(() => Cycle(entry));
                    // The pill is created with empty text; Paint fills in its text and colour from
                    // the live rules whenever Refreshers run.
                    Refreshers.Add(() => Paint(pill, entry));
                }

                // This must match the measuring pass above, or the scroll height and the pill
                // positions disagree.
                top += Mathf.CeilToInt(section.Entries.Count / (float)Columns) * (PillHeight + PillGap)
                       + SectionGap;
            }
        }

        private void Cycle(Entry entry)
        {
            // Advances one pill's value by one and wraps past Max to 0, then reports the change
            // and repaints.
            if (_rules == null || !_editable)
            {
                return;
            }

            if (entry.Key == ReviveKey)
            {
                // The revive toggle has no dictionary slot, so a tap simply flips it.
                _rules.ReviveDead = !_rules.ReviveDead;
                _onChanged?.Invoke();
                RefreshControls();
                return;
            }

            Dictionary<string, int> bucket = entry.IsItem ? _rules.Items : _rules.Settings;
            int baseline = Baseline(entry);
            // A key without a stored value is at its baseline, so cycling starts from there.
            int current = bucket.TryGetValue(entry.Key, out int selected) ? selected : baseline;
            // With Max 3 and baseline 1 the taps give 2, 3, 0, 1; with Max 1 the value alternates
            // between 0 and 1.
            int next = current + 1 > entry.Max ? 0 : current + 1;
            // The baseline is passed along with the new value; Paint treats a value equal to the
            // baseline as unchanged.
            RaceRules.Set(bucket, entry.Key, next, baseline);
            _onChanged?.Invoke();
            RefreshControls();
        }

        private void Paint(Button pill, Entry entry)
        {
            // Writes the label and state onto the pill and picks its highlight by comparing the
            // current value with the baseline.
            if (_rules == null)
            {
                return;
            }

            if (entry.Key == ReviveKey)
            {
                PeakWindowStyle.SetPillText(pill, entry.Label + " · " + Loc.T(_rules.ReviveDead ? "rules.on" : "rules.off"));
                PeakWindowStyle.SetPillSelected(pill, _rules.ReviveDead);
                return;
            }

            Dictionary<string, int> bucket = entry.IsItem ? _rules.Items : _rules.Settings;
            int baseline = Baseline(entry);
            int current = bucket.TryGetValue(entry.Key, out int selected) ? selected : baseline;
            bool custom = current != baseline;

            // Toggles read on or off; wider ranges show the current value over the maximum, such
            // as 2/3.
            string state = entry.Max == 1
                ? Loc.T(current == 1 ? "rules.on" : "rules.off")
                : string.Format("{0}/{1}", current, entry.Max);

            PeakWindowStyle.SetPillText(pill, entry.Label + " · " + state);

            // Customised rules use the accent colour; unchanged OFF controls stay
            // unselected.
            if (custom)
            {
                PeakWindowStyle.SetPillSelected(
                    pill, true, PeakWindowStyle.PillAccent);
            }
            else
            {
                // Unchanged multi-value pills are always highlighted and unchanged toggles only
                // when on, so an untouched off toggle stays plain.
                PeakWindowStyle.SetPillSelected(
                    pill, entry.Max != 1 || current == 1);
            }
        }

        // =============================================================
        // Named presets
        // =============================================================
        private void BuildPresets(RectTransform host, float width, float height)
        {
            // Lays out the preset tab from top to bottom: the hint, a name input beside the save
            // pill, one status line, then either an empty message or a scroll list of the stored
            // presets, read from RulePresetStore on each build.
            _currentPresetView = true;
            _hintLabel = PeakWindowStyle.CreateText(host, "Hint", string.Empty, 19f,
                                 PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
            _hintLabel.textWrappingMode = TextWrappingModes.Normal;
            NativeUiFactory.Place(_hintLabel.transform, 0f, 0f, width, 56f);
            Refreshers.Add(RefreshHint);

            const float nameWidth = 200f;
            const float inputHeight = 46f;
            TMP_InputField nameInput = PeakWindowStyle.CreateInputField(
                host, "PresetName", _presetName, 0f, HintHeight, width - nameWidth - 12f, inputHeight, 21f);
            nameInput.contentType = TMP_InputField.ContentType.Standard;
            // Preset names are capped at 32 characters as typed.
            nameInput.characterLimit = 32;
            // Each keystroke is copied out so the name survives the rebuild that follows a save or
            // status change.
            nameInput.onValueChanged.AddListener(value => _presetName = value);

            Button saveButton = PeakWindowStyle.CreatePill(host, "BtnPresetSave", Loc.T("rules.presets.save"),
                                 width - nameWidth, HintHeight, nameWidth, inputHeight, 18f);
            saveButton.onClick.AddListener(SavePreset);

            var status = PeakWindowStyle.CreateText(host, "PresetStatus", _presetStatus, 18f, PeakWindowStyle.Positive);
            NativeUiFactory.Place(status.transform, 0f, HintHeight + inputHeight + PillGap,
                        width, 26f);

            var all = RulePresetStore.Load();
            // The list starts below the hint, input, gap, 26 high status line and 10 more: 64 + 46
            // + 8 + 26 + 10 = 154.
            float listTop = HintHeight + inputHeight + PillGap + 26f + 10f;
            if (all.Count == 0)
            {
                var none = PeakWindowStyle.CreateText(host, "PresetsEmpty", Loc.T("rules.presets.empty"), 20f,
                                         PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
                NativeUiFactory.Place(none.transform, 0f, listTop, width, 30f);
                return;
            }

            PeakWindowStyle.ScrollArea scroll = PeakWindowStyle.CreateScrollArea(
                host, "PresetList", 0f, listTop, width, height - listTop, all.Count * PresetRowHeight);
            float contentWidth = scroll.ContentWidth;
            for (int i = 0; i < all.Count; i++)
            {
                // Copied into a local so each row's load and delete callbacks keep their own
                // preset.
                RulePresetStore.Preset preset = all[i];
                float rowTop = i * PresetRowHeight;

                TextMeshProUGUI nameLabel = PeakWindowStyle.CreateText(scroll.Content, "PresetName" + i,
                                         preset.Name, 21f, PeakWindowStyle.Heading,
                                         TextAlignmentOptions.Left);
                // Names are shown literally, so markup typed into a name is not rendered.
                nameLabel.richText = false;
                NativeUiFactory.Place(nameLabel.transform, 4f, rowTop + 2f, contentWidth - 320f, 28f);

                // A default SavedAt shows a dash; otherwise the stored time is converted to local
                // time and formatted with the invariant culture so the pattern does not vary by
                // locale.
                string savedAt = preset.SavedAt == default(DateTime) ? "-" : preset.SavedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm",
                                     CultureInfo.InvariantCulture);
                var detail = PeakWindowStyle.CreateText(scroll.Content, "PresetDetail" + i,
                                         Loc.T("rules.presets.entry", preset.Rules.Count, savedAt),
                                         16f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
                NativeUiFactory.Place(detail.transform, 4f, rowTop + 30f,
                            contentWidth - 320f, 22f);

                // Row controls are placed from the right: delete is 146 wide at the edge, load is
                // 150 wide with an 8 gap before delete, and the labels take the width left of 320.
                Button load = PeakWindowStyle.CreatePill(scroll.Content, "BtnPresetLoad" + i, Loc.T("rules.presets.load"),
                                 contentWidth - 304f, rowTop + 6f, 150f, 42f, 17f);
                load.interactable = _editable;
                PeakWindowStyle.SetPillSelected(load, _editable);
                load.onClick.AddListener(() => LoadPreset(preset));

                Button delete = PeakWindowStyle.CreatePill(scroll.Content, "BtnPresetDelete" + i,
                                         Loc.T("rules.presets.delete"), contentWidth - 146f,
                                         rowTop + 6f, 146f, 42f, 17f);
                // Delete stays available in read-only windows, because it touches stored presets
                // and not the current rules.
                PeakWindowStyle.SetPillSelected(delete, false);
                delete.onClick.AddListener(() => DeletePreset(preset.Name));
                // While this preset is armed the label shows the confirmation prompt; once three
                // seconds pass, the next refresh shows the delete label again.
                Refreshers.Add(() => PeakWindowStyle.SetPillText(
                    delete, IsDeletePending(preset.Name) ? Loc.T("rules.presets.confirm") : Loc.T("rules.presets.delete")));

                // No separator follows the last row.
                if (i < all.Count - 1)
                {
                    PeakWindowStyle.CreateSeparator(
                        scroll.Content, "PresetSep" + i,
                        0f, rowTop + PresetRowHeight - 4f, contentWidth);
                }
            }
        }

        private bool IsDeletePending(string name)
        {
            // True only for the armed name and only before its deadline; arming another name
            // replaces the previous one.
            return _pendingDelete == name && Time.realtimeSinceStartup < _pendingDeleteUntil;
        }

        private void SavePreset()
        {
            // A null name counts as empty, and surrounding spaces are dropped before saving.
            string name = (_presetName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                SetPresetStatus(Loc.T("rules.presets.needName"));
                return;
            }
            // Refuses to save rules with no deviations while revive-dead is off.
            if (_rules == null || (_rules.IsEmpty && !_rules.ReviveDead))
            {
                SetPresetStatus(Loc.T("rules.presets.nothing"));
                return;
            }

            try
            {
                // Save reports whether a preset of this name was overwritten, which picks the
                // message; any exception is logged and shown as a failure instead of escaping the
                // click handler.
                bool replaced = RulePresetStore.Save(name, _rules);
                SetPresetStatus(Loc.T(replaced ? "rules.presets.replaced" : "rules.presets.saved", name));
            }
            catch (Exception e)
            {
                RankedLog.Warning("[Presets] Speichern fehlgeschlagen: " + e.Message);
                SetPresetStatus(Loc.T("rules.presets.failed"));
            }
        }

        private void LoadPreset(RulePresetStore.Preset preset)
        {
            // Replaces the current rules with the preset's: clears both dictionaries, copies
            // revive-dead, then writes each stored value against a freshly computed baseline.
            if (_rules == null || !_editable)
            {
                return;
            }

            _rules.Items.Clear();
            _rules.Settings.Clear();
            _rules.ReviveDead = preset.Rules.ReviveDead;
            foreach (KeyValuePair<string, int> item in preset.Rules.Items)
            {
                // Item baselines use the item's vanilla value, with a missing value taken as 1, as
                // ItemEntries does.
                int vanilla = RunConfigService.VanillaValue("Item_" + item.Key);
                RaceRules.Set(_rules.Items, item.Key, item.Value, vanilla < 0 ? 1 : vanilla);
            }
            foreach (KeyValuePair<string, int> setting in preset.Rules.Settings)
            {
                // Settings use the current ascent's baseline and fall back to the registry's
                // vanilla value when the service reports none.
                int baseline = RunConfigService.BaselineValue(setting.Key, _ascent());
                if (baseline < 0)
                {
                    baseline = RunConfigService.VanillaValue(setting.Key);
                }
                RaceRules.Set(_rules.Settings, setting.Key, setting.Value, baseline);
            }

            _onChanged?.Invoke();
            // The loaded name goes into the input field so a later save overwrites the same
            // preset.
            _presetName = preset.Name;
            SetPresetStatus(Loc.T("rules.presets.loaded", preset.Name));
            RankedLog.Info(string.Format(
                "[Presets] '{0}' geladen ({1} Abweichung(en)).",
                preset.Name, _rules.Count));
        }

        private void DeletePreset(string name)
        {
            // Deletion takes two taps: the first tap on a name arms it for three seconds and
            // repaints, and a second tap in that window deletes it. Tapping at 10.0 s arms until
            // 13.0 s; a tap at 12.5 s deletes, while a tap at 13.5 s arms again.
            if (!IsDeletePending(name))
            {
                _pendingDelete = name;
                _pendingDeleteUntil = Time.realtimeSinceStartup + 3f;
                RefreshControls();
                return;
            }

            // Disarmed before the store call, so a failing delete does not leave the confirmation
            // pending.
            _pendingDelete = null;
            try
            {
                RulePresetStore.Delete(name);
                SetPresetStatus(Loc.T("rules.presets.deleted", name));
            }
            catch (Exception e)
            {
                RankedLog.Warning("[Presets] Loeschen fehlgeschlagen: " + e.Message);
                SetPresetStatus(Loc.T("rules.presets.failed"));
            }
        }

        private void SetPresetStatus(string text)
        {
            _presetStatus = text;
            // Rebuilding the preset tab is how the new status and any change to the preset list
            // reach the screen.
            SwitchCategory(PresetCategory);
        }

        private void RefreshHint()
        {
            // Builds the hint from a coloured headline with the deviation count, a tail that
            // depends on the tab and on editability, and a revive note when that rule is on.
            if (_hintLabel == null || _rules == null)
            {
                return;
            }

            int custom = _rules.Count;
            // Zero deviations shows the vanilla headline in the positive colour; any deviation
            // shows the count in the danger colour.
            string headline = custom > 0
                ? Loc.T("rules.hint.custom", custom)
                : Loc.T("rules.hint.vanilla");
            Color headlineColor = custom > 0
                ? PeakWindowStyle.Danger
                : PeakWindowStyle.Positive;

            // Grouped tabs also name the ascent whose defaults serve as the baselines.
            string tail = _currentPresetView
                ? Loc.T(_editable ? "rules.presets.hint" : "rules.presets.readonly")
                : Loc.T(_editable ? "rules.hint.editable" : "rules.hint.readonly") + "   "
                  + Loc.T("rules.hint.ascent",
                          RunConfigService.GetAscentName(_ascent()));

            // The headline colour is inlined as a rich-text tag holding an RGB hex value.
            _hintLabel.text = "<color=#" + ColorUtility.ToHtmlStringRGB(headlineColor)
                              + ">" + headline + "</color>   " + tail;

            if (_rules.ReviveDead)
            {
                _hintLabel.text += "   " + Loc.T("rules.hint.revive");
            }
        }

        // =============================================================
        // Catalogue
        // =============================================================
        private static List<Section> SectionsFor(int category)
        {
            // Returns null when the game's registry cannot be built or read, and BuildContent then
            // shows the unavailable message. Categories 0 and 1 split registry settings into
            // general rules and hazards, and 2 and 3 split items by the mystical tag.
            if (!EnsureRunSettings())
            {
                return null;
            }

            try
            {
                switch (category)
                {
                    case 0:
                        return RulesSections(SettingEntries(hazards: false));

                    case 1:
                        return HazardSections(SettingEntries(hazards: true));

                    case 2:
                        return Single(ItemEntries(mystical: false));

                    // Any index other than 0 to 2 lists mystical items.
                    default:
                        return Single(ItemEntries(mystical: true));
                }
            }
            catch (Exception e)
            {
                RankedLog.Error(string.Format(
                    "[Rules] Liste nicht lesbar: {0}", e));
                return null;
            }
        }

        /// <summary>
        /// Initialises the game's rule registry and modifiable item list if they
        /// have not been set up yet.
        /// </summary>
        private static bool EnsureRunSettings()
        {
            try
            {
                // Each step runs only while its data is still missing, so later opens reuse what
                // is already built.
                if (!RunSettings.initialized)
                {
                    RunSettings.Init();
                    RankedLog.Info("[Rules] RunSettings fuer das Regel-Fenster aufgebaut.");
                }

                if (RunSettings.ModifiableItemPrefabs == null
                    || RunSettings.ModifiableItemPrefabs.Count == 0)
                {
                    RunSettings.InitModifiableItemNames();
                }

                // Succeeds only if the default settings table has entries; an exception at any
                // step counts as failure.
                return RunSettings.defaultRunSettings != null
                       && RunSettings.defaultRunSettings.Count > 0;
            }
            catch (Exception e)
            {
                RankedLog.Warning("[Rules] RunSettings nicht aufbaubar: " + e.Message);
                return false;
            }
        }

        private static List<Entry> SettingEntries(bool hazards)
        {
            // Builds pills for each registry setting except item entries and Hidden keys, keeping
            // either only hazards or only non-hazards, sorted by label with ordinal comparison.
            var list = new List<Entry>();
            foreach (KeyValuePair<string, RunSettings.RunSetting> pair in RunSettings.defaultRunSettings)
            {
                string key = pair.Key;
                if (key.StartsWith("Item_", StringComparison.Ordinal) || Hidden.Contains(key))
                {
                    continue;
                }

                bool isHazard = key.StartsWith("Hazard_", StringComparison.Ordinal);
                if (isHazard != hazards)
                {
                    continue;
                }

                // An explicit display name wins; otherwise the key is humanised with the hazard
                // prefix stripped, so Hazard_TheLavaRises reads THE LAVA RISES.
                string label = VanillaNames.TryGetValue(key, out string name)
                    ? name : Humanise(isHazard ? key.Substring("Hazard_".Length) : key);

                // A registry maximum of 0 or below is raised to 1 so every pill can at least
                // toggle.
                list.Add(new Entry
                {
                    Key = key,
                    Label = label,
                    IsItem = false,
                    Vanilla = pair.Value.defaultValue,
                    Max = Mathf.Max(1, pair.Value.maxValue)
                });
            }

            list.Sort((a, b) => string.CompareOrdinal(a.Label, b.Label));
            return list;
        }

        private static List<Section> RulesSections(List<Entry> entries)
        {
            // The general tab opens with a race section holding only the revive toggle, which has
            // no registry entry and therefore a Vanilla of 0; the game's settings follow under
            // their own heading.
            var race = new Section { Heading = Loc.T("rules.section.race") };
            race.Entries.Add(new Entry { Key = ReviveKey, Label = Loc.T("rules.reviveDead"), Max = 1 });
            var game = new Section { Heading = Loc.T("rules.section.game") };
            game.Entries.AddRange(entries);
            return new List<Section> { race, game };
        }

        private static List<Section> Single(List<Entry> entries)
        {
            // Wraps the entries in one untitled section, as used by both item tabs.
            var section = new Section();
            section.Entries.AddRange(entries);
            return new List<Section> { section };
        }

        /// <summary>
        /// Groups the hazards by biome in the order of <see cref="HazardGroups"/>.
        /// Anything the groups do not claim is kept in a final catch-all section.
        /// </summary>
        private static List<Section> HazardSections(List<Entry> entries)
        {
            // Entries are indexed by key so each group can claim and remove its hazards, leaving
            // exactly the unclaimed ones at the end.
            var remaining = new Dictionary<string, Entry>();
            foreach (Entry entry in entries)
            {
                remaining[entry.Key] = entry;
            }

            var sections = new List<Section>();
            foreach ((string title, string[] keys) in HazardGroups)
            {
                var section = new Section { Heading = title };
                foreach (string key in keys)
                {
                    if (remaining.TryGetValue(key, out Entry entry))
                    {
                        section.Entries.Add(entry);
                        remaining.Remove(key);
                    }
                }

                // Groups with none of their hazards in the registry are left out entirely.
                if (section.Entries.Count > 0)
                {
                    sections.Add(section);
                }
            }

            if (remaining.Count > 0)
            {
                var leftover = new Section { Heading = Loc.T("rules.group.other") };
                leftover.Entries.AddRange(remaining.Values);
                // Leftovers come out in dictionary order, so they are sorted by label like the
                // other lists.
                leftover.Entries.Sort((a, b) => string.CompareOrdinal(a.Label, b.Label));
                sections.Add(leftover);
            }

            return sections;
        }

        private static List<Entry> ItemEntries(bool mystical)
        {
            // Lists the modifiable item prefabs that have the mystical tag or lack it, as asked;
            // null prefabs are skipped.
            var list = new List<Entry>();
            foreach (Item prefab in RunSettings.ModifiableItemPrefabs)
            {
                if (prefab == null
                    || prefab.itemTags.HasFlag(Item.ItemTags.Mystical) != mystical)
                {
                    continue;
                }

                // The prefab's GameObject name is the key in RaceRules.Items and, with the Item_
                // prefix, the registry key for the vanilla value.
                string resource = prefab.gameObject.name;
                string label;
                try
                {
                    // A display name that throws or comes back empty falls back to the GameObject
                    // name.
                    label = prefab.GetName();
                }
                catch (Exception)
                {
                    label = resource;
                }

                if (string.IsNullOrEmpty(label))
                {
                    label = resource;
                }

                // A negative vanilla value means none was found, and the item is then treated as
                // on by default.
                int vanilla = RunConfigService.VanillaValue("Item_" + resource);
                list.Add(new Entry
                {
                    Key = resource,
                    Label = label.ToUpperInvariant(),
                    IsItem = true,
                    Vanilla = vanilla < 0 ? 1 : vanilla,
                    Max = 1
                });
            }

            list.Sort((a, b) => string.CompareOrdinal(a.Label, b.Label));
            return list;
        }

        /// <summary>Turns a PascalCase key into readable upper-case words.</summary>
        private static string Humanise(string key)
        {
            // Inserts a space before each capital that follows a non-capital and upper-cases
            // everything, so EtcTraps becomes ETC TRAPS; runs of capitals stay joined, so ABCDef
            // becomes ABCDEF.
            var builder = new StringBuilder(key.Length + 8);
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(key[i - 1]))
                {
                    builder.Append(' ');
                }

                builder.Append(char.ToUpperInvariant(c));
            }

            return builder.ToString();
        }
    }
}
