using System;
using System.Collections.Generic;
using Photon.Pun;
using RankedPeak.Replay;
using RankedPeak.Services;
using RankedPeak.Timer;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RankedPeak.Seeds;

// Wetter, Tornados und Tageszeit aus dem Seed eines Ranked-Laufs: gleiche Windphasen,
// gleiche Tornado-Spawns. Das Spiel loest in drei Dingen
// Zufall aus, so dass jeder Lauf anderes Wetter bekommt: in WindChillZone.Update,
// in TornadoSpawner.SpawnTornados und in DayNightManager.Start.
//
// Statt eigener Wind-, Tornado- oder Kaeltezonen wird dieselbe Logik derselben
// Komponenten durch einen aus dem Seed und der Rennzeit gefuehrten Zufall ersetzt.
//
// Der Zufall darf keine gemeinsame Zufallsfolge benutzen: wer eine auslaesst, ist auf
// allen verschoben. Darum hat jede Zone, jeder Spawner und jeder Tornado die seine, aus
// dem Seed und einem stabilen Namen abgeleitete.
public static class WeatherSync
{
    // Die Wartezeit, die das Spiel jeder Zone beim Laden wuerfelt. Sie wird dem Plan
    // der Zone als erste, windstille Phase vorangestellt.
    private static readonly Dictionary<WindChillZone, float> InitialWait = new();

    /// <summary>
    /// A span of race time in seconds. Active means storm.
    /// </summary>
    private sealed class Phase
    {
        public float Start;
        public float End;
        public bool Active;
        public Vector3 Direction;
    }

    private sealed class ZonePlan
    {
        public int Seed;
        public System.Random Random;
        /// <summary>
        /// Phases are contiguous: each Start equals the previous End.
        /// </summary>
        public readonly List<Phase> Phases = new();
        public bool Logged;
    }

    // Plan je Zone: die Folge von Sturm- und Ruhephasen. Jeder Abschnitt endet, wo
    // der naechste beginnt. Der Plan reicht immer bis hinter die aktuelle Rennzeit.
    private static readonly Dictionary<WindChillZone, ZonePlan> Plans = new();

    private sealed class SpawnerPlan
    {
        public int Seed;
        public System.Random Random;
        public float NextAt;
        public int Spawned;
    }

    private static readonly Dictionary<TornadoSpawner, SpawnerPlan> Spawners = new();

    // Seed, Tornado-Nummer und Zielversuch jedes gespawnten Tornados.
    private static readonly Dictionary<Tornado, (int, int, int)> Tornados = new();

    static WeatherSync()
    {
        // All four maps are keyed by scene objects, so they are emptied on every scene load.
        SceneManager.sceneLoaded += (_, _) => Forget();
    }

    // Seed und Rennzeit, aus denen das Wetter gezogen wird. Beim Abspielen eines
    // Replays (nur Master) zaehlt die Replay-Zeit, sonst der Renn-Timer des Masters.
    // Liefert `false`, wenn es keine gibt: dann greift das Spiel.
    public static bool TryGetClock(out int seed, out float seconds)
    {
        seed = 0;
        seconds = 0f;

        // Replay time only counts on the master.
        if (RankedRunGate.Replaying && ReplayService.Active
            && PhotonNetwork.IsMasterClient
            && SeedService.Instance != null
            && SeedService.Instance.TryGetSeed(out seed))
        {
            seconds = ReplayService.Instance.ElapsedMs / 1000f;
            return true;
        }

        // Only the master in a ranked run gets a clock. Everyone else returns false and the game's
        // own logic runs.
        if (!RankedRunGate.IsRankedRun || !PhotonNetwork.IsMasterClient
            || SeedService.Instance == null
            || !SeedService.Instance.TryGetSeed(out seed))
        {
            return false;
        }

        RaceTimer timer = RaceTimer.Instance;
        if (timer == null) return false;

        // Vor dem Start zaehlt die Rennzeit als null.
        seconds = timer.State == TimerState.Running || timer.State == TimerState.Finished
            ? Mathf.Max(0f, timer.CurrentElapsedMs / 1000f)
            : 0f;
        return true;
    }

    // FNV-1a ueber Seed und Name: ein stabiler 31-Bit-Wert, je Zone und Spawner einer
    // eigenen Zufallsfolge. `string.GetHashCode` ist laufzeitstabil nur innerhalb eines
    // Prozesses, zwei Rechner mit demselben Seed bekaemen dann verschiedene Plaene.
    public static int Hash(int seed, string key, int a = 0, int b = 0)
    {
        unchecked
        {
            // The seed is folded into the offset basis. The two integer arguments are hashed after
            // the key, so the same key with different numbers gives unrelated values.
            uint h = (uint)(seed ^ FnvOffset);
            foreach (char c in key) h = (h ^ (uint)c) * FnvPrime;
            h = (h ^ (uint)a) * FnvPrime;
            h = (h ^ (uint)b) * FnvPrime;
            return (int)(h & 0x7fffffff);
        }
    }

    public static string ZoneKey(Component zone)
    {
        Vector3 p = zone.transform.position;
        // Positions are rounded to whole units. Two objects with the same name that round to the
        // same point share one random sequence.
        return $"{zone.gameObject.name}@{Mathf.RoundToInt(p.x)},{Mathf.RoundToInt(p.y)},{Mathf.RoundToInt(p.z)}";
    }

    public static void RememberInitialWait(WindChillZone zone)
    {
        // Must run before the zone's first DriveZone. The wait is only read when a plan is
        // created.
        InitialWait[zone] = zone.untilSwitch;
    }

    // Treibt die Zone aus dem Seed und der Rennzeit: die gemerkte Wartezeit als
    // erste Ruhephase, danach abwechselnd Sturm und Ruhe.
    // Liefert `false`, wenn es keine Rennzeit gibt: dann greift das Spiel.
    public static bool DriveZone(WindChillZone zone)
    {
        if (!TryGetClock(out int seed, out float t)) return false;

        // A changed seed discards the whole plan, and the new one starts again from time 0.
        if (!Plans.TryGetValue(zone, out ZonePlan plan) || plan.Seed != seed)
        {
            plan = new ZonePlan { Seed = seed, Random = new System.Random(Hash(seed, "wind|" + ZoneKey(zone))) };
            InitialWait.TryGetValue(zone, out float wait);
            // With no positive wait, the plan starts directly with a storm phase.
            if (wait > 0f) plan.Phases.Add(new Phase { Start = 0f, End = wait, Active = false });
            Plans[zone] = plan;
        }

        Extend(zone, plan, t);

        // Falls back to the last phase. The loop picks the first phase whose End lies after t.
        Phase now = plan.Phases[^1];
        for (int i = 0; i < plan.Phases.Count; i++)
        {
            if (t < plan.Phases[i].End) { now = plan.Phases[i]; break; }
        }
        // Kept above zero so the zone never sees an already elapsed switch time.
        float untilSwitch = Mathf.Max(0.01f, now.End - t);

        // Toggled only on a change. Calling this every frame would restart the wind.
        if (zone.windActive != now.Active)
        {
            // Den Rest der Phase, nicht die ganze Dauer.
            zone.GetComponent<PhotonView>().RPC("RPCA_ToggleWind", RpcTarget.All, now.Active, now.Direction, untilSwitch);
        }
        zone.untilSwitch = untilSwitch;
        zone.timeUntilNextWind = Mathf.Max(0.01f, now.End - now.Start);

        if (!plan.Logged)
        {
            plan.Logged = true;
            // Der Plan reicht sonst erst bis hinter t: bis zum Ende der ersten Phase vorziehen.
            Extend(zone, plan, plan.Phases[0].End);
            Phase first = plan.Phases.Find(p => p.Active);
            RankedLog.Info($"[Weather] Zone {ZoneKey(zone)}: Wetter aus Seed {seed}, "
                + $"erster Sturm bei {(first != null ? first.Start : -1f):0} s fuer {(first != null ? first.End - first.Start : 0f):0} s.");
        }
        return true;
    }

    public static void Forget()
    {
        InitialWait.Clear();
        Plans.Clear();
        Spawners.Clear();
        Tornados.Clear();
    }

    // Nachfuellen, bis mindestens eine Phase hinter `t` liegt.
    private static void Extend(WindChillZone zone, ZonePlan plan, float t)
    {
        int guard = 0;
        // Each phase lasts at least 1 s, so the 10000-step guard covers a time jump of at least
        // 10000 s in one call.
        while ((plan.Phases.Count == 0 || plan.Phases[^1].End <= t) && guard++ < 10000)
        {
            Phase prev = plan.Phases.Count > 0 ? plan.Phases[^1] : null;
            bool wind = prev == null || !prev.Active;
            Vector2 range = wind ? zone.windTimeRangeOn : zone.windTimeRangeOff;

            // Example: range (10, 30) with a draw of 0.25 gives 15 s. Shorter results are raised
            // to 1 s.
            float dur = Mathf.Max(1f, Mathf.Lerp(range.x, range.y, (float)plan.Random.NextDouble()));

            // Windrichtung je Phase: nach links oder rechts, leicht nach vorn geneigt.
            Vector3 direction = Vector3.Lerp(Vector3.right * (plan.Random.NextDouble() > 0.5 ? 1f : -1f), Vector3.forward, 0.2f).normalized;
            float start = prev != null ? prev.End : 0f;
            plan.Phases.Add(new Phase { Start = start, End = start + dur, Active = wind, Direction = direction });
        }
    }

    // Tornados aus Seed und Rennzeit: Kadenz und Plaetze werden aus dem Plan des
    // Spawners gezogen. Liefert `false`, solange es keine Rennzeit gibt - dann greift
    // das Spiel mit seinen Zufaellen.
    public static bool DriveSpawner(TornadoSpawner spawner)
    {
        if (!TryGetClock(out int seed, out float t)) return false;

        if (!Spawners.TryGetValue(spawner, out SpawnerPlan spawnerPlan) || spawnerPlan.Seed != seed)
        {
            spawnerPlan = new SpawnerPlan { Seed = seed, Random = new System.Random(Hash(seed, "tornado|" + ZoneKey(spawner))) };
            // The first spawn time is measured from race time 0.
            spawnerPlan.NextAt = Mathf.Lerp(spawner.minSpawnTimeFirst, spawner.maxSpawnTimeFirst, (float)spawnerPlan.Random.NextDouble());
            Spawners[spawner] = spawnerPlan;
            RankedLog.Info($"[Weather] Tornados aus Seed {seed}: erster bei {spawnerPlan.NextAt:0} s.");
        }

        // Returns true while waiting, so the game's own spawning stays off.
        if (t < spawnerPlan.NextAt)
        {
            return true;
        }

        Transform points = spawner.transform.Find("TornadoPoints");
        if (points == null || points.childCount == 0)
        {
            // NextAt is left unchanged and nothing is drawn, so the sequence is not shifted while
            // points are missing.
            return true;
        }

        // Draw order per spawn: the point first, then the interval.
        Vector3 position = points.GetChild(spawnerPlan.Random.Next(0, points.childCount)).position;

        int n = spawnerPlan.Spawned++;

        // Advancing from the scheduled time rather than from t keeps later spawns on schedule.
        // After a long pause, several spawns follow on consecutive calls.
        spawnerPlan.NextAt += Mathf.Lerp(spawner.minSpawnTime, spawner.maxSpawnTime, (float)spawnerPlan.Random.NextDouble());

        GameObject instance = PhotonNetwork.Instantiate("Tornado", position, Quaternion.identity);
        if (instance != null && instance.TryGetComponent(out Tornado tornado))
        {
            Tornados[tornado] = (seed, n, 0);
            instance.GetComponent<PhotonView>().RPC("RPCA_InitTornado", RpcTarget.All, spawner.view.ViewID);
        }
        RankedLog.Info($"[Weather] Tornado {n + 1} bei {t:0} s an {position}; naechster bei {spawnerPlan.NextAt:0} s.");
        return true;
    }

    // Die Lebensdauer aus dem Tornado-Plan: dieselbe Zahl auf jedem Rechner.
    public static void SeedLifetime(Tornado tornado)
    {
        // Tornados not spawned by DriveSpawner keep the lifetime the game gave them.
        if (!Tornados.TryGetValue(tornado, out (int, int, int) plan)) return;
        // A separate Random, so the spawner's sequence is not consumed.
        var random = new System.Random(Hash(plan.Item1, "tornado-life", plan.Item2));
        tornado.lifeTime = Mathf.Lerp(tornado.tornadoLifetimeMin, tornado.tornadoLifetimeMax, (float)random.NextDouble());
    }

    // Das naechste Ziel aus dem Plan: derselbe Takt, derselbe Platz auf jedem
    // Rechner. Liefert `false`, wenn es keinen Plan gibt, dann greift das Spiel.
    public static bool DriveTargets(Tornado tornado)
    {
        if (!Tornados.TryGetValue(tornado, out (int, int, int) plan)) return false;

        // The countdown runs here because this replaces the game's own target update.
        tornado.selectNewTargetInSeconds -= Time.deltaTime;

        // Ein neues Ziel gibt es nur, wenn keines da ist, der Timer abgelaufen ist
        // oder das Ziel naeher als zehn Meter liegt.
        if (tornado.target
        && tornado.selectNewTargetInSeconds >= 0f
        && HelperFunctions.FlatDistance(tornado.transform.position, tornado.target.position) >= 10f)
        {
            return true;
        }

        if (tornado.targetParent == null || tornado.targetParent.childCount == 0)
        {
            return true;
        }

        // Every target choice gets its own Random, keyed by its number. A skipped frame therefore
        // cannot shift later choices.
        var random = new System.Random(Hash(plan.Item1, "tornado-target", plan.Item2, plan.Item3));
        Tornados[tornado] = (plan.Item1, plan.Item2, plan.Item3 + 1);
        // Variabler Takt wie im Spiel.
        tornado.selectNewTargetInSeconds = Mathf.Lerp(5f, 30f, (float)random.NextDouble());
        // The index is drawn in [0, childCount) and sent to all clients.
        tornado.view.RPC("RPCA_SelectTargetPos", RpcTarget.All, random.Next(0, tornado.targetParent.childCount));
        return true;
    }

    // Die Tageszeit aus der Rennzeit: dieselbe Himmelsfarbe und derselbe Lichteinfall
    // fuer alle. Die Tageszeit wird in jedem Bild auf den Wert aus Startpunkt und
    // Rennzeit nachgezogen.
    public static void AlignDayTime(DayNightManager manager)
    {
        if (!TryGetClock(out int seed, out float t)) return;
        // Also prevents a division by zero in the rate.
        if (manager.dayLengthInMinutes <= 0f) return;

        // Die volle Tageszeit dreht sich einmal in `dayLengthInMinutes * 60` Sekunden.
        float rate = 24f / (manager.dayLengthInMinutes * 60f);
        // The difference is wrapped into [-12, 12) so the step goes the short way round midnight.
        // Example: timeOfDay 23.5 with a target of 0.5 gives +1, not -23.
        float step = Mathf.Repeat(Mathf.Repeat(manager.startingTimeOfDay + t * rate - rate * Time.deltaTime, 24f) - manager.timeOfDay + 12f, 24f) - 12f;
        manager.timeOfDay += step;
    }

    private const uint FnvOffset = 2166136261;
    private const uint FnvPrime = 16777619;
}
