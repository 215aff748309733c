/*
 * Records the local player's climb while the race timer runs and turns it into a stored climb plus
 * a queued run upload when the timer finishes. Update watches RaceTimer.State each frame. Entering
 * Running starts two coroutines: one adds camera position, animation, held item, bars and
 * inventory changes every half second, the other adds motion samples at
 * GhostMotionTrack.IntervalSeconds. Placement events from GhostPlacements are appended as they
 * arrive. Reaching Finished hands the buffers to FinishRecording, which encodes them into a
 * ClimbRecord, saves it and enqueues the run; any other state change while recording discards the
 * buffers. Update does nothing until Initialize has been called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RankedPeak.Live;
using RankedPeak.Models;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Utils;
using UnityEngine;

namespace RankedPeak.Tracking;

public class ClimbTrackingService : MonoBehaviour
{
    /// <summary>
    /// TruncateTo divides by a hardcoded 500 ms, so this value and that divisor have to change
    /// together.
    /// </summary>
    private const float SamplingIntervalSeconds = 0.5f;

    private RaceTimer _raceTimer;
    private ClimbStorageService _storage;
    private RunUploadService _uploadService;
    private TimerState _lastState;
    private bool _recording;
    private Coroutine _sampler;

    /// <summary>
    /// These four lists get exactly one entry per sampler tick, so index i in each refers to the
    /// same moment; TruncateTo cuts them by count on that basis.
    /// </summary>
    private List<Vector3> _points = [];
    private List<float[]> _animSamples = [];
    private List<ushort> _itemSamples = [];
    private List<byte[]> _barSamples = [];
    /// <summary>
    /// Holds only inventory changes, each carrying its own ElapsedMs, so it is not aligned with the
    /// per-tick lists.
    /// </summary>
    private List<InventorySnapshot> _inventoryEvents = [];
    private List<GhostMotionTrack.Sample> _motion = [];
    /// <summary>
    /// Each entry is a JArray of [elapsedMs, id, data], added by OnPlacedChanged; TruncateTo reads
    /// element 0 as the time.
    /// </summary>
    private JArray _placed = [];
    public static ClimbTrackingService Instance { get; private set; }

    /// <summary>
    /// Kuerzt die Aufzeichnung auf den Zeitpunkt <paramref name="ms"/>.
    /// Idempotent: ein zweiter Aufruf mit demselben Wert laesst die gekuerzten
    /// Spuren unveraendert. Punkte kommen im Halbsekundentakt.
    /// </summary>
    public void TruncateTo(long ms)
    {
        if (!_recording)
        {
            return;
        }

        // One point per 500 ms plus the first one. Example: ms = 1250 gives 1250 / 500 + 1 = 3,
        // keeping the samples near 0, 500 and 1000 ms, assuming the first tick lands near 0 ms.
        var keep = (int)(ms / 500L) + 1;
        static void Cut<T>(List<T> list, int count)
        {
            if (list.Count > count)
            {
                list.RemoveRange(count, list.Count - count);
            }
        }

        Cut(_points, keep);
        Cut(_animSamples, keep);
        Cut(_itemSamples, keep);
        Cut(_barSamples, keep);
        // Inventory and motion carry timestamps, so they are filtered by time, not by count.
        _inventoryEvents.RemoveAll(e => e.ElapsedMs > ms);
        _motion.RemoveAll(s => s.Ms > ms);
        // Walks backwards so RemoveAt does not shift entries still to be checked. Entries that are
        // not a non-empty JArray are kept.
        for (var i = _placed.Count - 1; i >= 0; i--)
        {
            if (_placed[i] is JArray entry && entry.Count > 0 && (long)entry[0] > ms)
            {
                _placed.RemoveAt(i);
            }
        }

        RankedLog.Info($"[ClimbTracking] Aufzeichnung auf {ms} ms gekuerzt ({_points.Count} Punkte, {_motion.Count} Bewegungs-Samples).");
    }

    private Coroutine _motionSampler;
    private int _motionHint;
    private string _look;

    /// <summary>
    /// Stops both coroutines and unsubscribes from placement events. Removing a handler that was
    /// never added is harmless, so StartRecording can also call this safely.
    /// </summary>
    private void StopSampler()
    {
        if (_sampler != null)
        {
            StopCoroutine(_sampler);
            _sampler = null;
        }

        if (_motionSampler != null)
        {
            StopCoroutine(_motionSampler);
            _motionSampler = null;
        }

        GhostPlacements.Recording = false;
        GhostPlacements.OwnChanged -= OnPlacedChanged;
    }

    private void ResetMotion()
    {
        _motion = [];
        _placed = [];
        _look = null;
    }

    private void OnPlacedChanged(string id, string data)
    {
        // Sofort in die Spur - nicht bis zum Run-Abschluss puffern.
        if (_recording && _raceTimer != null)
        {
            // Stamped with the timer's elapsed time at the moment of the event, which lets
            // TruncateTo drop it by that value.
            _placed.Add(new JArray(_raceTimer.CurrentElapsedMs, id, data));
        }
    }

    /// <summary>
    /// Bewegungsspur des lokalen Spielers bei 10 Hz.
    /// </summary>
    private IEnumerator MotionRoutine()
    {
        // One wait object is reused for every tick of this loop.
        var wait = new WaitForSeconds(GhostMotionTrack.IntervalSeconds);
        while (_recording)
        {
            // An exception in one tick is logged and the loop keeps going. The yield sits outside
            // the try, because C# does not allow yield return inside a try that has a catch.
            try
            {
                // Das Aussehen wird beim ersten Takt erfasst.
                if (_look == null)
                {
                    // If capturing fails or returns null, _look stays null and is retried on the
                    // next tick.
                    _look = GhostAppearance.CaptureLocal()?.Encode();
                }

                // A negative elapsed time is clamped to 0 before the cast to uint, so it cannot
                // wrap to a huge value.
                var sample = GhostMotionTrack.SampleLocal((uint)Math.Max(0L, _raceTimer.CurrentElapsedMs));
                if (sample != null)
                {
                    _motion.Add(sample);
                }
            }
            catch (Exception exception)
            {
                RankedLog.Warning("[ClimbTracking] Bewegungsspur: " + exception.Message);
            }

            yield return wait;
        }
    }

    /// <summary>Bewegung des eigenen Laufs bei <paramref name="ms"/>.</summary>
    public GhostMotionTrack.Sample OwnMotionAt(long ms)
    {
        if (!_recording || _motion.Count == 0)
        {
            return null;
        }

        // The previous result is passed back to IndexAt as a hint, and the new index is stored for
        // the next call.
        _motionHint = GhostMotionTrack.IndexAt(_motion, (uint)Math.Max(0L, ms), _motionHint);
        return _motion[_motionHint];
    }

    public void Initialize(
        RaceTimer raceTimer,
        ClimbStorageService storage,
        RunUploadService uploadService)
    {
        // Instance is only set here, so it stays null until Initialize runs.
        Instance = this;
        _raceTimer = raceTimer;
        _storage = storage;
        _uploadService = uploadService;
    }

    /// <summary>
    /// Reacts only to state transitions; repeated frames in the same state return early. _lastState
    /// starts at TimerState's default value.
    /// </summary>
    private void Update()
    {
        if (_raceTimer == null)
        {
            return;
        }

        var state = _raceTimer.State;
        if (state == _lastState)
        {
            return;
        }

        // Running while already recording and Finished while not recording both fall through and
        // only update _lastState.
        if (state == TimerState.Running && !_recording)
        {
            StartRecording();
        }
        else if (state == TimerState.Finished && _recording)
        {
            FinishRecording(_raceTimer.LastRunRecord);
        }
        else if (_recording)
        {
            RankedLog.Info($"[ClimbTracking] Aufzeichnung verworfen (Timer auf {state}).");
            StopRecording();
        }

        _lastState = state;
    }

    private void StartRecording()
    {
        _points = [];
        _animSamples = [];
        _itemSamples = [];
        _barSamples = [];
        _inventoryEvents = [];
        ResetMotion();
        _recording = true;
        // Called after _recording is set to true. It stops leftover coroutines and removes an
        // earlier subscription, so the += below never registers the handler twice.
        StopSampler();
        _sampler = StartCoroutine(SampleRoutine());
        _motionSampler = StartCoroutine(MotionRoutine());
        GhostPlacements.OwnChanged += OnPlacedChanged;
        GhostPlacements.Recording = true;
        RankedLog.Info("[ClimbTracking] Aufzeichnung gestartet.");
    }

    private void StopRecording()
    {
        // Cleared first, so the sampler loops, which test _recording, end even apart from
        // StopCoroutine.
        _recording = false;
        StopSampler();
        _points = [];
        _animSamples = [];
        _itemSamples = [];
        _barSamples = [];
        _inventoryEvents = [];
        ResetMotion();
    }

    private void FinishRecording(RunRecord run)
    {
        // Vor jeder Pruefung: ein Lauf darf nie am "Recording"-Nebeneffekt haengen.
        _recording = false;
        StopSampler();
        // Each buffer is moved to a local and replaced with a fresh list, so a recording started
        // later cannot alter this run's data.
        var points = _points;
        _points = [];
        var animSamples = _animSamples;
        _animSamples = [];
        var itemSamples = _itemSamples;
        _itemSamples = [];
        var barSamples = _barSamples;
        _barSamples = [];
        var inventoryEvents = _inventoryEvents;
        _inventoryEvents = [];
        var motion = _motion;
        var placed = _placed;
        var look = _look;
        ResetMotion();

        if (run == null)
        {
            RankedLog.Info("[ClimbTracking] Verworfen: kein RunRecord.");
            return;
        }

        // With fewer than two points, nothing is stored and the run is uploaded without climb
        // data.
        if (points.Count < 2)
        {
            // Zu wenig Punkte: Upload ohne Pfaddaten.
            _uploadService?.EnqueueRun(run, null);
            RankedLog.Info($"[ClimbTracking] Kein Climb: zu wenig Punkte ({points.Count}) - Run-Upload angestossen.");
            return;
        }

        string binaryEncoding;
        try
        {
            // The points are compressed into a stream and stored Base64-encoded in PointData. If
            // this fails, the run is still uploaded, but without a climb and without saving.
            using var memoryStream = new MemoryStream();
            ClimbDataCrusher.WriteClimbData(memoryStream, points);
            binaryEncoding = Convert.ToBase64String(memoryStream.ToArray());
        }
        catch (Exception exception)
        {
            RankedLog.Error($"[ClimbTracking] Kompression fehlgeschlagen: {exception}");
            _uploadService?.EnqueueRun(run, null);
            return;
        }

        // Example: run.TotalMs = 83500 gives DurationInSeconds 83.5. WasDeathClimb is true only
        // for RunResult.Died.
        var climb = new ClimbRecord
        {
            Id = Guid.NewGuid(),
            CreationTime = DateTime.Now,
            BiomeName = run.MapName,
            DurationInSeconds = run.TotalMs / 1000f,
            AscentLevel = run.AscentLevel,
            WasDeathClimb = run.Result == RunResult.Died,
            PointData = binaryEncoding,
            AnimData = GhostAnimParams.EncodeSamples(animSamples),
            ItemData = GhostItemTrack.EncodeSamples(itemSamples),
            StateData = GhostStateTrack.EncodeBars(barSamples),
            InventoryData = GhostStateTrack.EncodeInventory(inventoryEvents),
            MotionData = EncodeMotionSafe(motion),
            LookData = look,
            PlacedData = placed.Count > 0 ? placed.ToString(Formatting.None) : null,
            RunId = run.Id,
            MapName = run.MapName,
            Mode = run.Mode,
            Result = run.Result,
            Seed = run.Seed,
            GameVersion = run.GameVersion,
            MapSetHash = run.MapSetHash,
            RouteIndex = run.RouteIndex
        };

        // A storage failure is only logged; the upload below still happens.
        try
        {
            _storage.AddClimb(climb);
            RankedLog.Info(
                $"[ClimbTracking] Climb gespeichert: {points.Count} Punkte, " +
                $"{inventoryEvents.Count} Inventar-Aenderungen, {climb.DurationInSeconds:F1}s, " +
                $"Map: {climb.MapName}, Death-Climb: {climb.WasDeathClimb}");
        }
        catch (Exception exception)
        {
            RankedLog.Error($"[ClimbTracking] Speichern fehlgeschlagen: {exception}");
        }

        // Ein DNF geht ohne Climb hoch.
        _uploadService?.EnqueueRun(run, ClimbStorageService.IsDnf(climb) ? null : climb);
    }

    /// <summary>
    /// Die kodierte Spur wird beim Speichern ausgerechnet; ein Fehler oder ein
    /// unsinnig grosser Wert verwirft nur sie, nie den Lauf.
    /// </summary>
    private static string EncodeMotionSafe(List<GhostMotionTrack.Sample> motion)
    {
        try
        {
            var encoded = GhostMotionTrack.Encode(motion);
            // The limit is 6 × 1024 × 1024 characters of the encoded string. A larger track
            // becomes null, and the rest of the climb is kept.
            if (encoded != null && encoded.Length > 6 * 1024 * 1024)
            {
                RankedLog.Warning($"[ClimbTracking] Bewegungsspur zu gross ({encoded.Length / 1024} KB) - verworfen.");
                return null;
            }

            return encoded;
        }
        catch (Exception exception)
        {
            RankedLog.Error("[ClimbTracking] Bewegungsspur nicht kodierbar: " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Compares against the last recorded snapshot, so consecutive identical inventories produce
    /// one event. The first sample of a run is always recorded.
    /// </summary>
    private void RecordInventoryIfChanged()
    {
        var snapshot = GhostStateTrack.SampleInventory(_raceTimer.CurrentElapsedMs);
        var last = _inventoryEvents.Count > 0 ? _inventoryEvents[^1] : null;
        if (last == null || !snapshot.SameContentAs(last))
        {
            _inventoryEvents.Add(snapshot);
        }
    }

    private IEnumerator SampleRoutine()
    {
        while (_recording)
        {
            // Without a main camera the whole tick is skipped, so none of the four aligned lists
            // gets an entry.
            var camera = Camera.main;
            if (camera != null)
            {
                _points.Add(
                    camera.transform.position +
                    Vector3.down * 0.8f // Gehoert an den Boden, nicht an die Augen.
                );
                var anim = GhostAnimParams.SampleFromLocalCharacter();
                // A missing animation sample is replaced by a zero-filled array of ValueCount
                // floats, so the lists keep equal lengths.
                _animSamples.Add(anim ?? new float[GhostAnimParams.ValueCount]);
                _itemSamples.Add(GhostItemTrack.SampleFromLocalCharacter());
                _barSamples.Add(GhostStateTrack.SampleBars());
                RecordInventoryIfChanged();
                RunSentinel.Instance?.Sample(_raceTimer.CurrentElapsedMs);
            }

            yield return new WaitForSeconds(SamplingIntervalSeconds);
        }
    }
}
