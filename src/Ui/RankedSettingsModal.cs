/*
 * Builds a sidebar settings window whose seven pages edit the plugin's config entries through rows
 * of pill buttons. Each row writes straight to a Plugin config entry when clicked, then calls
 * RefreshControls; it also registers a closure in Refreshers that re-reads the entry and sets
 * which pills look selected. Update switches between three per-frame modes: dragging an overlay
 * position, capturing a key, or the base window's own handling. Position mode hides the window,
 * turns off autosave while the mouse drags the target values, and saves once when it ends. A
 * static instance, set in Awake, lets other code open, toggle or close the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using RankedPeak.Localization;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui
{
    public class RankedSettingsModal : PeakSidebarModal
    {
        /// <summary>
        /// Height of every toggle, choice, key and position row: a 30-unit title plus a 70-unit
        /// description, then 4 units of gap.
        /// </summary>
        private const float RowHeight = 104f;
        private const float LabelWidth = 560f;
        private const float ControlHeight = 40f;

        /// <summary>
        /// Opacity choices, kept index-aligned with OpacityLabels; a stored value that lies between
        /// two steps is shown as its nearest step.
        /// </summary>
        private static readonly float[] OpacitySteps = { 0.2f, 0.4f, 0.6f, 0.8f, 1f };
        private static readonly string[] OpacityLabels = { "20 %", "40 %", "60 %", "80 %", "100 %" };
        /// <summary>
        /// Index 0 pairs with the "none" label in BuildGhost, and the others pair with the labels
        /// "2" to "8".
        /// </summary>
        private static readonly int[] LiveGhostSteps = { 0, 2, 4, 6, 8 };

        /// <summary>
        /// Order matters: BuildContent switches on the same indices, so key 0 opens BuildKeys and
        /// the last one opens BuildDiagnostics.
        /// </summary>
        private static readonly string[] CategoryKeys =
        {
            "settings.cat.keys",
            "settings.cat.timer",
            "settings.cat.chat",
            "settings.cat.ghost",
            "settings.cat.run",
            "settings.cat.replay",
            "settings.cat.diagnostics"
        };

        private static readonly float[] SeekSteps = { 5f, 10f, 30f };
        private static readonly int[] KeepDnfSteps = { 0, 5, 10, 25 };

        /// <summary>
        /// Cache for GetCapturableKeys, filled on first use and shared by all instances.
        /// </summary>
        private static KeyCode[] _capturableKeys;
        /// <summary>
        /// Set in Awake; the static Open, Toggle and Close methods do nothing while it is null.
        /// </summary>
        private static RankedSettingsModal _instance;

        /// <summary>
        /// Non-null only while a key row waits for a key press, which makes Update route to
        /// UpdateKeyCapture.
        /// </summary>
        private ConfigEntry<KeyCode> _captureEntry;
        private TextMeshProUGUI _captureLabel;
        private bool _positionMode;
        /// <summary>
        /// Target values taken when position mode starts; Escape writes them back.
        /// </summary>
        private float _positionBackupX;
        private float _positionBackupY;
        private ConfigEntry<float> _positionTargetX;
        private ConfigEntry<float> _positionTargetY;
        /// <summary>
        /// Turns the dragged overlay's preview on at the start of position mode and off at the end.
        /// </summary>
        private Action<bool> _positionPreview;
        private RectTransform _positionHint;

        /// <summary>
        /// Linear search for the closest step; strict less-than keeps the earlier index on a tie.
        /// Example: 0.55 gives distances 0.35, 0.15, 0.05, 0.25, 0.45, so index 2 (60 %) is
        /// selected.
        /// </summary>
        private static int NearestOpacityStep(float value)
        {
            var nearest = 0;
            for (int i = 1; i < OpacitySteps.Length; i++)
            {
                if (Mathf.Abs(OpacitySteps[i] - value) < Mathf.Abs(OpacitySteps[nearest] - value))
                {
                    nearest = i;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Same nearest-step search for whole numbers. Example: 3 is 1 away from both 2 and 4, and
        /// the tie keeps index 1 (2). Any value of 8 or more maps to index 4, and any negative
        /// value maps to index 0.
        /// </summary>
        private static int NearestLiveGhostStep(int value)
        {
            var nearest = 0;
            for (int i = 1; i < LiveGhostSteps.Length; i++)
            {
                if (Mathf.Abs(LiveGhostSteps[i] - value) < Mathf.Abs(LiveGhostSteps[nearest] - value))
                {
                    nearest = i;
                }
            }

            return nearest;
        }

        protected override float WindowWidth => 1420f;
        protected override float WindowHeight => 900f;
        protected override string WindowTitle => "PEAK RANKED";
        protected override string WindowSubtitle => Loc.T("settings.subtitle");
        /// <summary>
        /// Builds a fresh array on every read, passing each CategoryKeys entry through Loc.T, so
        /// the labels follow whatever Loc.T returns at that moment.
        /// </summary>
        protected override string[] Categories
        {
            get
            {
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
            // If Awake runs more than once, the static calls target the instance that ran it last.
            _instance = this;
        }

        public static void OpenWindow()
        {
            _instance?.OpenPanel();
        }

        public static void ToggleWindow()
        {
            _instance?.TogglePanel();
        }

        /// <summary>
        /// Only calls ClosePanel while the window is open.
        /// </summary>
        public static void CloseWindow()
        {
            if (_instance != null && _instance.isOpen)
            {
                _instance.ClosePanel();
            }
        }

        /// <summary>Hilfe als Knopf am oberen Rand.</summary>
        protected override void BuildTitleBarActions(RectTransform titleBar, float rightEdge)
        {
            // The 150-wide pill starts at rightEdge - 150, so its right side lines up with
            // rightEdge.
            var help = PeakWindowStyle.CreatePill(titleBar, "BtnHelp", Loc.T("settings.btn.help"), rightEdge - 150f, 20f, 150f, 42f, 19f);
            TintOnBar(help);
            help.onClick.AddListener(() => RankedHelpModal.OpenWindow());
        }

        /// <summary>
        /// Position mode comes first and returns early, so key capture and the base handling do not
        /// run while dragging. base.Update runs only when no key capture is active and no help
        /// modal is open.
        /// </summary>
        public override void Update()
        {
            if (_positionMode)
            {
                UpdatePositionMode();
                return;
            }

            if (_captureEntry != null)
            {
                UpdateKeyCapture();
            }
            else if (!RankedHelpModal.IsAnyOpen)
            {
                base.Update();
            }
        }

        /// <summary>
        /// Cancelling capture here resets ModalGuard.CapturingKey and the button label. Without it,
        /// closing the window mid-capture would leave the flag set.
        /// </summary>
        public override void OnClose()
        {
            base.OnClose();
            CancelKeyCapture();
            RankedHelpModal.CloseWindow();
        }

        /// <summary>
        /// The indices follow CategoryKeys. Index 6, and any value not listed, falls through to the
        /// diagnostics page.
        /// </summary>
        protected override void BuildContent(int categoryIndex, RectTransform host, float width, float height)
        {
            switch (categoryIndex)
            {
                case 0: BuildKeys(host, width); break;
                case 1: BuildTimerAndHud(host, width); break;
                case 2: BuildChat(host, width); break;
                case 3: BuildGhost(host, width); break;
                case 4: BuildRunRules(host, width); break;
                case 5: BuildReplay(host, width, height); break;
                default: BuildDiagnostics(host, width); break;
            }
        }

        private void BuildKeys(RectTransform host, float width)
        {
            // Each row helper moves y down by RowHeight, so the seven key rows sit one below
            // another from y = 0.
            var y = 0f;
            CreateKeyRow(host, ref y, width, Plugin.OverlayToggleKey, "Overlay", Loc.T("settings.key.overlay.title"), Loc.T("settings.key.overlay.desc"));
            CreateKeyRow(host, ref y, width, Plugin.SettingsMenuKey, "Window", Loc.T("settings.key.window.title"), Loc.T("settings.key.window.desc"));
            CreateKeyRow(host, ref y, width, Plugin.RaceMenuKey, "Race", Loc.T("settings.key.race.title"), Loc.T("settings.key.race.desc"), RaceKeyStatus);
            CreateKeyRow(host, ref y, width, Plugin.ClockToggleKey, "Clock", Loc.T("settings.key.clock.title"), Loc.T("settings.key.clock.desc"));
            CreateKeyRow(host, ref y, width, Plugin.RunResetKey, "Reset", Loc.T("settings.key.reset.title"), Loc.T("settings.key.reset.desc"));
            CreateKeyRow(host, ref y, width, Plugin.ChatFocusKey, "ChatFocus", Loc.T("settings.key.chatFocus.title"), Loc.T("settings.key.chatFocus.desc"));
            CreateKeyRow(host, ref y, width, Plugin.ChatToggleKey, "ChatToggle", Loc.T("settings.key.chatToggle.title"), Loc.T("settings.key.chatToggle.desc"));
            // The hint is placed above the content at a fixed offset and does not use y.
            CreateHeadingHint(host, width, Loc.T("settings.key.hint"));
        }

        private void BuildTimerAndHud(RectTransform host, float width)
        {
            var y = 0f;
            // Index 0 maps to UseNativeTimer true and index 1 to false; the getter uses the same
            // mapping so the highlighted pill matches the stored value.
            CreateChoiceRow(host, ref y, width, "Display", Loc.T("settings.display.title"), Loc.T("settings.display.desc"),
                new[] { Loc.T("settings.display.panel"), Loc.T("settings.display.classic") },
                () => Plugin.UseNativeTimer.Value ? 0 : 1,
                index => Plugin.UseNativeTimer.Value = index == 0,
                190f);
            CreatePositionRow(host, ref y, width);
            CreateToggleRow(host, ref y, width, "Summary", Loc.T("settings.summary.title"), Loc.T("settings.summary.desc"),
                () => Plugin.ShowRunSummary.Value, value => Plugin.ShowRunSummary.Value = value);
            CreateToggleRow(host, ref y, width, "RaceHud", Loc.T("settings.raceHud.title"), Loc.T("settings.raceHud.desc"),
                () => Plugin.RaceHudEnabled.Value, value => Plugin.RaceHudEnabled.Value = value);
            CreateRaceHudPositionRow(host, ref y, width);
            // The mapping is flipped compared with the display row: index 1 means SummaryMinimized
            // is true.
            CreateChoiceRow(host, ref y, width, "SummaryState", Loc.T("settings.summaryState.title"), Loc.T("settings.summaryState.desc"),
                new[] { Loc.T("settings.summaryState.open"), Loc.T("settings.summaryState.collapsed") },
                () => Plugin.SummaryMinimized.Value ? 1 : 0,
                index => Plugin.SummaryMinimized.Value = index == 1,
                190f);
        }

        private void BuildChat(RectTransform host, float width)
        {
            var y = 0f;
            CreateToggleRow(host, ref y, width, "Chat", Loc.T("settings.chat.title"), Loc.T("settings.chat.desc"),
                () => Plugin.ChatEnabled.Value, value => Plugin.ChatEnabled.Value = value);
            // Index 1 sets ChatOutsideRace true; index 0 sets it false.
            CreateChoiceRow(host, ref y, width, "ChatScope", Loc.T("settings.chatScope.title"), Loc.T("settings.chatScope.desc"),
                new[] { Loc.T("settings.chatScope.raceOnly"), Loc.T("settings.chatScope.always") },
                () => Plugin.ChatOutsideRace.Value ? 1 : 0,
                index => Plugin.ChatOutsideRace.Value = index == 1,
                190f);
            CreateToggleRow(host, ref y, width, "VoiceReverb", Loc.T("settings.voiceReverb.title"), Loc.T("settings.voiceReverb.desc"),
                () => Plugin.VoiceReverb.Value, value => Plugin.VoiceReverb.Value = value);
            CreateChatPositionRow(host, ref y, width);
            CreateHint(host, ref y, width, Loc.T("settings.chat.hint"));
        }

        private void BuildGhost(RectTransform host, float width)
        {
            var y = 0f;
            CreateToggleRow(host, ref y, width, "GhostPb", Loc.T("settings.ghostPb.title"), Loc.T("settings.ghostPb.desc"),
                () => Plugin.GhostEnabled.Value, value => Plugin.GhostEnabled.Value = value);
            // The setter stores the exact step value. The getter rounds any stored value to its
            // nearest step, so a value set elsewhere still highlights one pill.
            CreateChoiceRow(host, ref y, width, "GhostOpacity", Loc.T("settings.ghostOpacity.title"), Loc.T("settings.ghostOpacity.desc"), OpacityLabels,
                () => NearestOpacityStep(Plugin.GhostOpacity.Value),
                index => Plugin.GhostOpacity.Value = OpacitySteps[index], 76f);
            CreateChoiceRow(host, ref y, width, "GhostItemOpacity", Loc.T("settings.ghostItemOpacity.title"), Loc.T("settings.ghostItemOpacity.desc"), OpacityLabels,
                () => NearestOpacityStep(Plugin.GhostItemOpacity.Value),
                index => Plugin.GhostItemOpacity.Value = OpacitySteps[index], 76f);
            // The first label is looked up by key, while the others are fixed digits matching
            // LiveGhostSteps[1..4].
            CreateChoiceRow(host, ref y, width, "LiveGhostCount", Loc.T("settings.liveGhostCount.title"), Loc.T("settings.liveGhostCount.desc"),
                new[] { Loc.T("settings.liveGhostCount.none"), "2", "4", "6", "8" },
                () => NearestLiveGhostStep(Plugin.LiveGhostCount.Value),
                index => Plugin.LiveGhostCount.Value = LiveGhostSteps[index], 60f);
            CreateToggleRow(host, ref y, width, "GhostItems", Loc.T("settings.ghostItems.title"), Loc.T("settings.ghostItems.desc"),
                () => Plugin.GhostItemsEnabled.Value, value => Plugin.GhostItemsEnabled.Value = value);
            CreateToggleRow(host, ref y, width, "GhostPanel", Loc.T("settings.ghostPanel.title"), Loc.T("settings.ghostPanel.desc"),
                () => Plugin.GhostPanelEnabled.Value, value => Plugin.GhostPanelEnabled.Value = value);
            CreateGhostPanelPositionRow(host, ref y, width);
            CreateHeadingHint(host, width, Loc.T("settings.ghost.hint"));
        }

        private void BuildRunRules(RectTransform host, float width)
        {
            var y = 0f;
            // Index 1 means TrackVanillaRuns is on; index 0 means it is off.
            CreateChoiceRow(host, ref y, width, "Vanilla", Loc.T("settings.vanilla.title"), Loc.T("settings.vanilla.desc"),
                new[] { Loc.T("settings.vanilla.off"), Loc.T("settings.vanilla.on") },
                () => Plugin.TrackVanillaRuns.Value ? 1 : 0,
                index => Plugin.TrackVanillaRuns.Value = index == 1,
                190f);
            CreateChoiceRow(host, ref y, width, "Comparison", Loc.T("settings.comparison.title"), Loc.T("settings.comparison.desc"),
                new[] { Loc.T("settings.comparison.auto"), Loc.T("settings.comparison.manual") },
                () => Plugin.ComparisonManual.Value ? 1 : 0,
                index => Plugin.ComparisonManual.Value = index == 1,
                190f);
            CreateHint(host, ref y, width, Loc.T("settings.rules.hint"));
        }

        private void BuildReplay(RectTransform outer, float outerWidth, float height)
        {
            // The content height of 936 equals seven key rows plus two choice rows at 104 each
            // (728 + 208), so every row of this page fits inside the scroll content.
            var scrolled = PeakWindowStyle.CreateScrollArea(outer, "ReplayList", 0f, 0f, outerWidth, height, 936f);
            // Rows go into the scrolled content and use its width, not the outer width.
            var host = scrolled.Content;
            var width = scrolled.ContentWidth;

            var y = 0f;
            CreateKeyRow(host, ref y, width, Plugin.TrainingPauseKey, "TrainingPause", Loc.T("settings.key.trainingPause.title"), Loc.T("settings.key.trainingPause.desc"));
            CreateKeyRow(host, ref y, width, Plugin.ReplayPlayPauseKey, "ReplayPlay", Loc.T("settings.key.replayPlay.title"), Loc.T("settings.key.replayPlay.desc"));
            CreateKeyRow(host, ref y, width, Plugin.ReplaySeekBackKey, "ReplayBack", Loc.T("settings.key.replayBack.title"), Loc.T("settings.key.replayBack.desc"));
            CreateKeyRow(host, ref y, width, Plugin.ReplaySeekForwardKey, "ReplayForward", Loc.T("settings.key.replayForward.title"), Loc.T("settings.key.replayForward.desc"));
            CreateKeyRow(host, ref y, width, Plugin.ReplaySlowerKey, "ReplaySlower", Loc.T("settings.key.replaySlower.title"), Loc.T("settings.key.replaySlower.desc"));
            CreateKeyRow(host, ref y, width, Plugin.ReplayFasterKey, "ReplayFaster", Loc.T("settings.key.replayFaster.title"), Loc.T("settings.key.replayFaster.desc"));
            CreateKeyRow(host, ref y, width, Plugin.ReplayDockKey, "ReplayDock", Loc.T("settings.key.replayDock.title"), Loc.T("settings.key.replayDock.desc"));

            // Inline nearest-step search over SeekSteps. Example: a stored 20 is 15, 10 and 10
            // away from the steps, and the tie keeps index 1 (10 S).
            CreateChoiceRow(host, ref y, width, "ReplayStep", Loc.T("settings.replayStep.title"), Loc.T("settings.replayStep.desc"),
                new[] { "5 S", "10 S", "30 S" },
                () =>
                {
                    var nearest = 0;
                    for (int i = 1; i < SeekSteps.Length; i++)
                    {
                        if (Mathf.Abs(SeekSteps[i] - Plugin.ReplaySeekSeconds.Value) < Mathf.Abs(SeekSteps[nearest] - Plugin.ReplaySeekSeconds.Value))
                        {
                            nearest = i;
                        }
                    }

                    return nearest;
                },
                index => Plugin.ReplaySeekSeconds.Value = SeekSteps[index], 100f);

            // Index 0 is the "off" label and stands for 0 in KeepDnfSteps.
            CreateChoiceRow(host, ref y, width, "ReplayKeepDnf", Loc.T("settings.replayKeepDnf.title"), Loc.T("settings.replayKeepDnf.desc"),
                new[] { Loc.T("settings.toggle.off"), "5", "10", "25" },
                () =>
                {
                    var nearest = 0;
                    for (int i = 1; i < KeepDnfSteps.Length; i++)
                    {
                        if (Math.Abs(KeepDnfSteps[i] - Plugin.ReplayKeepDnf.Value) < Math.Abs(KeepDnfSteps[nearest] - Plugin.ReplayKeepDnf.Value))
                        {
                            nearest = i;
                        }
                    }

                    return nearest;
                },
                index =>
                {
                    // After the new limit is stored, ClimbStorage.Trim runs right away when
                    // storage exists, rather than waiting for some later point.
                    Plugin.ReplayKeepDnf.Value = KeepDnfSteps[index];
                    Plugin.ClimbStorage?.Trim();
                }, 100f);
            // Placed on the outer host with the outer width, so it stays fixed above the scroll
            // area instead of scrolling with the rows.
            CreateHeadingHint(outer, outerWidth, Loc.T("settings.replay.hint"));
        }

        private void BuildDiagnostics(RectTransform host, float width)
        {
            var y = 0f;
            // The clicked index is cast straight to RankedLogLevel and the getter casts back. The
            // four labels must therefore stay in the same order as the enum's numeric values. A
            // value outside 0 to 3 leaves no pill highlighted.
            CreateChoiceRow(host, ref y, width, "LogLevel", Loc.T("settings.logLevel.title"), Loc.T("settings.logLevel.desc"),
                new[] { Loc.T("settings.logLevel.error"), Loc.T("settings.logLevel.warning"), Loc.T("settings.logLevel.info"), Loc.T("settings.logLevel.debug") },
                () => (int)Plugin.LogLevel.Value,
                index => Plugin.LogLevel.Value = (RankedLogLevel)index,
                130f);
            CreateToggleRow(host, ref y, width, "SpawnLog", Loc.T("settings.spawnLog.title"), Loc.T("settings.spawnLog.desc"),
                () => Plugin.DebugSpawnLogging.Value, value => Plugin.DebugSpawnLogging.Value = value);

            // Starts empty; the refresher below rebuilds the whole text from BuildSystemInfo each
            // time refreshers run.
            var infoLabel = PeakWindowStyle.CreateText(host, "SystemInfo", string.Empty, 20f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left);
            NativeUiFactory.Place((RectTransform)infoLabel.transform, 0f, y, width, 190f);
            Refreshers.Add(() => infoLabel.text = BuildSystemInfo());
            // The label is 190 tall, and 10 more units of gap put the buttons below it.
            y += 200f;

            var logButton = PeakWindowStyle.CreatePill(host, "BtnLog", Loc.T("settings.btn.logFolder"), 0f, y, 300f, ControlHeight, 18f);
            logButton.onClick.AddListener(OpenLogFolder);
            // Leert die Warteschlange jetzt direkt, statt erst bis zum nächsten Laderand zu warten.
            var uploadButton = PeakWindowStyle.CreatePill(host, "BtnUpload", Loc.T("settings.btn.upload"), 314f, y, 320f, ControlHeight, 18f);
            // Refreshing after the flush lets the system info text re-read PendingCount.
            uploadButton.onClick.AddListener(() =>
            {
                RunUploadService.Instance?.TriggerImmediateFlush();
                RefreshControls();
            });
        }

        /// <summary>
        /// Builds one rich-text line per diagnostic value, with the caption in the muted colour
        /// followed by the value.
        /// </summary>
        private static string BuildSystemInfo()
        {
            var lines = new List<string>();
            var muted = ColorUtility.ToHtmlStringRGB(PeakWindowStyle.TextMuted);
            // Reads each value inside its own try block. A throwing reader shows the
            // common.notAvailable text and logs at debug level, while the other rows still appear.
            // A null value shows as "-".
            void Row(string caption, Func<string> read)
            {
                string value;
                try
                {
                    value = read() ?? "-";
                }
                catch (Exception ex)
                {
                    value = Loc.T("common.notAvailable");
                    RankedLog.Debug("[Settings] Diagnosewert '" + caption + "' nicht lesbar: " + ex.Message);
                }

                lines.Add("<color=#" + muted + ">" + caption + "</color>   " + value);
            }

            Row(Loc.T("settings.info.modVersion"), () => Plugin.DisplayVersion);
            Row(Loc.T("settings.info.server"), () => RankedConfig.ApiBaseUrl);
            Row(Loc.T("settings.info.gameVersion"), () => MapCatalog.GameVersion);
            // Passes the slot count and map set hash to Loc.T as extra arguments along with the
            // key.
            Row(Loc.T("settings.info.mapSet"), () => Loc.T("settings.info.mapSetValue", MapCatalog.SlotCount, MapCatalog.MapSetHash));
            Row(Loc.T("settings.info.steam"), () => SteamIdentity.GetSteamId64() ?? Loc.T("settings.info.steamPending"));
            Row(Loc.T("settings.info.rank"), () => RatingService.Instance?.CurrentRating?.FormattedTierName ?? Loc.T("common.unknown"));
            Row(Loc.T("settings.info.pendingUploads"), () =>
            {
                // With no upload service the count shows as 0.
                var pending = RunUploadService.Instance?.PendingCount ?? 0;
                return pending.ToString(CultureInfo.InvariantCulture);
            });
            return string.Join("\n", lines);
        }

        private static void OpenLogFolder()
        {
            try
            {
                // Builds a file URL from the BepInEx root path, turning backslashes into forward
                // slashes. It opens the root folder, and any exception is logged as a warning
                // rather than thrown.
                Application.OpenURL("file:///" + Paths.BepInExRootPath.Replace('\\', '/'));
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[Settings] Log-Ordner liess sich nicht oeffnen: " + ex.Message);
            }
        }

        /// <summary>
        /// Title and description are stacked in the left LabelWidth column: the title at y with
        /// height 30, the description at y + 30 with height 70. The controls sit at the right edge
        /// of the same row.
        /// </summary>
        private void CreateRowLabel(RectTransform host, float y, string id, string title, string description)
        {
            var titleLabel = PeakWindowStyle.CreateText(host, "Label_" + id, title, 23f, PeakWindowStyle.Heading, TextAlignmentOptions.TopLeft, false, 1f);
            NativeUiFactory.Place((RectTransform)titleLabel.transform, 0f, y, LabelWidth, 30f);
            var descLabel = PeakWindowStyle.CreateText(host, "Hint_" + id, description, 18f, PeakWindowStyle.TextMuted, TextAlignmentOptions.TopLeft);
            NativeUiFactory.Place((RectTransform)descLabel.transform, 0f, y + 30f, LabelWidth, 70f);
        }

        /// <summary>
        /// On spans width - 200 to width - 104 and Off spans width - 96 to width, leaving an 8-unit
        /// gap. Only the pill matching getter() is shown as selected.
        /// </summary>
        private void CreateToggleRow(RectTransform host, ref float y, float width, string id, string title, string description, Func<bool> getter, Action<bool> setter)
        {
            CreateRowLabel(host, y, id, title, description);
            var onButton = PeakWindowStyle.CreatePill(host, "On_" + id, Loc.T("settings.toggle.on"), width - 200f, y + 2f, 96f, ControlHeight, 19f);
            var offButton = PeakWindowStyle.CreatePill(host, "Off_" + id, Loc.T("settings.toggle.off"), width - 96f, y + 2f, 96f, ControlHeight, 19f);
            onButton.onClick.AddListener(() => { setter(true); RefreshControls(); });
            offButton.onClick.AddListener(() => { setter(false); RefreshControls(); });
            Refreshers.Add(() =>
            {
                var value = getter();
                PeakWindowStyle.SetPillSelected(onButton, value);
                PeakWindowStyle.SetPillSelected(offButton, !value);
            });
            y += RowHeight;
        }

        /// <summary>
        /// Pills are right-aligned with 8-unit gaps. Example: two options of 190 in width W give x
        /// = W - 388 and x = W - 190, so the last pill ends exactly at W.
        /// </summary>
        private void CreateChoiceRow(RectTransform host, ref float y, float width, string id, string title, string description, string[] options, Func<int> getter, Action<int> setter, float optionWidth = 190f)
        {
            CreateRowLabel(host, y, id, title, description);
            var buttons = new Button[options.Length];
            for (int i = 0; i < options.Length; i++)
            {
                // Copies the loop variable so each click handler keeps its own index.
                var index = i;
                var x = width - (options.Length - i) * (optionWidth + 8f) + 8f;
                var button = PeakWindowStyle.CreatePill(host, "Opt_" + id + i, options[i], x, y + 2f, optionWidth, ControlHeight, 18f);
                button.onClick.AddListener(() => { setter(index); RefreshControls(); });
                buttons[i] = button;
            }

            Refreshers.Add(() =>
            {
                var selected = getter();
                for (int i = 0; i < buttons.Length; i++)
                {
                    PeakWindowStyle.SetPillSelected(buttons[i], i == selected);
                }
            });
            y += RowHeight;
        }

        /// <summary>
        /// The optional status text appears right-aligned under the key button, 46 units below the
        /// row top.
        /// </summary>
        private void CreateKeyRow(RectTransform host, ref float y, float width, ConfigEntry<KeyCode> entry, string id, string title, string description, Func<string> status = null)
        {
            CreateRowLabel(host, y, id, title, description);
            var button = PeakWindowStyle.CreatePill(host, "Key_" + id, string.Empty, width - 260f, y + 2f, 260f, ControlHeight, 19f);
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            // Clicking only starts capture; the binding is written later by UpdateKeyCapture.
            button.onClick.AddListener(() => BeginKeyCapture(entry, label));

            if (status != null)
            {
                var statusLabel = PeakWindowStyle.CreateText(host, "KeyStatus_" + id, string.Empty, 17f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Right);
                NativeUiFactory.Place((RectTransform)statusLabel.transform, width - 400f, y + 46f, 400f, 24f);
                Refreshers.Add(() => statusLabel.text = status());
            }

            // Skips the entry being captured, so the capture prompt set by BeginKeyCapture is not
            // overwritten. The pill counts as selected whenever a key is bound.
            Refreshers.Add(() =>
            {
                if (_captureEntry == entry)
                {
                    return;
                }

                label.text = KeyLabel(entry.Value);
                PeakWindowStyle.SetPillSelected(button, entry.Value != KeyCode.None);
            });
            y += RowHeight;
        }

        /// <summary>
        /// Green rich text while RaceService reports a current race; plain inactive text otherwise,
        /// including when there is no RaceService instance.
        /// </summary>
        private static string RaceKeyStatus()
        {
            if (RaceService.Instance?.CurrentRace != null)
            {
                var green = ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Positive);
                return "<color=#" + green + ">" + Loc.T("settings.race.active") + "</color>";
            }

            return Loc.T("settings.race.inactive");
        }

        /// <summary>
        /// Move spans width - 400 to width - 160 and reset spans width - 152 to width. The
        /// coordinate readout sits under both at y + 46.
        /// </summary>
        private void CreatePositionRow(RectTransform host, ref float y, float width)
        {
            CreateRowLabel(host, y, "Position", Loc.T("settings.position.title"), Loc.T("settings.position.desc"));
            var moveButton = PeakWindowStyle.CreatePill(host, "BtnMove", Loc.T("settings.position.move"), width - 400f, y + 2f, 240f, ControlHeight, 18f);
            // Hands the overlay's X and Y entries to position mode, plus a callback that switches
            // NativeTimerPanel's preview on and off.
            moveButton.onClick.AddListener(() => BeginPositionMode(Plugin.OverlayPositionX, Plugin.OverlayPositionY,
                value => NativeTimerPanel.PreviewMode = value));
            var resetButton = PeakWindowStyle.CreatePill(host, "BtnMoveReset", Loc.T("settings.position.reset"), width - 152f, y + 2f, 152f, ControlHeight, 16f);
            resetButton.onClick.AddListener(() =>
            {
                // Reset writes fixed coordinates straight into the config entries, without going
                // through position mode.
                Plugin.OverlayPositionX.Value = 10f;
                Plugin.OverlayPositionY.Value = 10f;
                RefreshControls();
            });
            var valueLabel = PeakWindowStyle.CreateText(host, "PositionValue", string.Empty, 18f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Right);
            NativeUiFactory.Place((RectTransform)valueLabel.transform, width - 400f, y + 46f, 400f, 24f);
            Refreshers.Add(() => valueLabel.text = string.Format(CultureInfo.InvariantCulture, "X {0:0}  /  Y {1:0}", Plugin.OverlayPositionX.Value, Plugin.OverlayPositionY.Value));
            y += RowHeight;
        }

        /// <summary>
        /// Same layout and flow as CreatePositionRow, aimed at the ghost panel entries and
        /// GhostStatusPanel's preview.
        /// </summary>
        private void CreateGhostPanelPositionRow(RectTransform host, ref float y, float width)
        {
            CreateRowLabel(host, y, "GhostPanelPosition", Loc.T("settings.ghostPanelPos.title"), Loc.T("settings.ghostPanelPos.desc"));
            var moveButton = PeakWindowStyle.CreatePill(host, "BtnGhostMove", Loc.T("settings.position.move"), width - 400f, y + 2f, 240f, ControlHeight, 18f);
            moveButton.onClick.AddListener(() => BeginPositionMode(Plugin.GhostPanelX, Plugin.GhostPanelY,
                value => GhostStatusPanel.PreviewMode = value));
            var resetButton = PeakWindowStyle.CreatePill(host, "BtnGhostMoveReset", Loc.T("settings.position.reset"), width - 152f, y + 2f, 152f, ControlHeight, 16f);
            resetButton.onClick.AddListener(() =>
            {
                Plugin.GhostPanelX.Value = 10f;
                Plugin.GhostPanelY.Value = 260f;
                RefreshControls();
            });
            var valueLabel = PeakWindowStyle.CreateText(host, "GhostPanelPositionValue", string.Empty, 18f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Right);
            NativeUiFactory.Place((RectTransform)valueLabel.transform, width - 400f, y + 46f, 400f, 24f);
            Refreshers.Add(() => valueLabel.text = string.Format(CultureInfo.InvariantCulture, "X {0:0}  /  Y {1:0}", Plugin.GhostPanelX.Value, Plugin.GhostPanelY.Value));
            y += RowHeight;
        }

        /// <summary>
        /// Same layout and flow as CreatePositionRow, aimed at the race HUD entries and
        /// RaceHudOverlay's preview.
        /// </summary>
        private void CreateRaceHudPositionRow(RectTransform host, ref float y, float width)
        {
            CreateRowLabel(host, y, "RaceHudPosition", Loc.T("settings.raceHudPos.title"), Loc.T("settings.raceHudPos.desc"));
            var moveButton = PeakWindowStyle.CreatePill(host, "BtnRaceMove", Loc.T("settings.position.move"), width - 400f, y + 2f, 240f, ControlHeight, 18f);
            moveButton.onClick.AddListener(() => BeginPositionMode(Plugin.RaceHudX, Plugin.RaceHudY,
                value => RaceHudOverlay.PreviewMode = value));
            var resetButton = PeakWindowStyle.CreatePill(host, "BtnRaceMoveReset", Loc.T("settings.position.reset"), width - 152f, y + 2f, 152f, ControlHeight, 16f);
            resetButton.onClick.AddListener(() =>
            {
                Plugin.RaceHudX.Value = 1510f;
                Plugin.RaceHudY.Value = 20f;
                RefreshControls();
            });
            var valueLabel = PeakWindowStyle.CreateText(host, "RaceHudPositionValue", string.Empty, 18f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Right);
            NativeUiFactory.Place((RectTransform)valueLabel.transform, width - 400f, y + 46f, 400f, 24f);
            Refreshers.Add(() => valueLabel.text = string.Format(CultureInfo.InvariantCulture, "X {0:0}  /  Y {1:0}", Plugin.RaceHudX.Value, Plugin.RaceHudY.Value));
            y += RowHeight;
        }

        /// <summary>
        /// Same layout and flow as CreatePositionRow, aimed at the chat entries and
        /// LiveChatOverlay's preview.
        /// </summary>
        private void CreateChatPositionRow(RectTransform host, ref float y, float width)
        {
            CreateRowLabel(host, y, "ChatPosition", Loc.T("settings.chatPos.title"), Loc.T("settings.chatPos.desc"));
            var moveButton = PeakWindowStyle.CreatePill(host, "BtnChatMove", Loc.T("settings.position.move"), width - 400f, y + 2f, 240f, ControlHeight, 18f);
            moveButton.onClick.AddListener(() => BeginPositionMode(Plugin.ChatX, Plugin.ChatY,
                value => LiveChatOverlay.PreviewMode = value));
            var resetButton = PeakWindowStyle.CreatePill(host, "BtnChatMoveReset", Loc.T("settings.position.reset"), width - 152f, y + 2f, 152f, ControlHeight, 16f);
            resetButton.onClick.AddListener(() =>
            {
                Plugin.ChatX.Value = 28f;
                Plugin.ChatY.Value = 760f;
                RefreshControls();
            });
            var valueLabel = PeakWindowStyle.CreateText(host, "ChatPositionValue", string.Empty, 18f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Right);
            NativeUiFactory.Place((RectTransform)valueLabel.transform, width - 400f, y + 46f, 400f, 24f);
            Refreshers.Add(() => valueLabel.text = string.Format(CultureInfo.InvariantCulture, "X {0:0}  /  Y {1:0}", Plugin.ChatX.Value, Plugin.ChatY.Value));
            y += RowHeight;
        }

        /// <summary>
        /// A muted note that takes 68 units of height (8 gap plus 60 text) and moves y past itself.
        /// </summary>
        private void CreateHint(RectTransform host, ref float y, float width, string text)
        {
            var label = PeakWindowStyle.CreateText(host, "Note", text, 18f, PeakWindowStyle.TextMuted, TextAlignmentOptions.TopLeft);
            NativeUiFactory.Place((RectTransform)label.transform, 0f, y + 8f, width, 60f);
            y += 68f;
        }

        /// <summary>
        /// Placed at y = -54 and x = 160 on the host, above the first row, without moving y. Auto
        /// sizing between 12 and 16 without wrapping keeps it on one line.
        /// </summary>
        private void CreateHeadingHint(RectTransform host, float width, string text)
        {
            var label = PeakWindowStyle.CreateText(host, "HeadingNote", text, 16f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Right);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.enableAutoSizing = true;
            label.fontSizeMin = 12f;
            label.fontSizeMax = 16f;
            NativeUiFactory.Place((RectTransform)label.transform, 160f, -54f, width - 160f, 32f);
        }

        /// <summary>
        /// Adds a red note whose visibility is set from visible() each time refreshers run. It
        /// keeps its 68 units of height even while hidden.
        /// </summary>
        private void CreateWarningRow(RectTransform host, ref float y, float width, Func<bool> visible, string text)
        {
            var label = PeakWindowStyle.CreateText(host, "Warning", text, 19f, PeakWindowStyle.Danger, TextAlignmentOptions.TopLeft);
            NativeUiFactory.Place((RectTransform)label.transform, 0f, y + 8f, width, 60f);
            Refreshers.Add(() => label.gameObject.SetActive(visible()));
            y += 68f;
        }

        private static string KeyLabel(KeyCode key)
        {
            // Falls back to the common.notBound text when KeyLabels.Describe returns null.
            return KeyLabels.Describe(key) ?? Loc.T("common.notBound");
        }

        /// <summary>
        /// Setting ModalGuard.CapturingKey marks that a key is being captured. From the next frame,
        /// Update routes to UpdateKeyCapture.
        /// </summary>
        private void BeginKeyCapture(ConfigEntry<KeyCode> entry, TextMeshProUGUI label)
        {
            _captureEntry = entry;
            _captureLabel = label;
            ModalGuard.CapturingKey = true;
            if (label != null)
            {
                label.text = Loc.T("settings.key.capture");
            }
        }

        /// <summary>
        /// Does nothing when no capture is active. Otherwise it puts the current binding back on
        /// the label, clears the capture state and refreshes.
        /// </summary>
        private void CancelKeyCapture()
        {
            if (_captureEntry == null)
            {
                return;
            }

            if (_captureLabel != null)
            {
                _captureLabel.text = KeyLabel(_captureEntry.Value);
            }

            _captureEntry = null;
            _captureLabel = null;
            ModalGuard.CapturingKey = false;
            RefreshControls();
        }

        /// <summary>
        /// Escape cancels without changing the binding. Delete or Backspace stores KeyCode.None,
        /// which unbinds the key. These three keys are left out of GetCapturableKeys, so they can
        /// never become a binding.
        /// </summary>
        private void UpdateKeyCapture()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CancelKeyCapture();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace))
            {
                _captureEntry.Value = KeyCode.None;
                CancelKeyCapture();
                return;
            }

            // Checks keys in enum order and binds the first one pressed this frame, then stops.
            foreach (var key in GetCapturableKeys())
            {
                if (Input.GetKeyDown(key))
                {
                    _captureEntry.Value = key;
                    CancelKeyCapture();
                    break;
                }
            }
        }

        /// <summary>
        /// Built once from every KeyCode value, leaving out None, Escape, Delete, Backspace, the
        /// left and right mouse buttons, and all joystick codes. The left and right mouse buttons
        /// are left out, so clicking in the window never ends a capture with a binding.
        /// </summary>
        private static KeyCode[] GetCapturableKeys()
        {
            if (_capturableKeys != null)
            {
                return _capturableKeys;
            }

            var keys = new List<KeyCode>();
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || key == KeyCode.Escape || key == KeyCode.Mouse0 || key == KeyCode.Mouse1
                    || key == KeyCode.Backspace || key == KeyCode.Delete || key.ToString().StartsWith("Joystick", StringComparison.Ordinal))
                {
                    continue;
                }

                keys.Add(key);
            }

            _capturableKeys = keys.ToArray();
            return _capturableKeys;
        }

        /// <summary>
        /// The backups are taken before position mode starts, so Escape can restore the values from
        /// before the drag. Autosave is turned off because UpdatePositionMode writes both entries
        /// every frame. The window is hidden so the previewed overlay is visible.
        /// </summary>
        private void BeginPositionMode(ConfigEntry<float> targetX, ConfigEntry<float> targetY, Action<bool> preview)
        {
            _positionTargetX = targetX;
            _positionTargetY = targetY;
            _positionPreview = preview;
            _positionBackupX = targetX.Value;
            _positionBackupY = targetY.Value;
            _positionMode = true;
            preview?.Invoke(true);
            Plugin.ConfigFile.SaveOnConfigSet = false;
            Hide();
            ShowPositionHint(true);
        }

        /// <summary>
        /// Restoring happens before autosave comes back and before the explicit Save, so the saved
        /// file holds either the restored or the dragged values. OpenPanel is then called with 1.
        /// </summary>
        private void EndPositionMode(bool restore)
        {
            if (restore)
            {
                _positionTargetX.Value = _positionBackupX;
                _positionTargetY.Value = _positionBackupY;
            }

            _positionMode = false;
            _positionPreview?.Invoke(false);
            _positionPreview = null;
            ShowPositionHint(false);
            Plugin.ConfigFile.SaveOnConfigSet = true;
            Plugin.ConfigFile.Save();
            OpenPanel(1);
        }

        /// <summary>
        /// Converts the mouse to canvas units with a top-left origin. Example: scaleFactor 2,
        /// screen height 1080 and mouse (1000, 300) give X 500 and Y (1080 - 300) / 2 = 390. The
        /// values are clamped to 0–1860 and 0–1040, then rounded.
        /// </summary>
        private void UpdatePositionMode()
        {
            var canvas = NativeUiFactory.GetCanvas();
            // A missing canvas or a non-positive scale factor falls back to 1.
            var scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            var mouseX = Input.mousePosition.x / scale;
            var mouseY = (Screen.height - Input.mousePosition.y) / scale;
            _positionTargetX.Value = Mathf.Round(Mathf.Clamp(mouseX, 0f, 1920f - 60f));
            _positionTargetY.Value = Mathf.Round(Mathf.Clamp(mouseY, 0f, 1080f - 40f));

            // The position has already been written for this frame. Escape restores the backup,
            // while a left click keeps the current value.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                EndPositionMode(true);
            }
            else if (Input.GetMouseButtonDown(0))
            {
                EndPositionMode(false);
            }
        }

        /// <summary>
        /// Creates the bottom-centre hint once, 90 units above the canvas bottom and 760 by 56 in
        /// size, with the text stretched to fill it. Later calls only show or hide it, and showing
        /// it also calls NativeUiFactory.EnsureTopMost.
        /// </summary>
        private void ShowPositionHint(bool visible)
        {
            if (_positionHint == null && visible)
            {
                var surface = PeakWindowStyle.CreateSurface(NativeUiFactory.GetCanvas().transform, "RankedPeak_PositionHint", new Color(0.05f, 0.06f, 0.08f, 0.88f), 10);
                _positionHint = surface.transform as RectTransform;
                _positionHint.anchorMin = new Vector2(0.5f, 0f);
                _positionHint.anchorMax = new Vector2(0.5f, 0f);
                _positionHint.pivot = new Vector2(0.5f, 0f);
                _positionHint.anchoredPosition = new Vector2(0f, 90f);
                _positionHint.sizeDelta = new Vector2(760f, 56f);

                var label = PeakWindowStyle.CreateText(_positionHint, "Text", Loc.T("settings.position.hint"), 22f, NativeUiFactory.TextPrimary, TextAlignmentOptions.Center);
                var textRect = label.transform as RectTransform;
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = Vector2.zero;
                textRect.offsetMax = Vector2.zero;
            }

            if (_positionHint != null)
            {
                _positionHint.gameObject.SetActive(visible);
                if (visible)
                {
                    NativeUiFactory.EnsureTopMost();
                }
            }
        }
    }
}
