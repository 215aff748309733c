/*
 * Clears the spectator's view by switching off the fog sphere, the fake-mountain shader flag, haze
 * and fog-height globals, rising lava and per-section fog sources, and by pushing view distances
 * outward. Each suppressing step records the original value the first time it touches it, guarded
 * by a saved flag or a dictionary or list entry. After that it only re-applies its override, so
 * repeated calls every frame keep overwriting the game without losing the original. SuppressLate
 * is meant to run after the game has written its own shader globals and camera settings, and
 * SuppressUnder is called when a map section is switched on. Restore writes back every recorded
 * value and clears the flags, so a later suppression records fresh originals.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Zorro.Core;

namespace RankedPeak.Live
{
    public class SpectatorHazards
    {
        /// <summary>
        /// Global shader float that SuppressFakeMountain forces to 0; while _fakeMountainSaved is
        /// true, _fakeMountainWas holds the value it had before.
        /// </summary>
        private const string FakeMountain = "FakeMountainEnabled";
        /// <summary>
        /// Fog sphere captured on the first successful SuppressFog; a non-null value also means
        /// _fogWasEnabled holds its original activeSelf and makes Anything report true.
        /// </summary>
        private FogSphere _fog;
        private bool _fogWasEnabled;
        private bool _fakeMountainSaved;
        private float _fakeMountainWas;

        /// <summary>
        /// Set after WidenView's one scene-wide scan; later calls only touch managers found by that
        /// scan, until Restore clears the flag.
        /// </summary>
        private bool _ambienceSwept;
        /// <summary>
        /// Original maxFog of each ambience manager found by the scan, written back by Restore.
        /// </summary>
        private readonly Dictionary<AmbienceManager, float> _ambience = new Dictionary<AmbienceManager, float>();
        /// <summary>
        /// View distance written into ambience maxFog and the MAXFOG global; after the first sweep,
        /// only lower values are raised to it and higher ones are kept.
        /// </summary>
        private const float SpectatorMaxFog = 8000f;

        private bool _maxFogGlobalSaved;
        private float _maxFogGlobalWas;
        private const string MaxFogVar = "MAXFOG";
        /// <summary>
        /// Lower bound for farClipPlane, applied by WidenCamera to perspective cameras only.
        /// </summary>
        private const float SpectatorFarClip = 12000f;

        /// <summary>
        /// Original farClipPlane per camera; a key also marks the camera as already recorded, so
        /// the widened value is never saved as the original.
        /// </summary>
        private readonly Dictionary<Camera, float> _cameras = new Dictionary<Camera, float>();
        /// <summary>
        /// Fog and ForceFogShaderHeight components this class disabled; only components that were
        /// enabled are added, so Restore never switches on a source that was off before.
        /// </summary>
        private readonly List<Behaviour> _silencedFog = new List<Behaviour>();
        private readonly List<LavaRising> _stoppedLava = new List<LavaRising>();

        // Die Nebelkugel ist kein Shader, sondern ein echtes Objekt; die globalen Shader-Werte fuer
        // Dunst und Nebelhoehe werden darum getrennt gehalten.
        private readonly float[] _hazeWas = new float[HazeVars.Length];
        /// <summary>
        /// _hazeWas[i] holds the original of HazeVars[i]; the static array is initialized before
        /// the instance field above, so HazeVars.Length is available there.
        /// </summary>
        private static readonly string[] HazeVars = { "EXTRAFOG", "_GlobalHazeAmount", "BandFogAmount", "HeightFogAmount" };
        private const string FogHeightVar = "FogHeight";
        private bool _fogHeightSaved;
        private float _fogHeightWas;
        private bool _hazeSaved;

        /// <summary>
        /// Only the fog sphere and stopped lava count here; shader, camera and ambience overrides
        /// do not make this true.
        /// </summary>
        public bool Anything { get { return _fog != null || _stoppedLava.Count > 0; } }

        public void Suppress()
        {
            SuppressFog();
            SuppressFakeMountain();
            WidenView();
            SuppressLava();
        }

        // Wird gerufen, wenn ein Abschnitt eingeschaltet wird: dessen Nebelquellen werden stillgelegt.
        public void SuppressUnder(GameObject root)
        {
            // Null is expected, for instance when a section has no campfire and the caller passes
            // the missing object straight in.
            if (root == null)
                return;

            var count = 0;
            // The true argument includes inactive children, so fog under objects that are not yet
            // active is disabled as well.
            foreach (Fog fog in root.GetComponentsInChildren<Fog>(true))
            {
                // A source already silenced is disabled and is skipped here, so repeated calls on
                // the same root never add it to _silencedFog twice.
                if (fog == null || !fog.enabled)
                    continue;
                fog.enabled = false;
                _silencedFog.Add(fog);
                count++;
            }

            foreach (Peak.ForceFogShaderHeight ring in root.GetComponentsInChildren<Peak.ForceFogShaderHeight>(true))
            {
                if (ring == null || !ring.enabled)
                    continue;
                ring.enabled = false;
                _silencedFog.Add(ring);
                count++;
            }

            if (count > 0)
                RankedLog.Info($"[Zuschauen] {count} Nebelquelle(n) in '{root.name}' stillgelegt.");
        }

        // Spaet im Frame gerufen, damit die Werte erst nach dem Spiel ueberschrieben werden.
        public void SuppressLate()
        {
            SuppressFog();
            WidenCamera();
            HoldViewDistance();
            ClearHaze();
            HoldFogHeight();
        }

        private void HoldViewDistance()
        {
            // The original is read only once; reading it again later would return the value this
            // method wrote.
            if (!_maxFogGlobalSaved)
            {
                _maxFogGlobalWas = Shader.GetGlobalFloat(MaxFogVar);
                _maxFogGlobalSaved = true;
                RankedLog.Info($"[Zuschauen] MAXFOG stand bei {_maxFogGlobalWas:0} - " +
                               $"wird ab jetzt nach jedem Frame auf {SpectatorMaxFog:0} gesetzt.");
            }

            // Only raises the value: if the game sets MAXFOG to 9000, it stays at 9000.
            if (Shader.GetGlobalFloat(MaxFogVar) < SpectatorMaxFog)
                Shader.SetGlobalFloat(MaxFogVar, SpectatorMaxFog);
        }

        private void WidenCamera()
        {
            // Cameras are checked on every call, so a camera that appears later is recorded and
            // widened on the frame it first shows up.
            foreach (Camera candidate in Camera.allCameras)
            {
                if (candidate == null || candidate.orthographic)
                    continue;
                // Example: a camera at 1000 is recorded as 1000 and set to 12000; on the next
                // frame it is already a key and is not recorded again.
                if (!_cameras.ContainsKey(candidate))
                {
                    _cameras[candidate] = candidate.farClipPlane;
                    RankedLog.Info($"[Zuschauen] Kamera '{candidate.name}' (Tiefe {candidate.depth:0}): " +
                                   $"Sichtweite {candidate.farClipPlane:0} -> {SpectatorFarClip:0}.");
                }
                if (candidate.farClipPlane < SpectatorFarClip)
                    candidate.farClipPlane = SpectatorFarClip;
            }
        }

        private void ClearHaze()
        {
            // All haze originals are captured together in one pass, and the log shows them before
            // any of them is zeroed.
            if (!_hazeSaved)
            {
                for (var i = 0; i < HazeVars.Length; i++)
                    _hazeWas[i] = Shader.GetGlobalFloat(HazeVars[i]);
                _hazeSaved = true;
                RankedLog.Info($"[Zuschauen] Nebeldichte vorher: {DescribeHaze()}");
            }

            for (var i = 0; i < HazeVars.Length; i++)
            {
                // Skips the write when the value is already 0, so the game's later writes are the
                // only ones undone.
                if (Shader.GetGlobalFloat(HazeVars[i]) == 0f)
                    continue;
                Shader.SetGlobalFloat(HazeVars[i], 0f);
            }
        }

        private static AmbienceManager[] AllAmbience()
        {
            // The true argument includes inactive managers; this is a scene-wide search, used only
            // by the one-time sweep and by DescribeHaze.
            return Object.FindObjectsOfType<AmbienceManager>(true);
        }

        // Ein Blick auf alle Regler zugleich.
        public static string DescribeHaze()
        {
            // Reads the live values, so calling it before ClearHaze logs the game's settings and
            // calling it afterwards logs the overrides.
            var text = new StringBuilder();
            foreach (var name in HazeVars)
                text.Append(name).Append('=').Append(Shader.GetGlobalFloat(name).ToString("0.###")).Append("  ");
            text.Append("HeightFogHeight=").Append(Shader.GetGlobalFloat("HeightFogHeight").ToString("0"));
            text.Append("  MAXFOG=").Append(Shader.GetGlobalFloat(MaxFogVar).ToString("0"));
            text.Append("  USEFOG=").Append(Shader.GetGlobalFloat("USEFOG").ToString("0"));
            text.Append("  CloseDistanceMod=").Append(Shader.GetGlobalFloat("CloseDistanceMod").ToString("0.##"));
            // A missing main camera is reported as "?" instead of failing.
            var camera = MainCamera.instance != null ? MainCamera.instance.cam : null;
            text.Append("  FarClip=").Append(camera != null ? camera.farClipPlane.ToString("0") : "?");

            var orb = OrbFogHandler.Instance != null ? OrbFogHandler.Instance.sphere : null;
            text.Append("  Nebelkugel=");
            if (orb == null)
                text.Append("keine");
            else
            {
                var renderer = orb.GetComponent<Renderer>();
                text.Append(orb.gameObject.activeInHierarchy ? "Objekt an" : "Objekt aus");
                text.Append(renderer != null && renderer.enabled ? ", zeichnet" : ", zeichnet nicht");
            }

            // Lists each ambience manager's current maxFog, so the log shows whether the sweep in
            // WidenView took effect.
            foreach (var ambience in AllAmbience())
            {
                if (ambience != null)
                    text.Append("  Ambience[").Append(ambience.name).Append("]=").Append(ambience.maxFog.ToString("0"));
            }
            foreach (var other in Camera.allCameras)
            {
                if (other != null)
                    text.Append("  Cam[").Append(other.name).Append(" d").Append(other.depth.ToString("0")).Append("]=")
                        .Append(other.farClipPlane.ToString("0"));
            }
            return text.ToString();
        }

        private void HoldFogHeight()
        {
            // The original is saved once, before the first overwrite.
            if (!_fogHeightSaved) { _fogHeightWas = Shader.GetGlobalFloat(FogHeightVar); _fogHeightSaved = true; }
            // Any value above -9000 is pushed to -10000, and values at or below -9000 are left
            // alone, so the override is not rewritten on every frame.
            if (Shader.GetGlobalFloat(FogHeightVar) > -9000f)
                Shader.SetGlobalFloat(FogHeightVar, -10000f);
        }

        private void WidenView()
        {
            // After the sweep, only recorded managers whose maxFog has dropped below
            // SpectatorMaxFog are raised again; destroyed ones are skipped.
            if (_ambienceSwept)
            {
                foreach (var pair in _ambience)
                {
                    if (pair.Key != null && pair.Key.maxFog < SpectatorMaxFog)
                        pair.Key.maxFog = SpectatorMaxFog;
                }
                return;
            }
            // Set before the scan, so even a scan that finds nothing is not repeated until
            // Restore.
            _ambienceSwept = true;

            foreach (var source in AllAmbience())
            {
                // The first pass sets maxFog unconditionally, so a manager that was above 8000 is
                // lowered to 8000 here.
                if (source == null || _ambience.ContainsKey(source))
                    continue;
                _ambience[source] = source.maxFog;
                source.maxFog = SpectatorMaxFog;
            }
            RankedLog.Info($"[Zuschauen] {_ambience.Count} Ambience-Quelle(n) auf " +
                           $"{SpectatorMaxFog:0} Sichtweite gesetzt.");
        }

        private void SuppressFakeMountain()
        {
            if (!_fakeMountainSaved)
            {
                // The original is recorded once, before the flag is first set to 0.
                _fakeMountainWas = Shader.GetGlobalFloat(FakeMountain);
                _fakeMountainSaved = true;
                RankedLog.Info($"[Zuschauen] Berg-Attrappe abgeschaltet (war {_fakeMountainWas:0.##}) - " +
                               "sie stand vor den wieder eingeschalteten Abschnitten.");
            }

            if (Shader.GetGlobalFloat(FakeMountain) != 0f)
                Shader.SetGlobalFloat(FakeMountain, 0f);
        }

        private void SuppressFog()
        {
            var handler = OrbFogHandler.Instance;
            var sphere = handler != null ? handler.sphere : null;
            // Without a sphere nothing is recorded, and the next call tries again.
            if (sphere == null)
                return;

            // The original active state is taken only from the first sphere captured.
            if (_fog == null)
            {
                _fog = sphere;
                _fogWasEnabled = sphere.gameObject.activeSelf;
                RankedLog.Info($"[Zuschauen] Nebelkugel '{sphere.name}' abgeschaltet " +
                               $"(Objekt war {(_fogWasEnabled ? "an" : "aus")}, Groesse {sphere.currentSize:0}) - " +
                               "das Skript anzuhalten genuegt nicht, der Renderer zeichnet weiter.");
            }

            // The whole GameObject is deactivated rather than the script, because the renderer
            // keeps drawing while only the script is stopped.
            if (sphere.gameObject.activeSelf)
                sphere.gameObject.SetActive(false);
        }

        private void SuppressLava()
        {
            var all = LavaRising.ALL_LAVA;
            if (all == null)
                return;

            var count = 0;
            // Iterates over a copy, so any change to ALL_LAVA while components are being disabled
            // cannot break the enumeration.
            foreach (var lava in new List<LavaRising>(all))
            {
                // Lava that is already disabled or already in the list is skipped, so each
                // component appears only once.
                if (lava == null || !lava.enabled || _stoppedLava.Contains(lava))
                    continue;
                lava.enabled = false;
                _stoppedLava.Add(lava);
                count++;
            }

            if (count > 0)
                RankedLog.Info($"[Zuschauen] {count} steigende(s) Feld(er) angehalten " +
                               $"({_stoppedLava.Count} insgesamt) - die eigene Figur steht ja noch am Gipfel.");
        }

        /// <summary>
        /// Each block puts back only what was recorded and then resets its flag or collection, so
        /// calling Restore twice is harmless and a later Suppress records new originals.
        /// </summary>
        public void Restore()
        {
            foreach (var pair in _cameras)
            {
                // Destroyed cameras compare equal to null in Unity and are skipped.
                if (pair.Key != null)
                    pair.Key.farClipPlane = pair.Value;
            }
            _cameras.Clear();

            if (_hazeSaved)
            {
                for (var i = 0; i < HazeVars.Length; i++)
                    Shader.SetGlobalFloat(HazeVars[i], _hazeWas[i]);
                _hazeSaved = false;
            }

            if (_fogHeightSaved)
            {
                Shader.SetGlobalFloat(FogHeightVar, _fogHeightWas);
                _fogHeightSaved = false;
            }

            // Re-enables only the sources that SuppressUnder switched off.
            foreach (var source in _silencedFog)
            {
                if (source != null)
                    source.enabled = true;
            }
            if (_silencedFog.Count > 0)
            {
                RankedLog.Info($"[Zuschauen] {_silencedFog.Count} Nebelquelle(n) wieder freigegeben.");
                _silencedFog.Clear();
            }

            if (_maxFogGlobalSaved)
            {
                Shader.SetGlobalFloat(MaxFogVar, _maxFogGlobalWas);
                _maxFogGlobalSaved = false;
            }

            foreach (var pair in _ambience)
            {
                if (pair.Key != null)
                    pair.Key.maxFog = pair.Value;
            }
            _ambience.Clear();
            // Cleared so the next WidenView scans the scene again and picks up managers that were
            // added in the meantime.
            _ambienceSwept = false;

            if (_fakeMountainSaved)
            {
                Shader.SetGlobalFloat(FakeMountain, _fakeMountainWas);
                _fakeMountainSaved = false;
            }

            if (_fog != null)
            {
                // Restores the sphere's recorded activeSelf, which may be inactive, instead of
                // always switching it on.
                _fog.gameObject.SetActive(_fogWasEnabled);
                _fog = null;
            }

            // Only lava that this class stopped is enabled again; destroyed entries are skipped.
            foreach (var lava in _stoppedLava)
            {
                if (lava != null)
                    lava.enabled = true;
            }
            if (_stoppedLava.Count > 0)
            {
                RankedLog.Info($"[Zuschauen] {_stoppedLava.Count} steigende(s) Feld(er) wieder freigegeben.");
                _stoppedLava.Clear();
            }
        }
    }
}
