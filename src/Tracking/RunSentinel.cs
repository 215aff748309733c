/*
 * Records per-sample suspicion flags and a capped event log for a ranked run, then packs them into
 * an IntegrityReport when the run is sealed. BeginRun resets all state. Only when the run gate
 * reports a ranked run does it snapshot the ascent multipliers, a census of foreign Harmony
 * patches and the missing patch anchors. While watching, Update folds time-scale anomalies into
 * pending flags, which the next Sample takes into its tick before running the stamina, status,
 * movement and position checks on the local character. Producer hooks such as OnWarp and OnImpulse
 * stamp times that later samples treat as legitimate causes. SealRun stops watching, adds a
 * clock-ratio check, and copies and encodes the collected lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Peak.Afflictions;
using RankedPeak.Patches;
using UnityEngine;

namespace RankedPeak.Tracking;

/// <summary>
/// Collects integrity evidence during a ranked run and computes local suspicion flags per
/// sample. Update only watches the time scale; everything else is read once per sample.
/// </summary>
public class RunSentinel : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance, which survives scene loads. Later instances destroy
    /// themselves. It is cleared in OnDestroy only by the instance that owns it.
    /// </summary>
    public static RunSentinel Instance { get; private set; }
    /// <summary>
    /// True only between a ranked BeginRun and the next SealRun, AbortRun or Reset.
    /// </summary>
    public static bool Watching => Instance != null && Instance._watching;

    /// <summary>Version of the sentinel's report schema.</summary>
    public const string SentinelVersion = "1.1";

    // Teleport classifier thresholds per sample.
    const float TeleportHorizontalMeters = 40f;
    /// <summary>
    /// A step between two samples counts as teleport-like when it exceeds 40 m horizontally, rises
    /// more than 30 m or drops more than 80 m. A cause or a ballistic arc overrides this.
    /// </summary>
    const float TeleportUpMeters = 30f;
    const float TeleportDownMeters = 80f;
    // Grounded checks: a grounded centre more than GroundedContactMeters above groundPos
    // is a fake grounded flag.
    const float GroundedSpeedMeters = 12f;
    /// <summary>
    /// GroundedSpeedMeters limits horizontal travel per sample while grounded. GroundedRiseMeters
    /// is the largest vertical step for which being grounded still counts as a lift cause in
    /// LiftCause.
    /// </summary>
    const float GroundedRiseMeters = 4f;
    /// <summary>
    /// For example, a grounded flag with the centre 7 m above groundPos sets GroundedFake, and it
    /// also stops "grounded" from excusing flight.
    /// </summary>
    const float GroundedContactMeters = 6f;

    // Airborne-ascent detector.
    const int FlightStreakTicks = 8;
    /// <summary>
    /// Eight consecutive cause-less samples, each rising at least 0.5 m, set Flight. Each flagged
    /// rise is therefore at least 4 m.
    /// </summary>
    const float FlightRisePerTick = 0.5f;
    const float HoverBandMeters = 0.15f;   // |delta-y| inside this band counts as hover

    // No-drain-while-climbing: stamina must fall while the reported climb state holds
    // over a sustained, nontrivial rise.
    const long InfiniteStamGraceMs = 4_000;
    /// <summary>
    /// After infinite stamina ends, stamina above 1.001 is flagged only once the 4 s grace has
    /// passed, and only after either a clamp to 1.001 or below has been seen or 60 s have passed.
    /// </summary>
    const long InfiniteStamTailMaxMs = 60_000;
    /// <summary>
    /// Twenty consecutive climbing samples that rise at least 1 m while the total stamina changes
    /// by no more than 0.002 set NoDrain.
    /// </summary>
    const int StaminaWindowTicks = 20;
    const float StaminaWindowRiseMeters = 1f;
    const float StaminaDrainEpsilon = 0.002f;

    // Hunger frozen: over a sustained window where the rate modifiers say hunger must
    // rise, a flat hunger value is the signal.
    const int HungerWindowTicks = 240;
    /// <summary>
    /// The hunger window spans 240 counted samples, and the rise expected over it is scaled by the
    /// real elapsed seconds.
    /// </summary>
    const float HungerExpectedShare = 0.3f;  // flag below 30% of the expected rise

    // Motion-cause windows that suppress the classifier.
    const float WarpCauseMs = 2500;
    /// <summary>
    /// A warp excuses movement for 2.5 s and an impulse for 6 s. Impulses weaker than 60 are
    /// ignored entirely.
    /// </summary>
    const float ImpulseCauseMs = 6000;
    const float ImpulseMagnitude = 60f;

    // Ballistic classifier: a large step that still follows a plausible airborne arc
    // (gravity-like vertical change, steady horizontal speed) is not a teleport.
    const float BallisticContinuityMeters = 9f;
    /// <summary>
    /// The vertical step must shrink by 1 to 9 m per sample. Alternatively, a terminal fall is two
    /// consecutive drops of 80 m or more whose sizes differ by at most 3 m.
    /// </summary>
    const float GravityPerTickMin = 1f;
    const float GravityPerTickMax = 9f;
    const float TerminalFallDeltaMeters = 3f;
    // Grounded ticks after an impulse before the impulse stops counting as a cause.
    const int ImpulseLandedTicks = 4;

    /// <summary>
    /// Once these caps are reached, AddEvent silently drops further events and CaptureCensus stops
    /// adding entries.
    /// </summary>
    const int MaxEvents = 400;
    const int MaxCensusEntries = 200;

    // Windows in which a fuel drain or a hand-item change counts as a cause.
    const float FuelCauseMs = 3000f;
    /// <summary>
    /// A jetpack counts as a lift cause for 3 s after a fuel drop. A hand-item change excuses newly
    /// gained advantage afflictions for 8 s.
    /// </summary>
    const float HandCauseMs = 8000f;

    /// <summary>
    /// Gates Update, Sample and SealRun. Producer hooks add events regardless of this flag, and
    /// Reset clears them.
    /// </summary>
    bool _watching;
    DateTime _startUtc;
    /// <summary>
    /// Holds one flags word per sample. It stays index-aligned with _afflictionMasks because Sample
    /// appends to both exactly once, even on errors.
    /// </summary>
    List<ushort> _ticks = new List<ushort>();
    List<uint> _afflictionMasks = new List<uint>();
    List<IntegrityEvent> _events = new List<IntegrityEvent>();
    List<IntegrityPatch> _census = new List<IntegrityPatch>();
    List<string> _missingAnchors = new List<string>();
    /// <summary>
    /// Filled in stages: the ascent snapshot is set in BeginRun and every other field in SealRun.
    /// </summary>
    IntegrityReport _report = new IntegrityReport();
    MotionStats _motion = new MotionStats();
    /// <summary>
    /// Holds flags raised by Update between samples. Sample takes them into its tick and clears
    /// them.
    /// </summary>
    ushort _pendingFlags;
    /// <summary>
    /// Both start at 1, so a run that never changes the time scale reports 1 and 1.
    /// </summary>
    float _minTimeScale = 1f, _maxTimeScale = 1f;
    int _timeScaleFrames, _pausedFrames;
    /// <summary>
    /// Realtime at BeginRun. SealRun subtracts it to get the unscaled run duration.
    /// </summary>
    float _startRealtime;
    int _sampleIndex;

    // Per-sample state.
    Vector3 _lastCenter;
    bool _hasLastCenter, _groundedIsFake;
    /// <summary>
    /// Negative infinity keeps RecentlyWarped and RecentlyImpulsed false until the first hook
    /// fires, because the difference is then infinite.
    /// </summary>
    float _lastWarpMs = float.NegativeInfinity;
    float _lastImpulseMs = float.NegativeInfinity;
    /// <summary>
    /// -1 means no jetpack reading. The drain timestamp starts at negative infinity, so the jetpack
    /// is no cause until a drop has been seen.
    /// </summary>
    float _lastFuel = -1f, _lastFuelDrainMs = float.NegativeInfinity;
    /// <summary>
    /// MaxValue marks "no reading yet". Any other first reading counts as a hand change and stamps
    /// _lastHandChangeMs.
    /// </summary>
    ushort _lastHandItem = ushort.MaxValue;
    float _lastHandChangeMs = float.NegativeInfinity;
    /// <summary>
    /// Advantage bits seen in the previous sample. Comparing against it reports each affliction
    /// only when it newly appears.
    /// </summary>
    uint _lastAdvantageMask;
    /// <summary>
    /// Affliction-type bits, in the SampleAfflictions one-hot layout, that TrackCauses treats as
    /// advantages needing a recent hand-item change.
    /// </summary>
    static readonly uint AdvantageAfflictionMask = 0x03E30506u;

    /// <summary>
    /// Start positions and times of the rise, hover and climb windows. They are anchored when a
    /// streak counter goes from 0 to 1.
    /// </summary>
    int _riseStreak; float _riseStreakStartY; long _riseStreakStartMs;
    int _hoverStreak; long _hoverStreakStartMs;
    int _climbStreak; float _climbStreakStartStamina, _climbStreakStartY; long _climbStreakStartMs;
    /// <summary>
    /// Half of long.MinValue lets elapsedMs minus this value stay positive without overflow, so
    /// "since infinite" is huge before any infinite stamina is seen.
    /// </summary>
    long _lastInfiniteStamMs = long.MinValue / 2;
    /// <summary>
    /// Starts true, so stamina above 1.001 is flagged from the first sample if no infinite-stamina
    /// episode has happened.
    /// </summary>
    bool _staminaClampSeen = true;

    int _hungerTicks;
    float _hungerStart, _hungerPrevious;
    long _hungerStartMs;
    /// <summary>
    /// When false, the next eligible sample only anchors the hunger window and does not count
    /// toward it.
    /// </summary>
    bool _hungerWindowValid;

    Vector3 _lastDelta;
    bool _hasLastDelta, _lastGrounded;
    /// <summary>
    /// Set by a strong impulse or a cannon launch. It remains a movement cause until the character
    /// has been grounded for ImpulseLandedTicks consecutive samples.
    /// </summary>
    bool _impulseAirborne;
    int _groundedTicksSinceImpulse;

    /// <summary>
    /// Unity calls this once per component. The guard keeps a single live sentinel.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Reset runs first, so a non-ranked run leaves everything empty with watching off. Ascent and
    /// census failures add to _missingAnchors before CollectMissingAnchors merges the patch layer's
    /// entries without duplicates.
    /// </summary>
    public void BeginRun(DateTime startUtc, int ascentLevel)
    {
        Reset();
        if (!RankedPeak.Services.RankedRunGate.IsRankedRun)
        {
            RankedLog.Debug("[Sentinel] Vanilla-Lauf - keine Beobachtung.");
            return;
        }
        _startUtc = startUtc;
        // Paired with ReadRealtime in SealRun to measure the run on an unscaled clock.
        _startRealtime = ReadRealtime();
        _watching = true;
        CaptureAscent(ascentLevel);
        CaptureCensus();
        CollectMissingAnchors();
        RankedLog.Info($"[Sentinel] Beobachtung gestartet (v{SentinelVersion}, " +
                       $"{SentinelPatches.GuardedCommandCount} Konsolenbefehle bewacht, " +
                       $"{_census.Count} fremde Patches auf der Schutzoberflaeche).");
    }

    /// <summary>Aborted run: nothing is sealed.</summary>
    public void AbortRun()
    {
        if (_watching) RankedLog.Debug("[Sentinel] Beobachtung verworfen.");
        // Discards every collected tick, event and census entry without producing a report.
        Reset();
    }

    /// <summary>
    /// Allocates a new report and a new MotionStats rather than clearing them, so a report already
    /// returned by SealRun is left untouched by later runs.
    /// </summary>
    void Reset()
    {
        _watching = false;
        _ticks.Clear(); _afflictionMasks.Clear(); _events.Clear();
        _census.Clear(); _missingAnchors.Clear();
        _report = new IntegrityReport(); _motion = new MotionStats();
        _pendingFlags = 0;
        _minTimeScale = _maxTimeScale = 1f; _timeScaleFrames = 0; _pausedFrames = 0;
        _startRealtime = 0f; _sampleIndex = 0;
        _hasLastCenter = false; _groundedIsFake = false;
        _lastWarpMs = _lastImpulseMs = float.NegativeInfinity;
        _lastFuel = -1f; _lastFuelDrainMs = float.NegativeInfinity;
        _lastHandItem = ushort.MaxValue; _lastHandChangeMs = float.NegativeInfinity;
        _lastAdvantageMask = 0;
        _riseStreak = _hoverStreak = 0;
        _climbStreak = 0; _hungerTicks = 0; _hungerPrevious = 0f;
        _lastInfiniteStamMs = long.MinValue / 2; _staminaClampSeen = true;
        _hasLastDelta = false; _lastDelta = Vector3.zero; _lastGrounded = false;
        _hungerWindowValid = false;
        _impulseAirborne = false; _groundedTicksSinceImpulse = 0;
    }

    /// <summary>Seals the run: returns the report or null when nothing was observed.</summary>
    public IntegrityReport SealRun(long gameElapsedMs, long realElapsedMs)
    {
        // A second call, or a call after AbortRun, returns null because watching is already off.
        if (!_watching) return null;
        _watching = false;
        try
        {
            var report = _report;
            report.sampleCount = _ticks.Count;
            report.gameElapsedMs = gameElapsedMs;
            report.realElapsedMs = realElapsedMs;
            // Negative differences, for example when the realtime read fails and returns 0, are
            // clamped to zero.
            long unscaled = (long)Math.Max(0f, (ReadRealtime() - _startRealtime) * 1000f);
            report.unscaledElapsedMs = unscaled;
            // For example, an unscaled 62,000 ms over a real 60,000 ms gives 1.0333. That differs
            // from 1 by more than 0.02, so it is flagged when the run lasted over 2 s.
            report.clockRatio = realElapsedMs > 0 ? unscaled / (double)realElapsedMs : 1.0;
            report.minTimeScale = _minTimeScale;
            report.maxTimeScale = _maxTimeScale;
            report.timeScaleFrames = _timeScaleFrames;
            report.pausedFrames = _pausedFrames;
            report.motion = CopyOf(_motion);
            report.census = new List<IntegrityPatch>(_census);
            report.censusHash = IntegrityReport.HashCensus(_census);
            report.missingAnchors = new List<string>(_missingAnchors);
            report.guardedCommands = SentinelPatches.GuardedCommandCount;

            // The mismatch is recorded on the last tick only, and only when there is at least one
            // tick.
            if (_ticks.Count > 0 && realElapsedMs > 2000 && Math.Abs(report.clockRatio - 1.0) > 0.02)
            {
                _ticks[_ticks.Count - 1] |= IntegrityFlags.ClockMismatch;
                AddEvent(gameElapsedMs, "window",
                    $"CLOCK_MISMATCH unscaled={report.unscaledElapsedMs}ms real={realElapsedMs}ms " +
                    $"ratio={report.clockRatio.ToString("F4", CultureInfo.InvariantCulture)}");
            }
            // Copied after the clock check, so a clock-mismatch event is in the report.
            report.events = new List<IntegrityEvent>(_events);

            // Encoded last, after the clock check may have changed the final tick.
            report.ticks = IntegrityReport.EncodeTicks(_ticks);
            report.afflictions = IntegrityReport.EncodeAfflictions(_afflictionMasks);
            RankedLog.Info($"[Sentinel] Strom abgeschlossen: {report.sampleCount} Ticks, " +
                           $"{report.events.Count} Ereignisse, Uhr " +
                           $"{report.clockRatio.ToString("F3", CultureInfo.InvariantCulture)}, " +
                           $"auffaellige Ticks: {CountFlaggedTicks()}.");
            return report;
        }
        catch (Exception ex)
        {
            // On failure watching stays off and no report is returned. The collected state stays
            // until the next Reset.
            RankedLog.Error($"[Sentinel] Abschluss fehlgeschlagen: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Ticks whose only bit is Error are not counted, so samples that merely could not be read are
    /// not reported as suspicious.
    /// </summary>
    int CountFlaggedTicks()
    {
        int count = 0;
        foreach (ushort t in _ticks)
            if ((t & ~IntegrityFlags.Error) != 0) count++;
        return count;
    }

    // ---------------------------------------------------------------- time scale frames

    void Update()
    {
        if (!_watching) return;
        try
        {
            // Min and max are recorded before the pause check, so a paused scale of 0 still shows
            // up as minTimeScale.
            float scale = Time.timeScale;
            if (scale < _minTimeScale) _minTimeScale = scale;
            if (scale > _maxTimeScale) _maxTimeScale = scale;
            // Paused frames are counted separately and never compared with the expected scale.
            if (scale <= 0.001f) { _pausedFrames++; return; }
            // The expected scale is read every frame from the game. A difference above 0.01 marks
            // the frame and queues TimeScale for the next sample.
            if (Mathf.Abs(scale - ReadExpectedTimeScale()) > 0.01f)
            {
                _timeScaleFrames++;
                _pendingFlags |= IntegrityFlags.TimeScale;
            }
        }
        catch (Exception)
        {
        }
    }

    // -------------------------------------------------------------------- tick sampling

    /// <summary>Records the flags of one sample tick during a run.</summary>
    public void Sample(long elapsedMs)
    {
        if (!_watching) return;
        // Queued time-scale flags belong to the interval ending at this sample, so they are taken
        // even if the character cannot be read.
        ushort flags = _pendingFlags;
        _pendingFlags = 0;

        try
        {
            Character character = Character.localCharacter;
            // Without a readable character the windows are reset, so no streak or position step
            // spans the gap.
            if (character == null || character.data == null || character.refs == null)
            {
                flags |= IntegrityFlags.Error;
                ResetWindows();
            }
            else
            {
                // CheckPosition runs last and updates _groundedIsFake before its own CheckFlight
                // call, which reads that field through LiftCause.
                flags |= CheckStamina(character, elapsedMs);
                flags |= CheckStatuses(character, elapsedMs);
                flags |= CheckMovement(character);
                flags |= CheckPosition(character, elapsedMs);
            }
        }
        catch (Exception ex)
        {
            // A tick is still appended on failure, which keeps one entry per sample.
            flags |= IntegrityFlags.Error;
            RankedLog.Debug($"[Sentinel] Sample {_sampleIndex} nicht auswertbar: {ex.Message}");
        }

        _ticks.Add(flags);
        // TrackCauses runs after the checks, so a fuel drop seen now excuses flight only from the
        // next sample on.
        uint afflictionMask = SampleAfflictions();
        _afflictionMasks.Add(afflictionMask);
        TrackCauses(afflictionMask, elapsedMs);
        _sampleIndex++;
    }

    /// <summary>
    /// Streaks restart and the next valid sample only re-anchors the position instead of measuring
    /// a step.
    /// </summary>
    void ResetWindows()
    {
        _riseStreak = _hoverStreak = 0;
        _climbStreak = 0;
        _hungerWindowValid = false;
        _hasLastCenter = false;
    }

    // ------------------------------------------------------------------ stamina classes

    ushort CheckStamina(Character character, long elapsedMs)
    {
        ushort flags = 0;
        CharacterData data = character.data;
        CharacterAfflictions affs = character.refs.afflictions;
        // Starvation immunity or reverse hunger makes infinite stamina expected. These states also
        // exempt the climb window.
        bool immortal = HasAffliction(affs, Affliction.AfflictionType.Starvation_Immunity)
                     || HasAffliction(affs, Affliction.AfflictionType.Reverse_Hunger);

        if (character.infiniteStam && !immortal) flags |= IntegrityFlags.StamOutsideZone;
        if (data.extraStamina > 1.001f) flags |= IntegrityFlags.ExtraStamina;

        // Example: infinite stamina ends at 10,000 ms. At 13,000 ms (3 s since) nothing is
        // flagged. At 15,000 ms stamina above 1.001 is flagged only if it has since been at or
        // below 1.001, or once more than 60 s have passed.
        if (character.infiniteStam)
        {
            _lastInfiniteStamMs = elapsedMs;
            _staminaClampSeen = false;
        }
        else if (data.currentStamina <= 1.001f) _staminaClampSeen = true;
        long sinceInfinite = elapsedMs - _lastInfiniteStamMs;
        bool restored = sinceInfinite > InfiniteStamGraceMs
                        && (_staminaClampSeen || sinceInfinite > InfiniteStamTailMaxMs);
        if (!character.infiniteStam && restored && data.currentStamina > 1.001f)
            flags |= IntegrityFlags.ExtraStamina;

        // Any of the three climb modes counts as climbing for both the statistics and the drain
        // window.
        bool climbing = data.isClimbing || data.isRopeClimbing || data.isVineClimbing;
        if (climbing) _motion.climbTicks++;

        // No-drain-while-climbing: passive gains and drains show up between any two
        // readings, so compare the stamina across a sustained climbing window instead.
        float staminaSum = data.TotalStamina;
        // The total stamina and height at this sample, compared against the window's anchor.
        float centerY = SafeCenter(character).y;
        // An ascent that sets climb stamina cost to zero makes a flat stamina reading expected.
        bool noStaminaMul = ReadClimbStaminaMultiplier() <= 0.001f;
        bool immune = character.infiniteStam
                      || HasAffliction(affs, Affliction.AfflictionType.Spores)
                      || immortal;
        // Any non-climbing or exempt sample drops the window, so the 20 samples must be
        // consecutive.
        if (!climbing || noStaminaMul || immune)
        {
            _climbStreak = 0;
            return flags;
        }
        if (_climbStreak == 0)
        {
            _climbStreakStartStamina = staminaSum;
            _climbStreakStartY = centerY;
            _climbStreakStartMs = elapsedMs;
        }
        _climbStreak++;
        // Windows do not overlap. For example, a 1.4 m rise with 0.001 drained is flagged and a
        // new window starts at the next sample.
        if (_climbStreak >= StaminaWindowTicks)
        {
            float drain = _climbStreakStartStamina - staminaSum;
            float rise = centerY - _climbStreakStartY;
            if (rise >= StaminaWindowRiseMeters && Math.Abs(drain) <= StaminaDrainEpsilon)
            {
                flags |= IntegrityFlags.NoDrain;
                AddEvent(elapsedMs, "window",
                    $"STAMINA_NO_DRAIN {FormatRange(_climbStreakStartMs, elapsedMs)} " +
                    $"rise={rise.ToString("F1", CultureInfo.InvariantCulture)}m " +
                    $"drain={drain.ToString("F4", CultureInfo.InvariantCulture)}");
            }
            _climbStreak = 0;
        }
        return flags;
    }

    // --------------------------------------------------------------- hunger status frozen

    ushort CheckStatuses(Character character, long elapsedMs)
    {
        ushort flags = 0;
        CharacterAfflictions affs = character.refs.afflictions;
        if (character.statusesLocked) flags |= IntegrityFlags.StatusLocked;

        // Any state where hunger should not rise invalidates the window, so the next eligible
        // sample starts fresh.
        if (!HungerCanRise(character))
        {
            _hungerWindowValid = false;
            return flags;
        }

        float hunger = affs.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
        if (!_hungerWindowValid)
        {
            _hungerWindowValid = true;
            _hungerStart = hunger; _hungerPrevious = hunger; _hungerStartMs = elapsedMs;
            _hungerTicks = 0;
            return flags;
        }
        // A small tolerance lets float noise pass without re-anchoring.
        if (hunger < _hungerPrevious - 0.0001f)
        {
            // A drop (eating, curing) re-anchors the window.
            _hungerStart = hunger; _hungerPrevious = hunger; _hungerStartMs = elapsedMs;
            _hungerTicks = 0;
            return flags;
        }
        _hungerPrevious = hunger;
        _hungerTicks++;
        // Example: a multiplier of 1 with 240 samples spanning 120 s expects a rise of 0.06. A
        // rise below 0.018 is flagged.
        if (_hungerTicks >= HungerWindowTicks)
        {
            float seconds = (elapsedMs - _hungerStartMs) / 1000f;
            float expected = 0.0005f * ReadHungerRateMultiplier() * seconds;
            float rose = hunger - _hungerStart;
            if (expected > 0.0001f && rose < expected * HungerExpectedShare)
            {
                flags |= IntegrityFlags.StatusFrozen;
                AddEvent(elapsedMs, "window",
                    $"STATUS_FROZEN {FormatRange(_hungerStartMs, elapsedMs)} " +
                    $"hunger+{rose.ToString("F4", CultureInfo.InvariantCulture)} " +
                    $"expected+{expected.ToString("F4", CultureInfo.InvariantCulture)}");
            }
            // The window restarts from the current value whether it was flagged or not.
            _hungerStart = hunger; _hungerPrevious = hunger; _hungerStartMs = elapsedMs;
            _hungerTicks = 0;
        }
        return flags;
    }

    /// <summary>True only when hunger is supposed to rise.</summary>
    static bool HungerCanRise(Character character)
    {
        // Any read failure returns false, which ends the window instead of producing a flag.
        try
        {
            CharacterData data = character.data;
            CharacterAfflictions affs = character.refs.afflictions;
            if (data == null || affs == null) return false;
            if (!data.fullyConscious || data.dead) return false;
            if (data.isInvincible || data.isSkeleton) return false;
            if (character.isZombie || character.isScoutmaster) return false;
            if (affs.m_inAirport) return false;
            if (!affs.canGetHungry) return false;
            // When the summed statuses are almost full, hunger is treated as unable to rise.
            if (affs.statusSum > 0.95f) return false;
            return ReadHungerRateMultiplier() > 0.001f;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // --------------------------------------------------------------------- movement class

    ushort CheckMovement(Character character)
    {
        ushort flags = 0;
        CharacterMovement movement = character.refs.movement;
        if (movement == null) return flags;
        // The allowed modifier is 1 plus every FasterBoi moveSpeedMod, with 0.05 of slack. For
        // example, one entry of 0.5 allows up to 1.55.
        float faster = 1f + SumFasterBoi(character.refs.afflictions);
        if (movement.movementModifier > faster + 0.05f) flags |= IntegrityFlags.Speed;
        return flags;
    }

    // ------------------------------------------------------------------ position class

    ushort CheckPosition(Character character, long elapsedMs)
    {
        ushort flags = 0;
        CharacterData data = character.data;
        Vector3 center = SafeCenter(character);

        if (data.isGrounded) _motion.groundedTicks++; else _motion.airborneTicks++;
        _groundedIsFake = data.isGrounded && (center.y - data.groundPos.y) > GroundedContactMeters;
        if (_groundedIsFake) flags |= IntegrityFlags.GroundedFake;

        // Kinematic state is flagged only when no warp, carry, death or knockout explains it.
        if (data.isKinecmatic && !character.warping && !data.isCarried
            && !RecentlyWarped(elapsedMs) && !data.dead
            && !RankedPeak.Services.ReviveController.KnockedOut)
            flags |= IntegrityFlags.KinematicWithoutCause;

        // After an impulse, the airborne cause ends once the character has stayed
        // grounded for a few ticks.
        if (_impulseAirborne)
        {
            // The count restarts at zero on every airborne sample, so the landing needs four
            // consecutive grounded samples.
            _groundedTicksSinceImpulse = data.isGrounded ? _groundedTicksSinceImpulse + 1 : 0;
            if (_groundedTicksSinceImpulse >= ImpulseLandedTicks) _impulseAirborne = false;
        }

        // The first sample after an anchor loss records a position and measures no step.
        if (!_hasLastCenter)
        {
            _lastCenter = center; _hasLastCenter = true; _lastGrounded = data.isGrounded;
            return flags;
        }

        Vector3 delta = center - _lastCenter;
        _lastCenter = center;
        // The horizontal distance uses only x and z, while the vertical step is judged separately
        // against the up and down limits.
        float horizontal = new Vector2(delta.x, delta.z).magnitude;
        if (horizontal > _motion.maxStepHorizontal) _motion.maxStepHorizontal = horizontal;
        if (delta.y > _motion.maxStepUp) _motion.maxStepUp = delta.y;
        if (-delta.y > _motion.maxStepDown) _motion.maxStepDown = -delta.y;

        // A cannon launch is both an immediate cause and starts the airborne-impulse state that
        // lasts until landing.
        bool launched = SafeLaunchedByCannon(data);
        if (launched) _impulseAirborne = true;
        bool warpCaused = character.warping || RecentlyWarped(elapsedMs)
            || RecentlyImpulsed(elapsedMs) || _impulseAirborne || launched
            || data.isCarried;

        // Ballistic continuity: an airborne step whose vertical change fits gravity (or a
        // steady terminal fall) and whose horizontal speed matches the previous step is a
        // plausible arc, not a teleport.
        float spanHorizontal = new Vector2(_lastDelta.x, _lastDelta.z).magnitude;
        // Example: the previous dy is -2 and the current dy is -5, giving an increment of 3, which
        // lies in 1 to 9 and counts as gravity-like.
        float gravityIncrement = _lastDelta.y - delta.y;
        bool gravityLike = gravityIncrement >= GravityPerTickMin
                           && gravityIncrement <= GravityPerTickMax;
        bool terminalFall = delta.y <= -TeleportDownMeters
                            && _lastDelta.y <= -TeleportDownMeters
                            && Mathf.Abs(gravityIncrement) <= TerminalFallDeltaMeters;
        // A ballistic step needs a previous step taken while airborne and a horizontal distance
        // within 9 m of that step's.
        bool ballistic = _hasLastDelta && !_lastGrounded
                         && (gravityLike || terminalFall)
                         && Mathf.Abs(horizontal - spanHorizontal) <= BallisticContinuityMeters;
        // Updated whatever the verdict, so the next step is always compared with this one.
        _lastDelta = delta;
        _hasLastDelta = true;
        _lastGrounded = data.isGrounded;

        if (!warpCaused && !ballistic)
        {
            bool tooFar = horizontal > TeleportHorizontalMeters
                          || delta.y > TeleportUpMeters
                          || -delta.y > TeleportDownMeters;
            if (tooFar)
            {
                flags |= IntegrityFlags.TeleportLike;
                AddEvent(elapsedMs, "window",
                    $"TELEPORT dx={horizontal.ToString("F1", CultureInfo.InvariantCulture)}m " +
                    $"dy={delta.y.ToString("F1", CultureInfo.InvariantCulture)}m");
            }
        }

        // Grounded speed uses the same causes as the teleport check but ignores the ballistic
        // test.
        if (data.isGrounded && !warpCaused && horizontal > GroundedSpeedMeters)
            flags |= IntegrityFlags.GroundedSpeed;

        flags |= CheckFlight(character, delta.y, elapsedMs);
        return flags;
    }

    /// <summary>Sustained mid-air rise or hover with no legitimate lift cause.</summary>
    ushort CheckFlight(Character character, float deltaY, long elapsedMs)
    {
        ushort flags = 0;
        // Any legitimate cause breaks both the rise and hover streaks.
        string legitimate = LiftCause(character, elapsedMs, deltaY);
        if (legitimate != null)
        {
            _riseStreak = _hoverStreak = 0;
            return flags;
        }

        if (deltaY >= FlightRisePerTick)
        {
            if (_riseStreak == 0)
            {
                // Anchored at the height before this first rising step, so the reported rise
                // includes it.
                _riseStreakStartY = SafeCenter(character).y - deltaY;
                _riseStreakStartMs = elapsedMs;
            }
            _riseStreak++;
            // maxFreeRise is updated only from flagged streaks, and the streak restarts after each
            // flag.
            if (_riseStreak >= FlightStreakTicks)
            {
                float rose = SafeCenter(character).y - _riseStreakStartY;
                if (rose > _motion.maxFreeRise) _motion.maxFreeRise = rose;
                flags |= IntegrityFlags.Flight;
                AddEvent(elapsedMs, "window",
                    $"FLIGHT rise {FormatRange(_riseStreakStartMs, elapsedMs)} " +
                    $"+{rose.ToString("F1", CultureInfo.InvariantCulture)}m, no lift cause");
                _riseStreak = 0;
            }
        }
        else _riseStreak = 0;

        // Hovering counts only while airborne. A vertical change within 0.15 m either way extends
        // the streak.
        if (Math.Abs(deltaY) <= HoverBandMeters && !character.data.isGrounded)
        {
            if (_hoverStreak == 0) _hoverStreakStartMs = elapsedMs;
            _hoverStreak++;
            if (_hoverStreak >= FlightStreakTicks)
            {
                flags |= IntegrityFlags.Flight;
                AddEvent(elapsedMs, "window",
                    $"FLIGHT hover {FormatRange(_hoverStreakStartMs, elapsedMs)}");
                _hoverStreak = 0;
            }
        }
        else _hoverStreak = 0;
        return flags;
    }

    /// <summary>Named legitimate cause for lift, or null when none is found.</summary>
    internal string LiftCause(Character character, long elapsedMs, float deltaY)
    {
        // The checks run in order and the first match wins. A read failure returns "unreadable",
        // which also suppresses the flight flags.
        try
        {
            CharacterData data = character.data;
            Character.CharacterRefs r = character.refs;
            // A large vertical step while grounded, or a fake grounded flag, falls through to the
            // other causes.
            if (data.isGrounded && !_groundedIsFake && Mathf.Abs(deltaY) <= GroundedRiseMeters)
                return "grounded";
            if (data.isClimbing) return "climbing";
            if (data.isRopeClimbing) return "rope";
            if (data.isVineClimbing) return "vine";
            if (data.sinceGrounded < 0.75f) return "just left ground";
            if (data.sinceClimb < 2f || data.sinceClimbJump < 2f) return "just climbed";
            // A recent jump counts only shortly after leaving the ground.
            if (data.sinceJump < 1.5f && data.sinceGrounded < 3f) return "jump";
            if (data.heldRope != null) return "holding rope";
            if (data.heldVine != null) return "holding vine";
            if (data.currentStickyItem != null) return "sticky item";
            if (data.sinceStandOnPlayer < 1.5f) return "standing on player";
            if (character.warping) return "warping";
            if (data.isCarried) return "carried";
            if (data.passedOut || data.fullyPassedOut) return "passed out";
            if (data.dead) return "dead";
            if (data.grabbedPlayer != null || data.grabbingPlayer != null) return "grabbing";
            if (data.inWater > 0f) return "water";
            if (data.timeInAntigrav > 0f) return "antigrav sphere";
            if (r.afflictions != null && r.afflictions.isStruggling) return "struggling";

            CharacterMovement movement = r.movement;
            if (movement != null)
            {
                // The jetpack excuses lift only while fuel was seen dropping within the last 3 s.
                if (movement.hasJetpack && elapsedMs - _lastFuelDrainMs < FuelCauseMs)
                    return "jetpack (fuel draining)";
                if (movement.rocketActive || movement.rocketLit) return "rocket";
                if (Mathf.Abs(movement.balloonFloatMultiplier) > 0.001f) return "balloon lift";
            }

            CharacterBalloons balloons = r.balloons;
            if (balloons != null)
            {
                if (balloons._isParachuteOpen) return "parachute";
                if (balloons.heldBalloonCount > 0) return "balloon in hand";
                if (balloons.tiedBalloons != null && balloons.tiedBalloons.Count > 0) return "balloon tied";
            }

            CharacterAfflictions affs = r.afflictions;
            if (HasAffliction(affs, Affliction.AfflictionType.LessGravity)) return "low gravity";
            if (HasAffliction(affs, Affliction.AfflictionType.SuperJump)) return "super jump";
            if (HasAffliction(affs, Affliction.AfflictionType.Doublejump)) return "double jump";

            if (RecentlyImpulsed(elapsedMs)) return "impulse";
            if (RecentlyWarped(elapsedMs)) return "recent warp";
            return null;
        }
        catch (Exception)
        {
            return "unreadable";
        }
    }

    // -------------------------------------------------------------------- producer hooks

    /// <summary>A console command was issued during the run; observed, never blocked.</summary>
    public void OnConsoleCommand(string domain, string command, string via = null)
    {
        // Hook events are timed with NowMs on the wall clock from startUtc. Samples use the
        // elapsedMs passed to Sample.
        AddEvent(NowMs(), "console",
                 string.IsNullOrEmpty(via) ? $"{domain}.{command}" : $"{domain}.{command} via {via}");
    }

    /// <summary>A local warp or a warp RPC moved the character.</summary>
    public void OnWarp(Vector3 target, bool remote)
    {
        long ms = NowMs();
        _lastWarpMs = ms;  // suppresses the teleport classifier for a while
        // A remote warp is logged under its own type but suppresses the classifier the same way.
        string type = remote ? "warpRpc" : "warp";
        AddEvent(ms, type, $"({target.x.ToString("F1", CultureInfo.InvariantCulture)}, " +
                 $"{target.y.ToString("F1", CultureInfo.InvariantCulture)}, " +
                 $"{target.z.ToString("F1", CultureInfo.InvariantCulture)})");
    }

    /// <summary>A revive moved the local character.</summary>
    public void OnRevive(string kind, int deathNo, Vector3 from, Vector3 to)
    {
        AddEvent(NowMs(), "revive", $"{kind} #{deathNo} " +
                 $"({from.x.ToString("F1", CultureInfo.InvariantCulture)}, " +
                 $"{from.y.ToString("F1", CultureInfo.InvariantCulture)}, " +
                 $"{from.z.ToString("F1", CultureInfo.InvariantCulture)}) -> " +
                 $"({to.x.ToString("F1", CultureInfo.InvariantCulture)}, " +
                 $"{to.y.ToString("F1", CultureInfo.InvariantCulture)}, " +
                 $"{to.z.ToString("F1", CultureInfo.InvariantCulture)})");
    }

    /// <summary>An item spawn was observed.</summary>
    public void OnItemSpawn(string itemName, bool viaRpc)
    {
        AddEvent(NowMs(), "itemSpawn", itemName + (viaRpc ? " (rpc)" : string.Empty));
    }

    /// <summary>A forced win was observed.</summary>
    public void OnForceWin()
    {
        AddEvent(NowMs(), "forceWin", "RPCEndGame_ForceWin");
    }

    /// <summary>A strong impulse (e.g. a cannon launch) suppresses the position classifier
    /// for a few seconds and counts as a lift cause.</summary>
    public void OnImpulse(float magnitude)
    {
        // A strong impulse restarts the landing count, even if a previous impulse was already
        // active.
        if (magnitude < ImpulseMagnitude) return;
        _lastImpulseMs = NowMs();
        _impulseAirborne = true;
        _groundedTicksSinceImpulse = 0;
    }

    // ------------------------------------------------------------------------ census

    void CaptureCensus()
    {
        try
        {
            // Only patched methods on this mod's own namespaces or on the listed game types are
            // recorded. Entries by this plugin's own GUID are skipped, and each other owner gets
            // one entry.
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
            {
                if (_census.Count >= MaxCensusEntries) break;
                Type type = method?.DeclaringType;
                if (type == null) continue;
                bool own = IsOwnCode(type);
                if (!own && !IsProtectedSurface(type)) continue;
                HarmonyLib.Patches info;
                // A method whose patch info cannot be read is skipped without abandoning the
                // census.
                try { info = Harmony.GetPatchInfo(method); }
                catch (Exception) { continue; }
                if (info == null) continue;
                foreach (string owner in info.Owners)
                {
                    if (owner == Plugin.PluginGuid) continue;
                    _census.Add(new IntegrityPatch
                    {
                        target = type.Name + "." + method.Name,
                        owner = owner,
                        kind = DescribeKinds(info, owner),
                        self = own
                    });
                }
            }
            // Ordinal sorting on target plus owner gives a fixed order before SealRun hashes the
            // list.
            _census.Sort((a, b) => string.CompareOrdinal(a.target + a.owner, b.target + b.owner));
        }
        catch (Exception ex)
        {
            RankedLog.Warning($"[Sentinel] Patch-Zensus fehlgeschlagen: {ex.Message}");
            // A failure of the whole enumeration is reported as a missing anchor. Entries added
            // before the failure are kept.
            _missingAnchors.Add("Harmony.GetAllPatchedMethods");
        }
    }

    static string DescribeKinds(HarmonyLib.Patches info, string owner)
    {
        var parts = new List<string>(4);
        if (Owns(info.Prefixes, owner)) parts.Add("pre");
        if (Owns(info.Postfixes, owner)) parts.Add("post");
        if (Owns(info.Transpilers, owner)) parts.Add("trans");
        if (Owns(info.Finalizers, owner)) parts.Add("fin");
        // For example "pre+post". It is an empty string when the owner holds none of the four
        // kinds.
        return string.Join("+", parts.ToArray());
    }

    static bool Owns(IReadOnlyCollection<Patch> patches, string owner)
    {
        if (patches == null) return false;
        foreach (Patch p in patches)
            if (p.owner == owner) return true;
        return false;
    }

    static bool IsOwnCode(Type type)
    {
        string ns = type.Namespace;
        // The exact name or a dotted prefix is required, so a namespace merely starting with the
        // same letters is not treated as own code.
        return ns != null && (ns == "RankedPeak" || ns.StartsWith("RankedPeak.", StringComparison.Ordinal));
    }

    /// <summary>Game types whose foreign patches are recorded in the census.</summary>
    static bool IsProtectedSurface(Type type)
    {
        string ns = type.Namespace;
        if (ns != null && ns.StartsWith("Peak.Afflictions", StringComparison.Ordinal)) return true;
        // These type names match in any namespace, since only the simple name is compared.
        switch (type.Name)
        {
            case "Character":
            case "CharacterData":
            case "PhotonNetwork":
            case "CharacterMovement":
            case "CharacterClimbing":
            case "CharacterRopeHandling":
            case "CharacterVineClimbing":
            case "CharacterItems":
            case "CharacterInput":
            case "CharacterStats":
            case "CharacterAfflictions":
            case "CharacterRagdoll":
            case "Item":
            case "Time":
            case "ItemDatabase":
            case "Ascents":
            case "Physics":
            case "RunManager":
            case "MapHandler":
            case "RunSettings":
            case "MapBaker":
            case "Campfire":
            case "MountainProgressHandler":
                return true;
            default:
                return false;
        }
    }

    void CaptureAscent(int ascentLevel)
    {
        try
        {
            // If any multiplier read throws past its fallback, the snapshot is left unset and the
            // anchor is recorded.
            _report.ascent = new AscentSnapshot
            {
                level = ascentLevel,
                customRun = ReadIsCustomRun(),
                climbStamina = ReadClimbStaminaMultiplier(),
                hungerRate = ReadHungerRateMultiplier(),
                fallDamage = ReadFallDamageMultiplier(),
                timeScale = ReadExpectedTimeScale(),
                grappleMode = ReadGrappleMode()
            };
        }
        catch (Exception ex)
        {
            RankedLog.Warning($"[Sentinel] Aufstiegs-Multiplikatoren nicht lesbar: {ex.Message}");
            _missingAnchors.Add("Ascents.multipliers");
        }
    }

    void CollectMissingAnchors()
    {
        foreach (string missing in SentinelPatches.MissingAnchors)
            if (!_missingAnchors.Contains(missing)) _missingAnchors.Add(missing);
    }

    void AddEvent(long ms, string type, string detail, int actor = -1)
    {
        // Events beyond the cap are dropped, and details longer than 120 characters are cut to
        // 120.
        if (_events.Count >= MaxEvents) return;
        _events.Add(new IntegrityEvent
        {
            ms = ms, type = type,
            detail = detail != null && detail.Length > 120 ? detail.Substring(0, 120) : detail,
            actor = actor
        });
    }

    long NowMs()
    {
        try
        {
            // Returns 0 if the subtraction fails.
            return (long)(DateTime.UtcNow - _startUtc).TotalMilliseconds;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Both windows are strict, so at exactly 2500 ms or 6000 ms the cause has ended.
    /// </summary>
    bool RecentlyWarped(long elapsedMs) => elapsedMs - _lastWarpMs < WarpCauseMs;
    bool RecentlyImpulsed(long elapsedMs) => elapsedMs - _lastImpulseMs < ImpulseCauseMs;

    static bool SafeLaunchedByCannon(CharacterData data)
    {
        try { return ReadLaunchedByCannon(data); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Kept in its own non-inlined method, so a failure to resolve the field surfaces at this call
    /// and is caught in SafeLaunchedByCannon.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static bool ReadLaunchedByCannon(CharacterData data) => data.launchedByCannon;

    static string FormatRange(long fromMs, long toMs) =>
        $"@{FormatMs(fromMs)}-{FormatMs(toMs)}";

    /// <summary>
    /// Negative times clamp to zero. For example, 125,400 ms becomes 125 s and formats as "02:05".
    /// </summary>
    static string FormatMs(long ms)
    {
        long seconds = Math.Max(0L, ms) / 1000L;
        return $"{seconds / 60L:00}:{seconds % 60L:00}";
    }

    // ---------------------------------------------- causes: fuel drain, hand item, advantage

    /// <summary>Refreshes the last-seen state behind the jetpack / held-item /
    /// advantage-cause classes. Client readings only: the jetpack fuel slot, the carried
    /// item, and this character's own affliction list.</summary>
    void TrackCauses(uint afflictionMask, long elapsedMs)
    {
        try
        {
            // Only a drop of more than 0.01 between consecutive readings counts as a drain. Losing
            // the jetpack resets the baseline, so a later reading is not compared with stale fuel.
            float fuel = ReadJetpackFuel();
            if (fuel >= 0f)
            {
                if (_lastFuel >= 0f && fuel < _lastFuel - 0.01f) _lastFuelDrainMs = elapsedMs;
                _lastFuel = fuel;
            }
            else _lastFuel = -1f;

            // Any change of the held item, including the first reading, restarts the 8 s
            // hand-cause window.
            ushort handItem = GhostItemTrack.SampleFromLocalCharacter();
            if (handItem != _lastHandItem)
            {
                _lastHandItem = handItem;
                _lastHandChangeMs = elapsedMs;
            }

            // Example: if the previous masked bits were {a} and the current masked bits are {a,
            // b}, then added is {b}. An affliction that stays active is reported only once.
            uint added = afflictionMask & ~_lastAdvantageMask & AdvantageAfflictionMask;
            _lastAdvantageMask = afflictionMask & AdvantageAfflictionMask;
            // Each newly added advantage bit without a hand change in the last 8 s is logged by
            // its enum name.
            if (added != 0 && elapsedMs - _lastHandChangeMs > HandCauseMs)
            {
                for (int bit = 0; bit < 32; bit++)
                {
                    if ((added & (1u << bit)) != 0)
                        AddEvent(elapsedMs, "afflictionNoItem",
                                 ((Affliction.AfflictionType)bit).ToString());
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>Current jetpack fuel, or -1 when no jetpack is equipped.</summary>
    static float ReadJetpackFuel()
    {
        try
        {
            BackpackSlot slot = Character.localCharacter?.player?.backpackSlot;
            // A missing slot, a non-jetpack backpack or missing item data all read as -1, meaning
            // no jetpack.
            if (slot == null || slot.backpackType != BackpackSlot.BackpackType.Jetpack
                || slot.data == null) return -1f;
            FloatItemData fuel;
            return slot.data.TryGetDataEntry(DataEntryKey.Fuel, out fuel) && fuel != null
                ? fuel.Value : -1f;
        }
        catch (Exception) { return -1f; }
    }

    /// <summary>Active affliction types as a one-hot bitmask (bit = enum value).</summary>
    static uint SampleAfflictions()
    {
        uint mask = 0;
        try
        {
            List<Affliction> list = Character.localCharacter?.refs?.afflictions?.afflictionList;
            if (list == null) return 0;
            foreach (Affliction entry in list)
            {
                if (entry == null) continue;
                int type = (int)entry.GetAfflictionType();
                // Types outside 0 to 31 cannot fit the 32-bit mask and are dropped.
                if (type >= 0 && type < 32) mask |= 1u << type;
            }
        }
        catch (Exception) { return 0; }
        return mask;
    }

    /// <summary>
    /// The report receives its own MotionStats instance holding the values at seal time.
    /// </summary>
    static MotionStats CopyOf(MotionStats source) => new MotionStats
    {
        maxStepHorizontal = source.maxStepHorizontal,
        maxStepUp = source.maxStepUp,
        maxStepDown = source.maxStepDown,
        maxFreeRise = source.maxFreeRise,
        climbTicks = source.climbTicks,
        groundedTicks = source.groundedTicks,
        airborneTicks = source.airborneTicks
    };

    /// <summary>The character's centre; falls back to the transform when it cannot be read.</summary>
    static Vector3 SafeCenter(Character character)
    {
        // If the centre cannot be read, the transform position is used, or the origin when there
        // is no transform.
        try { return character.Center; }
        catch (Exception) { return character.transform != null ? character.transform.position : Vector3.zero; }
    }

    static bool HasAffliction(CharacterAfflictions afflictions, Affliction.AfflictionType type)
    {
        // A null list or a failing lookup counts as not having the affliction.
        try { return afflictions != null && afflictions.HasAfflictionType(type, out _); }
        catch (Exception) { return false; }
    }

    static float SumFasterBoi(CharacterAfflictions afflictions)
    {
        float sum = 0f;
        try
        {
            if (afflictions?.afflictionList == null) return 0f;
            foreach (Affliction entry in afflictions.afflictionList)
                if (entry is Affliction_FasterBoi fast) sum += fast.moveSpeedMod;
        }
        catch (Exception) { return float.MaxValue; }
        return sum;
    }

    static float ReadClimbStaminaMultiplier()
    {
        // Each multiplier read falls back to 1 on failure, the neutral value for the checks that
        // use it.
        try { return Ascents.climbStaminaMultiplier; } catch (Exception) { return 1f; }
    }

    static float ReadHungerRateMultiplier()
    {
        try { return Ascents.hungerRateMultiplier; } catch (Exception) { return 1f; }
    }

    static float ReadFallDamageMultiplier()
    {
        try { return Ascents.fallDamageMultiplier; } catch (Exception) { return 1f; }
    }

    static float ReadRealtime()
    {
        try { return Time.realtimeSinceStartup; } catch (Exception) { return 0f; }
    }

    /// <summary>The game's expected time scale, read per use.</summary>
    static float ReadExpectedTimeScale()
    {
        // Used by both Update and the ascent snapshot. A failure reads as normal speed, 1.
        try { return GameUtils.GetTimeScale(); } catch (Exception) { return 1f; }
    }

    static bool ReadIsCustomRun()
    {
        try { return RunSettings.IsCustomRun; } catch (Exception) { return false; }
    }

    /// <summary>Grapple run setting: 1 = on.</summary>
    static bool ReadGrappleMode()
    {
        // Returns true only when the setting's value is exactly 1.
        try { return RunSettings.GetValue(RunSettings.SETTINGTYPE.Misc_1, false) == 1; }
        catch (Exception) { return false; }
    }
}
