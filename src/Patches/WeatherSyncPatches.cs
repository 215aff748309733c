using System;
using HarmonyLib;
using RankedPeak.Seeds;

namespace RankedPeak.Patches;

/// <summary>
/// Reicht Kaeltezonen, Tornado-Spawner, Tornados und den Tag-Nacht-Wechsel an
/// <see cref="WeatherSync"/> weiter. Wo WeatherSync einen Schritt selbst getrieben hat, entfaellt der
/// Schritt des Spiels; sonst laeuft das Spiel mit seinen eigenen Zufaellen.
/// </summary>
public static class WeatherSyncPatches
{
    /// <summary>Nach dem Start der Zone: die vom Spiel gewuerfelte erste Wartezeit merken.</summary>
    [HarmonyPatch(typeof(WindChillZone), "Start")]
    public static class ZoneStartPatch
    {
        [HarmonyPostfix]
        public static void Postfix(WindChillZone __instance)
        {
            try
            {
                WeatherSync.RememberInitialWait(__instance);
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Weather] Wartezeit der Zone nicht lesbar: {ex.Message}");
            }
        }
    }

    /// <summary>Die Sturm- und Ruhephasen der Zone aus Seed und Rennzeit statt aus dem Wuerfel.</summary>
    [HarmonyPatch(typeof(WindChillZone), "Update")]
    public static class ZoneTimePatch
    {
        [HarmonyPrefix]
        public static bool Prefix(WindChillZone __instance)
        {
            try
            {
                // false = WeatherSync hat die Zone in diesem Bild getrieben, das Spiel setzt aus.
                return !WeatherSync.DriveZone(__instance);
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Weather] Zone nicht treibbar: {ex.Message}");
                return true;
            }
        }
    }

    /// <summary>Kadenz und Platz der Tornados aus dem Plan des Spawners.</summary>
    [HarmonyPatch(typeof(TornadoSpawner), "SpawnTornados")]
    public static class SpawnerPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(TornadoSpawner __instance)
        {
            try
            {
                return !WeatherSync.DriveSpawner(__instance);
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Weather] Tornado-Spawner nicht treibbar: {ex.Message}");
                return true;
            }
        }
    }

    /// <summary>Nach dem Start eines Tornados: die Lebensdauer aus dem Plan.</summary>
    [HarmonyPatch(typeof(Tornado), "Start")]
    public static class TornadoStartPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Tornado __instance)
        {
            try
            {
                WeatherSync.SeedLifetime(__instance);
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Weather] Tornado-Lebensdauer nicht setzbar: {ex.Message}");
            }
        }
    }

    /// <summary>Die Zielwahl eines geplanten Tornados; ungeplante waehlen wie im Spiel.</summary>
    [HarmonyPatch(typeof(Tornado), "UpdateTarget")]
    public static class TornadoTargetPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Tornado __instance)
        {
            try
            {
                return !WeatherSync.DriveTargets(__instance);
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Weather] Tornado-Ziel nicht waehlbar: {ex.Message}");
                return true;
            }
        }
    }

    /// <summary>
    /// Vor dem Fortschreiben der Tageszeit: auf den Wert aus Startpunkt und Rennzeit ziehen. Der
    /// eigene Schritt des Spiels laeuft danach und legt das Bild dazu.
    /// </summary>
    [HarmonyPatch(typeof(DayNightManager), "Update")]
    public static class DayTimePatch
    {
        [HarmonyPrefix]
        public static void Prefix(DayNightManager __instance)
        {
            try
            {
                WeatherSync.AlignDayTime(__instance);
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Weather] Tageszeit nicht abgleichbar: {ex.Message}");
            }
        }
    }
}
