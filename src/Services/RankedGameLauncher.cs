/*
 * Starts a ranked run as host by calling the main menu's real lobby start with a one-shot
 * SkipAirport flag set, so that the Harmony prefix on SteamLobbyHandler.OnLobbyCreated takes over
 * the lobby callback and loads the island scene through the loading screen. The target map is
 * pinned by writing NextLevelService.debugLevelIndexOffset as target minus the current base index.
 * ForceLevelIndex sets that offset, ReapplyForcedLevel recomputes it just before loading in case
 * the base moved, and ClearForcedLevel resets it to zero. The scene name comes from
 * MapBaker.GetLevel via reflection, using the same base-plus-offset sum. RunAscent is copied into
 * Ascents.currentAscent at launch and again inside the prefix.
 */
using System;
using System.Reflection;
using RankedPeak;
using UnityEngine;

namespace RankedPeak.Services
{
    /// <summary>
    /// Startet den vorgemerkten Lauf direkt auf der Insel.
    ///
    /// Der Start geht ueber den echten "Lobby Starten"-Knopf des Hauptmenues
    /// (<c>MainMenuMainPage.StartMultiplayerLobby</c>). Solange <see cref="SkipAirport"/>
    /// gesetzt ist, faengt <see cref="SteamLobbyCreatedPatch"/> die erstellte Lobby ab
    /// und laedt die Insel-Szene direkt, statt den Flughafen zu betreten.
    /// </summary>
    public static class RankedGameLauncher
    {
        /// <summary>
        /// Cached page, filled either by RememberMainPage or by the first scene instance that
        /// ResolveMainPage finds; once set it is reused instead of searching again.
        /// </summary>
        private static MainMenuMainPage _mainPage;

        /// <summary>Gesetzt, solange die naechste erstellte Lobby den Flughafen ueberspringen soll.</summary>
        public static bool SkipAirport
        {
            // One-shot flag: the prefix resets it on the first lobby-created callback it sees,
            // whether Steam succeeded or failed, so later lobbies fall through to the original
            // handler.
            get;
            set;
        }
        public static int RunAscent
        {
            // Written to Ascents.currentAscent both at launch and in the prefix; nothing here
            // checks its range.
            get;
            set;
        }

        /// <summary>Merkt die Hauptseite des Menues fuer den spaeteren Start vor.</summary>
        public static void RememberMainPage(MainMenuMainPage page)
        {
            _mainPage = page;
        }

        /// <summary>
        /// Startet als Host die Lobby direkt aus dem Hauptmenue. Der Flughafen ist
        /// markiert und wird beim Erstellen der Lobby uebersprungen.
        /// </summary>
        public static void LaunchDirectToIsland()
        {
            // On failure this returns before SkipAirport is set, so no later lobby gets redirected
            // to the island.
            var page = ResolveMainPage();
            if (page == null)
            {
                RankedLog.Error(
                    "[RankedGameLauncher] MainMenuMainPage nicht gefunden - die Lobby laesst sich nicht starten.");
                return;
            }

            // Set before the button call so the prefix already sees it when the lobby-created
            // callback arrives.
            SkipAirport = true;
            Ascents.currentAscent = RunAscent;

            RankedLog.Info(
                $"[RankedGameLauncher] Starte direkten Run (Ascent {RunAscent}, ueberspringe Flughafen)...");

            // Der Weg in die Lobby ist der echte "Lobby Starten"-Knopf.
            page.StartMultiplayerLobby();
        }

        /// <summary>
        /// Liefert die vorgemerkte Hauptseite oder sucht eine Instanz, die in einer
        /// gueltigen Szene liegt.
        /// </summary>
        private static MainMenuMainPage ResolveMainPage()
        {
            // Unity's overloaded null check treats a destroyed page as null, so a stale cache
            // leads to a fresh search.
            if (_mainPage != null)
            {
                return _mainPage;
            }

            // FindObjectsOfTypeAll also returns inactive objects and scene-less assets, which is
            // why each candidate's scene is checked below.
            MainMenuMainPage[] instances = Resources.FindObjectsOfTypeAll<MainMenuMainPage>();
            for (int i = 0; i < instances.Length; i++)
            {
                MainMenuMainPage candidate = instances[i];
                if (candidate == null)
                {
                    continue;
                }

                // Assets ohne Szene (z. B. Prefabs) werden uebersprungen.
                UnityEngine.SceneManagement.Scene scene = candidate.gameObject.scene;
                if (!scene.IsValid())
                {
                    continue;
                }

                // The first valid candidate wins and is cached; if none qualifies, _mainPage stays
                // null and the caller logs an error.
                _mainPage = candidate;
                break;
            }

            return _mainPage;
        }


        /// <summary>
        /// Erzwingt die Zielkarte, indem die vorhandene Insel-Auswahl (NextLevelService
        /// + MapBaker.GetLevel) um den noetigen Versatz verschoben wird.
        /// </summary>
        public static string ForceLevelIndex(int levelIndex)
        {
            try
            {
                // Stored so ReapplyForcedLevel can later recompute the offset for the same target.
                _forcedLevelIndex = levelIndex;

                // CurrentLevelIndex yields 0 when the service is missing or throws, so in that
                // case the offset becomes the full target index.
                int baseIndex = CurrentLevelIndex();
                int previousOffset = NextLevelService.debugLevelIndexOffset;
                // Example: target 5 with base 3 gives offset 2, so base plus offset resolves to
                // slot 5.
                NextLevelService.debugLevelIndexOffset = levelIndex - baseIndex;
                string scene = GetActiveIslandSceneName();

                RankedLog.Info(
                    $"[RankedGameLauncher] Karte erzwungen: Ziel-Index {levelIndex} " +
                    $"(Basis {baseIndex}, Offset {previousOffset} -> {NextLevelService.debugLevelIndexOffset}) " +
                    $"=> Szene '{scene}'");
                // Returns the scene that the new offset resolves to; null is returned only when
                // this block throws.
                return scene;
            }
            catch (Exception ex)
            {
                RankedLog.Error("[RankedGameLauncher] Karte konnte nicht erzwungen werden: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Haelt die erzwungene Karte unabhaengig vom aktuellen Basis-Index fest: Hat sich
        /// der Basis-Index verschoben, wird der Versatz neu gerechnet.
        /// </summary>
        public static void ReapplyForcedLevel()
        {
            // With nothing forced the offset is left untouched, whatever its current value.
            if (!_forcedLevelIndex.HasValue)
            {
                return;
            }

            try
            {
                int baseIndex = CurrentLevelIndex();
                // Example: target 5 was forced at base 3 (offset 2); if the base is now 4, the
                // offset needed is 1.
                int needed = _forcedLevelIndex.Value - baseIndex;
                // Writes and logs only on a real change, so repeated calls with an unchanged base
                // stay silent.
                if (needed != NextLevelService.debugLevelIndexOffset)
                {
                    RankedLog.Info(
                        $"[RankedGameLauncher] Basis-Index hat sich verschoben (jetzt {baseIndex}) - " +
                        $"Offset fuer Ziel {_forcedLevelIndex.Value} nachgezogen " +
                        $"({NextLevelService.debugLevelIndexOffset} -> {needed}).");
                    NextLevelService.debugLevelIndexOffset = needed;
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[RankedGameLauncher] Offset nicht nachziehbar: " + ex.Message);
            }
        }

        public static int CurrentLevelIndex()
        {
            try
            {
                NextLevelService svc = GameHandler.GetService<NextLevelService>();
                // Same fallback as in GetActiveIslandSceneName: a missing service counts as base
                // index 0.
                return svc != null ? svc.NextLevelIndexOrFallback : 0;
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[RankedGameLauncher] Level-Index nicht lesbar: " + ex.Message);
                return 0;
            }
        }

        public static void ClearForcedLevel()
        {
            // Clearing the target makes ReapplyForcedLevel a no-op. The offset is reset to 0
            // regardless of what set it.
            _forcedLevelIndex = null;
            if (NextLevelService.debugLevelIndexOffset != 0)
            {
                RankedLog.Info(
                    "[RankedGameLauncher] Karten-Offset zurueckgesetzt " +
                    $"({NextLevelService.debugLevelIndexOffset} -> 0).");
                NextLevelService.debugLevelIndexOffset = 0;
            }
        }

        /// <summary>
        /// Loest den Namen der zu ladenden Insel-Szene auf
        /// (MapBaker.GetLevel(NextLevel + Offset)).
        /// </summary>
        public static string GetActiveIslandSceneName()
        {
            try
            {
                NextLevelService svc = GameHandler.GetService<NextLevelService>();
                int levelIndex = svc != null ? svc.NextLevelIndexOrFallback : 0;
                // The same base-plus-offset sum that ForceLevelIndex aims at, so after forcing
                // this resolves to the target slot while the base is unchanged.
                string scene = ResolveMapSceneName(levelIndex + NextLevelService.debugLevelIndexOffset);
                // A null or empty name from reflection falls through to the fallback below, just
                // like an exception does.
                if (!string.IsNullOrEmpty(scene))
                {
                    return scene;
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning(
                    "[RankedGameLauncher] Konnte Insel-Name nicht ermitteln (" + ex.Message + "), Fallback auf WilIsland.");
            }

            // Fixed scene name used whenever the lookup yields nothing usable.
            return "WilIsland";
        }

        private static string ResolveMapSceneName(int levelIndex)
        {
            // Type.GetType with this overload returns null rather than throwing when the type
            // cannot be found, which leads to the fallback scene.
            Type mapBakerType = Type.GetType("MapBaker, Assembly-CSharp");
            if (mapBakerType == null)
            {
                return null;
            }

            // Reads the static Instance property of the closed generic SingletonAsset<MapBaker>.
            PropertyInfo instanceProp = typeof(Zorro.Core.SingletonAsset<>)
                .MakeGenericType(mapBakerType)
                .GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
            object mapBakerInstance = instanceProp?.GetValue(null);
            if (mapBakerInstance == null)
            {
                return null;
            }

            MethodInfo getLevelMethod = mapBakerType.GetMethod("GetLevel", new[] { typeof(int) });
            // A missing method or a non-string result gives null. An exception thrown inside
            // GetLevel reaches the caller's catch.
            return getLevelMethod?.Invoke(mapBakerInstance, new object[] { levelIndex }) as string;
        }

        /// <summary>Erzwungener Ziel-Index, solange gesetzt.</summary>
        private static int? _forcedLevelIndex;
    }

    /// <summary>
    /// Harmony prefix: returning true runs the original OnLobbyCreated, returning false skips it.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SteamLobbyHandler), "OnLobbyCreated")]
    public static class SteamLobbyCreatedPatch
    {
        [HarmonyLib.HarmonyPrefix]
        public static bool Prefix(SteamLobbyHandler __instance, Steamworks.LobbyCreated_t param)
        {
            // Without the flag the original handler runs unchanged.
            if (!RankedGameLauncher.SkipAirport)
            {
                return true;
            }
            // The flag is cleared before the result check, so a failed creation also uses it up.
            RankedGameLauncher.SkipAirport = false;
            __instance.m_isHosting = true;
            if (param.m_eResult != Steamworks.EResult.k_EResultOK)
            {
                Zorro.UI.Modal.Modal.OpenModal(new Zorro.UI.Modal.DefaultHeaderModalOption(
                    LocalizedText.GetText("MODAL_CANTCREATELOBBY_TITLE"),
                    $"{param.m_eResult}"), new Zorro.UI.Modal.ModalButtonsOption(
                    new Zorro.UI.Modal.ModalButtonsOption.Option(LocalizedText.GetText("OK"))));
                // Returning false skips the original handler, so this dialog is the only reaction
                // to the failure.
                return false; // Steam-Fehlschlag: Fehlerdialog anzeigen
            }

            RankedLog.Info($"[RankedGameLauncher] Lobby {param.m_ulSteamIDLobby} erstellt. Ueberspringe Flughafen...");
            // The steps from here to the state switch set up the host in place of the skipped
            // original: lobby id, version metadata, and HostState with a generated room name.
            __instance.LobbySteamId = new Steamworks.CSteamID(param.m_ulSteamIDLobby);
            if (!Steamworks.SteamMatchmaking.SetLobbyData(__instance.LobbySteamId,
                "PeakVersion", new Zorro.Core.BuildVersion(Application.version, "???").ToMatchmaking()))
            {
                // This failure is only logged; loading the island continues.
                RankedLog.Error("Failed to assign game version to lobby");
            }
            GameHandler.GetService<ConnectionService>().StateMachine
                .SwitchState<HostState>().RoomName = __instance.GenerateRoomName();

            // Lobby ist erstellt. Insel direkt laden - Flughafen ueberspringen.
            Ascents.currentAscent = RankedGameLauncher.RunAscent;
            // Runs before the scene name is resolved, so the loaded scene uses an offset computed
            // against the current base index.
            RankedGameLauncher.ReapplyForcedLevel();

            string islandScene = RankedGameLauncher.GetActiveIslandSceneName();
            RankedLog.Info(
                $"[RankedGameLauncher] Lade Insel-Level '{islandScene}' direkt (Ascent: {Ascents.currentAscent})...");

            // Direkter Ladepfad ueber den Loading-Screen.
            Zorro.Core.RetrievableResourceSingleton<LoadingScreenHandler>.Instance.Load(
                LoadingScreen.LoadingScreenType.Plane,
                null,
                Zorro.Core.RetrievableResourceSingleton<LoadingScreenHandler>.Instance.LoadSceneProcess(islandScene, true, true, 0f));
            // Skipping the original handler is what keeps the airport from loading.
            return false;
        }
    }
}
