using System;
using System.Collections.Generic;
using System.Globalization;
using RankedPeak.Localization;
using RankedPeak.Models;
using RankedPeak.Replay;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Ui.Native;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RankedPeak.Ui
{
    /// <summary>
    /// IMGUI-Timer-Overlay: Modus, Seed, Karte, Uhr, PB und Splits an OverlayPositionX/Y,
    /// solange UseNativeTimer aus ist. Haelt ausserdem die drei Tasten, die sonst niemand liest:
    /// OverlayToggleKey (Timer und Renn-Anzeige ein/aus), SettingsMenuKey (Einstellungsfenster) und
    /// RunResetKey (Soft-Reset). Ein wartender Lauf startet mit der ersten Eingabe.
    /// </summary>
    public class TimerOverlay : MonoBehaviour
    {
        private const float Width = 280f;
        private const float LineHeight = 20f;
        private const float Padding = 8f;

        /// <summary>Timer sichtbar: im Lauf, sofern nicht per Taste ausgeblendet; ausserhalb nur per Taste.</summary>
        public static bool Visible { get; private set; }

        /// <summary>Renn-Anzeige sichtbar: nur im Lauf per Taste ausblendbar.</summary>
        public static bool HudVisible { get; private set; } = true;

        private RaceTimer _timer;
        private RunStorageService _storage;
        /// <summary>Die Taste kehrt die Vorgabe um; bei jedem Wechsel zwischen Lauf und Nicht-Lauf zurueckgesetzt.</summary>
        private bool _toggled;
        private bool _wasInRun;
        /// <summary>Nach einem Soft-Reset im Level wartet der neu armierte Timer auf die erste Eingabe.</summary>
        private bool _rearmed;
        private string _scene = string.Empty;
        private GUIStyle _style;
        private readonly List<string> _lines = new List<string>();

        public void Initialize(RaceTimer timer, RunStorageService storage)
        {
            _timer = timer;
            _storage = storage;
        }

        private void Update()
        {
            if (_timer == null) return;

            string scene = SceneManager.GetActiveScene().name;
            if (scene != _scene)
            {
                _scene = scene;
                _rearmed = false;
            }

            bool inRun = InRun();
            if (inRun != _wasInRun)
            {
                _wasInRun = inRun;
                _toggled = false;
            }

            // Bei offener Tastenerfassung oder im Chat ruhen die Tasten.
            bool ownKey = false;
            if (!ModalGuard.HotkeysSuppressed)
            {
                if (Pressed(Plugin.OverlayToggleKey.Value))
                {
                    _toggled = !_toggled;
                    ownKey = true;
                }
                if (Pressed(Plugin.SettingsMenuKey.Value))
                {
                    RankedSettingsModal.ToggleWindow();
                    ownKey = true;
                }
                if (Pressed(Plugin.RunResetKey.Value))
                {
                    // Nur ein Lauf im Level wird neu armiert; sonst bleibt es beim Zuruecksetzen.
                    _rearmed = inRun && scene.StartsWith("Level_", StringComparison.Ordinal)
                               && RankedRunGate.TracksCurrentRun;
                    _timer.SoftReset();
                    ownKey = true;
                }
            }

            Visible = inRun != _toggled;
            HudVisible = !inRun || Visible;

            // Erste Eingabe, sobald die Figur steuerbar ist, startet die Uhr; Rennen startet der
            // RaceService, nicht die Eingabe.
            bool waiting = _timer.State == TimerState.WaitingForInput
                           || (_rearmed && _timer.State == TimerState.Armed);
            if (waiting && !ownKey && Input.anyKeyDown && !Input.GetKeyDown(KeyCode.Escape)
                && !ModalGuard.HotkeysSuppressed && !ModalGuard.AnyOpen && !RaceInputLock.IsLocked
                && RaceService.Instance?.CurrentRace == null && Character.localCharacter != null)
            {
                _rearmed = false;
                RankedLog.Info("[TimerOverlay] Erste Eingabe - die Uhr laeuft.");
                _timer.BeginRun();
            }
        }

        private static bool Pressed(KeyCode key) => key != KeyCode.None && Input.GetKeyDown(key);

        /// <summary>Lauf = wartend, laufend, im Level beendet, neu armiert oder ein Replay.</summary>
        private bool InRun()
        {
            switch (_timer.State)
            {
                case TimerState.WaitingForInput:
                case TimerState.Running:
                    return true;
                case TimerState.Finished:
                    return _scene.StartsWith("Level_", StringComparison.Ordinal);
                default:
                    return _rearmed || ReplayService.Active;
            }
        }

        private void OnGUI()
        {
            // Das native Panel zeigt den Timer und jedes Replay.
            if (_timer == null || !Visible || Plugin.UseNativeTimer.Value || ReplayService.Active) return;

            BuildLines();
            if (_style == null)
            {
                _style = new GUIStyle { fontSize = 14, richText = false, wordWrap = false };
                _style.normal.textColor = Color.white;
            }

            float x = Plugin.OverlayPositionX.Value;
            float y = Plugin.OverlayPositionY.Value;
            GUI.Box(new Rect(x, y, Width, _lines.Count * LineHeight + Padding * 2f), "PEAK RANKED");
            for (int i = 0; i < _lines.Count; i++)
            {
                GUI.Label(new Rect(x + Padding, y + Padding + i * LineHeight, Width - Padding * 2f, LineHeight),
                          _lines[i], _style);
            }
        }

        private void BuildLines()
        {
            _lines.Clear();
            TimerState state = _timer.State;
            // Neu armiert gelten die Daten des verworfenen Laufs weiter.
            bool runData = state != TimerState.Armed || _rearmed;
            GameMode mode = runData ? _timer.CurrentMode : Plugin.SelectedMode.Value;

            _lines.Add(Loc.T("overlay.mode", ModeName(mode)));
            if (_timer.CurrentSeed >= 0)
                _lines.Add(Loc.T("overlay.seed", _timer.CurrentSeed.ToString(CultureInfo.InvariantCulture)));
            _lines.Add(Loc.T("overlay.map", _timer.CurrentMapName, _timer.CurrentAscentLevel));

            bool waiting = state == TimerState.WaitingForInput || (_rearmed && state == TimerState.Armed);
            _lines.Add(waiting ? Loc.T("overlay.waitingInput") : FormatTime(_timer.CurrentElapsedMs));

            long? pb = _storage?.GetPersonalBestMs(mode, _timer.CurrentRouteIndex);
            if (pb.HasValue) _lines.Add(Loc.T("overlay.pb", FormatTime(pb.Value)));

            if (_timer.Splits.Count > 0)
            {
                _lines.Add(Loc.T("overlay.splits"));
                foreach (SplitRecord split in _timer.Splits)
                    _lines.Add(split.SegmentName + "  " + FormatTime(split.ElapsedMs));
            }

            RunRecord record = _timer.LastRunRecord;
            if (state != TimerState.Finished || record == null) return;
            switch (record.Result)
            {
                case RunResult.Completed:
                    _lines.Add(Loc.T("overlay.completed"));
                    _lines.Add(_timer.LastRunWasPersonalBest
                        ? Loc.T("overlay.newPb")
                        : Loc.T("overlay.pbDelta", FormatDelta(_timer.LastRunDeltaToPbMs)));
                    break;
                case RunResult.Died:
                    _lines.Add(Loc.T("overlay.died"));
                    break;
                default:
                    _lines.Add(Loc.T("overlay.aborted"));
                    break;
            }
            _lines.Add(Loc.T("overlay.result", FormatTime(record.TotalMs)));
        }

        /// <summary>"StaticDaily" -> mode.staticDaily; Modi ohne eigenen Text gelten als Custom.</summary>
        private static string ModeName(GameMode mode)
        {
            if (mode == GameMode.CasualGamble) return Loc.T("mode.custom");
            string name = mode.ToString();
            return Loc.T("mode." + char.ToLowerInvariant(name[0]) + name.Substring(1));
        }

        private static string FormatTime(long ms)
        {
            TimeSpan time = TimeSpan.FromMilliseconds(Math.Max(0L, ms));
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}.{2:000}",
                (int)time.TotalMinutes, time.Seconds, time.Milliseconds);
        }

        private static string FormatDelta(long deltaMs) =>
            (deltaMs / 1000.0).ToString("+0.0;-0.0", CultureInfo.InvariantCulture);
    }
}
