using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using RankedPeak.Live;
using RankedPeak.Seeds;
using RankedPeak.Timer;
using RankedPeak.Tracking;
using Zorro.Core;
using Zorro.Core.Serizalization;
using UnityEngine;

namespace RankedPeak.Replay;

// Zuruecksetzen im Trainingsmodus: jede Sekunde wird eine
// Momentaufnahme des lokalen Spielers festgehalten, auf die zurueckgesprungen
// werden kann.
//
// Festgehalten wird: wo er steht und schaut, wie viel Stamina er hat, seine
// Afflictions, sein Inventar und welcher Slot in der Hand liegt.
public static class PracticeRewind
{
    public sealed class Snapshot
    {
        /// <summary>
        /// Run time of the snapshot in milliseconds.
        /// </summary>
        public long Ms;
        public Vector3 Center;
        public Vector2 Look;
        public float Stamina;
        public float ExtraStamina;
        public float[] Statuses;
        public byte[] Inventory;
        /// <summary>
        /// -1 means no slot was selected.
        /// </summary>
        public int SelectedSlot = -1;
    }

    private const long IntervalMs = 1000; // eine Aufnahme pro Sekunde
    private static readonly List<Snapshot> Snapshots = new();

    private static long _nextMs;
    private static bool _justRewound;

    public static int Count => Snapshots.Count;

    // Wird mit der aktuellen Laufzeit gerufen.
    public static void Record(long elapsedMs)
    {
        // Springt die Zeit ohne vorheriges Zuruecksetzen deutlich zurueck, gehoeren
        // die Aufnahmen zu einem anderen Lauf.
        if (Snapshots.Count > 0 && elapsedMs + 2000 < Snapshots[^1].Ms && !_justRewound)
        {
            Clear();
        }

        _justRewound = false;
        if (elapsedMs < _nextMs) return;

        // Auf die naechste volle Sekunde ausrichten.
        _nextMs = elapsedMs - elapsedMs % IntervalMs + IntervalMs;

        try
        {
            Snapshot shot = Capture(elapsedMs);
            // No character, or a dead one: nothing is stored, and the next attempt comes one
            // interval later.
            if (shot != null) Snapshots.Add(shot);
        }
        catch (System.Exception ex)
        {
            // Nach einem Fehler 5 s warten, statt es in jedem Bild erneut zu versuchen.
            RankedLog.Warning("[Training] Momentaufnahme fehlgeschlagen: " + ex.Message);
            // Overrides the aligned time set above.
            _nextMs = elapsedMs + 5000;
        }
    }

    public static void Clear()
    {
        Snapshots.Clear();
        // Resetting _nextMs lets the next Record capture at once.
        _nextMs = 0;
    }

    // Momentaufnahme des lokalen Spielers; null, wenn keiner da oder er tot ist.
    private static Snapshot Capture(long ms)
    {
        Character c = Character.localCharacter;
        Player player = c != null ? c.player : null;
        if (c == null || player == null || c.data.dead) return null;

        byte[] inventory = IBinarySerializable.ToManagedArray(
            new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot));

        var shot = new Snapshot
        {
            Ms = ms,
            Center = c.Center,
            Look = c.data.lookValues,
            Stamina = c.data.currentStamina,
            ExtraStamina = c.data.extraStamina,
            Statuses = (float[])c.refs.afflictions.currentStatuses.Clone(),
            Inventory = inventory,
        };
        if (c.refs.items.currentSelectedSlot.IsSome)
        {
            shot.SelectedSlot = c.refs.items.currentSelectedSlot.Value;
        }
        return shot;
    }

    // Frueheste erlaubte Aufnahme: nicht vor dem letzten Split.
    public static long EarliestMs()
    {
        IReadOnlyList<Models.SplitRecord> splits = Timer.RaceTimer.Instance?.Splits;
        // Example: splits at 30000 and 61000 make everything before 61000 unreachable. At then
        // returns null if no snapshot qualifies.
        return splits is { Count: > 0 } ? splits[^1].ElapsedMs : 0;
    }

    // Die juengste Aufnahme bis `ms`, die nicht vor EarliestMs liegt.
    public static Snapshot At(long ms)
    {
        long oldest = EarliestMs();
        Snapshot best = null;
        foreach (Snapshot s in Snapshots)
        {
            // Relies on Snapshots being in ascending Ms. Record only appends later times, and
            // Restore removes everything after the target.
            if (s.Ms > ms) break;
            if (s.Ms >= oldest) best = s;
        }
        return best;
    }

    // Stellt die Momentaufnahme wieder her; `resume` wird gerufen, sobald Timer
    // und Aufnahmen zurueckgesetzt sind.
    public static IEnumerator Restore(Snapshot snapshot, System.Action resume)
    {
        Character c = Character.localCharacter;
        if (c == null || snapshot == null)
        {
            resume();
            yield break;
        }

        RankedLog.Info($"[Training] Zuruecksetzen auf {snapshot.Ms} ms ({Snapshots.Count} Aufnahmen).");

        // Only an item this client owns over the network is destroyed.
        Step("gehaltenes Item", () =>
        {
            Item held = c.data.currentItem;
            if (held != null && held.photonView != null && held.photonView.IsMine)
            {
                PhotonNetwork.Destroy(held.gameObject);
            }
        });

        // Each yield leaves one frame between the steps.
        yield return null;
        Step("Hand leeren", () => c.refs.items.EquipSlot(Optionable<byte>.None));

        yield return null;
        Step("Inventar", () => c.player.SyncInventoryRPC(snapshot.Inventory, true));

        Step("Werte", () =>
        {
            CharacterAfflictions afflictions = c.refs.afflictions;
            // Bounded by both lengths in case the snapshot and the live array differ in size.
            for (int i = 0; i < snapshot.Statuses.Length && i < afflictions.currentStatuses.Length; i++)
            {
                afflictions.SetStatus((CharacterAfflictions.STATUSTYPE)i, snapshot.Statuses[i], true);
            }
            c.data.currentStamina = snapshot.Stamina;
            c.data.extraStamina = snapshot.ExtraStamina;
        });

        Step("gesetzte Objekte", () =>
            GhostPlacements.Instance?.RemoveOwnCreatedAfter(snapshot.Ms));
        Step("Ballons", PopBalloons);
        Step("Aufzeichnung", () => ClimbTrackingService.Instance?.TruncateTo(snapshot.Ms));

        // Timer and snapshot list are rewound together, so Record does not read the earlier time
        // as a new run.
        Step("Timer", () => RankedPeak.Timer.RaceTimer.Instance?.RewindTo(snapshot.Ms));
        Snapshots.RemoveAll(s => s.Ms > snapshot.Ms);

        // The next capture comes one interval after the restored point.
        _nextMs = snapshot.Ms + IntervalMs;
        _justRewound = true;
        // Resume runs before the warp, so the caller continues while the player is moved.
        resume();

        Step("Versetzen", () =>
        {
            c.data.lookValues = snapshot.Look;
            c.WarpPlayer(snapshot.Center, false);
        });

        // Hoechstens 2 s auf das Ende des Warps warten.
        float waited = 0f;
        // Unscaled time, so a paused or slowed game cannot hold the wait past 2 s.
        while (c != null && c.warping && waited < 2f)
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }

        yield return new WaitForSecondsRealtime(0.1f);

        // The item is equipped only after the warp and a short pause.
        if (c != null && snapshot.SelectedSlot >= 0)
        {
            Step("Item in die Hand", () => c.refs.items.EquipSlot(Optionable<byte>.Some((byte)snapshot.SelectedSlot)));
        }

        RankedLog.Info($"[Training] Zurueckgesetzt auf {snapshot.Ms} ms.");
    }

    // Laesst alle angebundenen Ballons des lokalen Spielers platzen.
    private static void PopBalloons()
    {
        CharacterBalloons balloons = Character.localCharacter?.refs.balloons;
        if (balloons == null) return;
        // Iterates over a copy, so the loop does not depend on the list staying unchanged while
        // balloons pop.
        foreach (TiedBalloon b in balloons.tiedBalloons.ToArray())
        {
            if (b != null) b.Pop();
        }
    }

    /// <summary>
    /// A failed step is only logged, and the restore carries on with the next one.
    /// </summary>
    private static void Step(string what, System.Action action)
    {
        try
        {
            action();
        }
        catch (System.Exception ex)
        {
            RankedLog.Warning("[Training] Zuruecksetzen, Schritt '" + what + "': " + ex.Message);
        }
    }
}
