using System;
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RankedPeak.Models;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RankedPeak.Seeds;

// Liefert den deterministischen Seed und verteilt ihn ueber die
// Room-Properties an alle Teilnehmer. Der Spielmodus entscheidet nur
// noch ueber die Seed-Art:
//   * StaticDaily (0):    statischer Seed aus UTC-Datum|Map - auch Solo reproduzierbar.
//   * Freestyle (1)/Short (2): zufaelliger, gesamt geteilter Seed pro Runde.
// Der gueltige Seed wird im Room gehalten; kommt er spaeter als der Szenenstart an,
// uebernimmt der Client ihn.
public class SeedService
{
    /// <summary>
    /// Every client reads and writes the seed under this key, so all players must use the same
    /// string.
    /// </summary>
    public const string SeedRoomPropertyKey = "RankedPeak_Seed";
    public static SeedService Instance { get; private set; }

    // Seed der aktuellen Runde; null solange noch keiner feststeht.
    // Quelle in der Praxis: Room-Property / Override, sonst die
    // Seed-Art des Modus (statischer Daily vs. Zufall, siehe oben).
    public int? CurrentSeed { get; private set; }

    // Replay-Uebersteuerung (Daily-Replay): erzwingt den gespeicherten
    // Seed gegen den Server-Daily-Seed von heute. null = kein Override.
    public int? OverrideSeed { get; set; }

    // --- Replay-Uebersteuerung ---

    // Erzwingt den Runden-Seed lokal.
    public void SetOverrideSeed(int seed)
    {
        OverrideSeed = seed;
        CurrentSeed = seed;

        RankedLog.Info($"[Seed] Override-Seed gesetzt: {seed}");
    }

    public void ClearOverrideSeed()
    {
        OverrideSeed = null;
        CurrentSeed = null;

        RankedLog.Info("[Seed] Override-Seed geloescht.");
    }

    // Liefert den Seed des Laufs (ohne neuen zu erzeugen).
    public bool TryGetSeed(out int seed)
    {
        // An override wins and is also copied into CurrentSeed, so later lookups that skip this
        // branch see the same value.
        if (OverrideSeed != null)
        {
            seed = OverrideSeed.Value;
            CurrentSeed = seed;
            return true;
        }
        if (CurrentSeed != null) { seed = CurrentSeed.Value; return true; }

        // Only reads. If the room holds no seed yet, this returns false and creates nothing.
        if (TryReadRoomSeed(out seed))
        {
            CurrentSeed = seed;
            RankedLog.Info($"[Seed] Seed aus Room-Property uebernommen: {seed}");
            return true;
        }
        return false;
    }

    /// <summary>
    /// The most recently constructed service becomes Instance.
    /// </summary>
    public SeedService() { Instance = this; }

    // Seed-Speicher beim Szenenwechsel leeren. Ein gueltiger Override bleibt.
    public void ResetForNewScene()
    {
        // Without an override this becomes null, so the next EnsureSeed reads the room again or
        // creates a new seed.
        CurrentSeed = OverrideSeed;
    }

    // Stellt den Seed fuer die Runde bereit. Reihenfolge: Override (Replay) ->
    // bereits vorhandener Seed -> Room-Property -> Seed-Art des Modus
    // (Daily statisch, sonst Zufall).
    // Als Master wird ein neu erzeugter Seed sofort in die Room-Property
    // geschrieben (Master-Fallback).
    public int EnsureSeed()
    {
        // Override (Replay-Lauf) vor allem anderen aufloesen (deterministische Gegner-Rekonstruktion).
        if (OverrideSeed != null) { CurrentSeed = OverrideSeed.Value; return OverrideSeed.Value; }

        // Once set, the seed stays fixed for the scene even if the room property changes later.
        if (CurrentSeed != null) return CurrentSeed.Value;

        if (TryReadRoomSeed(out int roomSeed))
        {
            CurrentSeed = roomSeed;
            RankedLog.Info($"[Seed] Seed aus Room-Property uebernommen: {roomSeed}");
            return roomSeed;
        }

        // Client im Room ohne Room-Property: wartet auf den Seed des Masters,
        // statt lokal einen eigenen zu erzeugen.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            RankedLog.Warning($"[Seed] Room-Property noch nicht da - Client wartet auf Master-Seed.");
            // -1 is not stored, so the next call tries the room again.
            return -1;
        }

        GameMode mode = Plugin.SelectedMode.Value;
        string scene = SceneManager.GetActiveScene().name;

        // A Daily seed depends only on the date and map, or on the server seed, so solo players
        // get the same route too.
        int seed = mode == GameMode.StaticDaily
            ? ComputeStaticDailySeed(scene)   // fuer alle dieselbe Tagesroute
            : GenerateRandomSeed();           // pro Runde zufaellig

        CurrentSeed = seed;
        // Only the master publishes. Clients in a room returned earlier and never write.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) TryWriteRoomSeed(seed);

        RankedLog.Info($"[Seed] Neuer Seed erzeugt: {seed} (Modus: {mode}, Map: {scene})");
        return seed;
    }

    public int GetSubSeed(Vector3 spawnerPosition)
    {
        int seed = EnsureSeed();
        // Positions are rounded to whole units. Example: seed 5 at (10.2, -2.8, 4.1) gives 5*31+10
        // = 165, then 165*31-3 = 5112, then 5112*31+4 = 158476. For large seeds the products wrap,
        // and the final mask clears the sign bit so the result is never negative.
        int subSeed = seed * 31 + Mathf.RoundToInt(spawnerPosition.x);
        subSeed = subSeed * 31 + Mathf.RoundToInt(spawnerPosition.y);
        subSeed = subSeed * 31 + Mathf.RoundToInt(spawnerPosition.z);
        return subSeed & 0x7fffffff;
    }

    // Seed-Quelle fuer den Tempelaufbau.
    public int GetTempleSeed()
    {
        // Mixing in a fixed tag keeps the temple seed different from the round seed itself.
        return (EnsureSeed() * 31 + HashString("temple")) & 0x7fffffff;
    }

    // Deterministischer Daily-Seed: Datum und Map sind fuer
    // alle Teilnehmer gleich. Das UTC-Datum wird um 17 Stunden zurueckgeschoben,
    // so dass der Tagesreset nicht um Mitternacht UTC liegt.
    private static int ComputeStaticDailySeed(string mapName)
    {
        // Ein gueltiger Server-Daily-Seed hat Vorrang.
        if (DailySeedService.Instance != null && DailySeedService.Instance.HasValidServerSeed)
        {
            // A valid server seed is returned as is, and the map name plays no part in it.
            return DailySeedService.Instance.ServerSeed;
        }

        DateTime dayStamp = DateTime.UtcNow;
        // The daily date changes at 17:00 UTC. Example: 10:00 UTC still counts as the previous
        // date.
        dayStamp = dayStamp.AddHours(-17d);

        // InvariantCulture gives every machine the same date string, whatever its local culture
        // and calendar.
        return HashString(dayStamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            + "|" + mapName) & 0x7fffffff;
    }

    /// <summary>
    /// A fresh Random on every call. The result is never 0 or negative, so it cannot be mistaken
    /// for the -1 that EnsureSeed returns while waiting.
    /// </summary>
    private static int GenerateRandomSeed()
    {
        // Zufaelliger Seed im Bereich 1..int.MaxValue-1.
        return new System.Random().Next(1, int.MaxValue);
    }

    // Laufzeitstabile String-Hash-Rolle (string.GetHashCode ist nicht deterministisch).
    private static int HashString(string value)
    {
        unchecked
        {
            int hash = -2128831035;
            // Unchecked so the multiplication wraps instead of throwing. The result may be
            // negative, and callers mask it.
            foreach (char c in value) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }

    private static bool TryReadRoomSeed(out int seed)
    {
        seed = 0;
        try
        {
            if (!PhotonNetwork.InRoom) return false;
            var properties = PhotonNetwork.CurrentRoom?.CustomProperties;
            // Only an int value counts. Any other type is treated as no seed.
            if (properties != null && properties.TryGetValue(SeedRoomPropertyKey, out object value)
                && value is int v) { seed = v; return true; }
        }
        catch (Exception ex) { RankedLog.Warning("[Seed] Room-Property nicht lesbar: " + ex.Message); }
        return false;
    }

    private static void TryWriteRoomSeed(int seed)
    {
        try
        {
            var props = new Hashtable { [SeedRoomPropertyKey] = seed };
            // With no current room, the null dereference lands in the catch and only a warning is
            // logged.
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }
        catch (Exception ex) { RankedLog.Warning("[Seed] Room-Property nicht schreibbar: " + ex.Message); }
    }
}
