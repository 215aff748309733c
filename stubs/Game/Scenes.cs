// Stand-in for the game's scenes: builds Title, Airport and Level_<n> with the objects the game places there.
using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace Stubs
{
    internal static class GameScenes
    {
        // The game's English texts for the keys the built scenes show.
        internal static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["PLAYWITHFRIENDS"] = "PLAY WITH FRIENDS", ["PLAYSOLO"] = "PLAY SOLO", ["CONTINUE"] = "CONTINUE",
            ["SETTINGS"] = "SETTINGS", ["CREDITS"] = "CREDITS", ["DISCORD"] = "DISCORD", ["QUIT"] = "QUIT",
            ["NEXTMAP"] = "NEXT MAP", ["PEAK"] = "YOU REACHED THE PEAK", ["NADIR"] = "YOU REACHED THE NADIR",
            ["DEAD"] = "YOU DIED", ["FRIENDSWON"] = "YOUR FRIENDS WON", ["MINIWIN"] = "SECTION COMPLETE",
            ["TIMELINE"] = "TIMELINE", ["SCOUTS"] = "SCOUTS", ["BADGES"] = "BADGES", ["RESUME"] = "RESUME",
            ["OK"] = "OK", ["MODAL_CANTCREATELOBBY_TITLE"] = "COULD NOT CREATE LOBBY",
            ["GHOSTMESSAGE"] = "You are a ghost.", ["RESURRECTMESSAGE"] = "Reach a campfire to be brought back.",
        };

        private static readonly string[] BiomeTitles = { "SHORE", "TROPICS", "ALPINE", "CALDERA", "PEAK" };

        public static void Build(string scene)
        {
            if (scene == "Title") Title();
            else if (scene == "Airport") Airport();
            else if (scene.StartsWith("Level_", StringComparison.Ordinal) || scene == "WilIsland") Level(scene);
        }

        // ---- building blocks

        private static GameObject Go(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        private static GameObject World(string name, Transform parent, Vector3 position)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = position;
            return go;
        }

        private static TextMeshProUGUI Label(Transform parent, string name, string key, string text = null)
        {
            var label = Go(name, parent).AddComponent<TextMeshProUGUI>();
            label.text = text ?? LocalizedText.GetText(key);
            if (key != null) label.gameObject.AddComponent<LocalizedText>().index = key;
            return label;
        }

        private static Image Picture(Transform parent, string name) => Go(name, parent).AddComponent<Image>();

        private static Button Pill(Transform parent, string name, string text)
        {
            var b = Go(name, parent).AddComponent<Button>();
            Label(b.transform, "Text", null, text);
            return b;
        }

        /// <summary>A board on the menu's signpost: Hinge with its shadow, drop and panel, the icons and the label.</summary>
        private static Button Sign(Transform parent, string name, string key, bool active = true)
        {
            var button = Go(name, parent).AddComponent<Button>();
            var hinge = Go("Hinge", button.transform).transform;
            foreach (var layer in new[] { "Shadow", "PanelDrop", "Panel" }) Picture(hinge, layer);
            var icons = Go("Icons", hinge, typeof(HorizontalLayoutGroup)).transform;
            Picture(icons, "Icon").sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            Label(hinge, "Text", key);
            button.gameObject.SetActive(active);
            return button;
        }

        private static Canvas Canvas(string name) => Go(name, null, typeof(Canvas)).GetComponent<Canvas>();

        private static void Common()
        {
            World("CursorHandler", null, Vector3.zero).AddComponent<CursorHandler>();
        }

        // ---- Title

        private static void Title()
        {
            Common();
            var canvas = Canvas("MainMenu");
            var handler = Go("MainMenuPageHandler", canvas.transform).AddComponent<MainMenuPageHandler>();
            var page = Go("MainPage", handler.transform).AddComponent<MainMenuMainPage>();
            var logo = Go("Logo", page.transform).transform;
            Picture(logo, "Logo").material = new Material(Shader.Find("UI/Default"));

            var mast = Go("Sign", page.transform).transform;
            Picture(mast, "Panel (3)");
            Picture(mast, "Panel (2)");
            var buttons = Go("Buttons", mast, typeof(VerticalLayoutGroup)).transform;
            page.m_playButton = Sign(buttons, "Button_PlayWithFriends", "PLAYWITHFRIENDS");
            var solo = Sign(buttons, "Button_PlaySolo", "PLAYSOLO");
            page.m_continueButton = Sign(buttons, "Button_Continue", "CONTINUE", false);
            page.m_settingsButton = Sign(buttons, "Button_Settings", "SETTINGS");
            Sign(buttons, "Button_Credits", "CREDITS");
            Sign(buttons, "Button_Discord", "DISCORD");
            page.m_quitButton = Sign(buttons, "Button_Quit", "QUIT");
            page.m_soloButton = solo;

            // The game's settings page, here only its language choice.
            var settingsPage = Go("SettingsPage", handler.transform);
            foreach (LocalizedText.Language language in Enum.GetValues(typeof(LocalizedText.Language)))
                Pill(settingsPage.transform, language.ToString(), language.ToString()).onClick.AddListener(() => LocalizedText.SetLanguage(language));
            Pill(settingsPage.transform, "Back", "BACK").onClick.AddListener(() => settingsPage.SetActive(false));
            settingsPage.SetActive(false);
            page.m_settingsButton.onClick.AddListener(() => settingsPage.SetActive(true));

            var bubble = Go("DevMessage", page.transform, typeof(Image));
            var dev = Go("Message", bubble.transform).AddComponent<DevMessageUI>();
            dev.parent = bubble;
            Label(dev.transform, "Text", null, string.Empty);
            bubble.SetActive(false);

            var next = Go("NextLevelSign", page.transform, typeof(Image)).AddComponent<NextLevelUI>();
            Label(next.transform, "Title", "NEXTMAP");
            next.timer = Label(next.transform, "Timer", null, string.Empty);
        }

        // ---- shared by Airport and the levels

        private static Character LocalCharacter(Vector3 position, bool airport)
        {
            var root = World("Character", null, position);
            root.AddComponent<PhotonView>();
            var data = root.AddComponent<CharacterData>();
            var character = root.AddComponent<Character>();
            character.data = data;
            character.input = root.AddComponent<CharacterInput>();
            var refs = character.refs;
            refs.afflictions = root.AddComponent<CharacterAfflictions>();
            refs.afflictions.character = character;
            refs.afflictions.m_inAirport = airport;
            refs.movement = root.AddComponent<CharacterMovement>();
            refs.movement.character = character;
            refs.items = root.AddComponent<CharacterItems>();
            refs.items.character = character;
            refs.balloons = root.AddComponent<CharacterBalloons>();

            // The scout's body: an animated rig with the bones the game names.
            var scout = World("Scout", root.transform, position);
            refs.animator = scout.AddComponent<Animator>();
            var look = scout.AddComponent<CustomizationRefs>();
            look.mainRenderer = World("Body", scout.transform, position).AddComponent<SkinnedMeshRenderer>();
            look.mainRenderer.sharedMaterial = new Material(Shader.Find("Scout")) { name = "M_Scout" };
            look.mainRenderer.sharedMaterial.SetFloat("_Opacity", 1f);
            var bones = new Dictionary<string, Transform> { [""] = World("Armature", scout.transform, position).transform };
            foreach (var (bone, parent, y) in new[]
            {
                ("Hip", "", 0.9f), ("Mid", "Hip", 1.1f), ("Torso", "Mid", 1.3f), ("Neck", "Torso", 1.5f), ("Head", "Neck", 1.6f),
                ("Arm_R", "Torso", 1.45f), ("Elbow_R", "Arm_R", 1.2f), ("Hand_R", "Elbow_R", 1f),
                ("Arm_L", "Torso", 1.45f), ("Elbow_L", "Arm_L", 1.2f), ("Hand_L", "Elbow_L", 1f),
                ("Leg_R", "Hip", 0.85f), ("Knee_R", "Leg_R", 0.5f), ("Foot_R", "Knee_R", 0.1f),
                ("Leg_L", "Hip", 0.85f), ("Knee_L", "Leg_L", 0.5f), ("Foot_L", "Knee_L", 0.1f),
            })
            {
                float side = bone.EndsWith("_R") ? 0.25f : bone.EndsWith("_L") ? -0.25f : 0f;
                bones[bone] = World(bone, bones[parent], position + new Vector3(side, y, 0f)).transform;
                if (Enum.TryParse(bone, out BodypartType part)) bones[bone].gameObject.AddComponent<Bodypart>().partType = part;
            }
            refs.hip = bones["Hip"];
            refs.animationLookTransform = World("AnimationLook", bones["Head"], position + Vector3.up * 1.6f).transform;
            refs.ragdoll = scout.AddComponent<CharacterRagdoll>();
            root.AddComponent<IsLookedAt>().playerNamePos = World("PlayerNamePos", root.transform, position + Vector3.up * 2.1f).transform;
            var voice = World("Voice", root.transform, position);
            voice.AddComponent<AudioSource>();
            voice.AddComponent<CharacterVoiceHandler>();

            var player = World("Player", null, position).AddComponent<Player>();
            player.gameObject.AddComponent<PhotonView>();
            character.player = player;
            return character;
        }

        private static GUIManager Gui(bool withEndScreen)
        {
            var canvas = Canvas("GAME");
            var gui = canvas.gameObject.AddComponent<GUIManager>();
            gui.hudCanvas = Go("HUD", canvas.transform, typeof(Canvas)).GetComponent<Canvas>();
            gui.mainBadgeManager = Go("Badges", canvas.transform).AddComponent<BadgeManager>();
            gui.pauseMenu = Go("PauseMenu", canvas.transform, typeof(Image));
            Pill(gui.pauseMenu.transform, "Resume", LocalizedText.GetText("RESUME")).onClick.AddListener(() => gui.pauseMenu.SetActive(false));
            gui.pauseMenu.SetActive(false);
            gui.spectatingObject = Go("Spectating", canvas.transform);
            gui.spectatingObject.SetActive(false);

            var names = gui.playerNames = Go("PlayerNames", gui.hudCanvas.transform).AddComponent<UIPlayerNames>();
            var entry = Go("PlayerName", names.transform).AddComponent<PlayerName>();
            entry.text = Label(entry.transform, "Name", null, string.Empty);
            entry.hostStar = Go("HostStar", entry.transform, typeof(Image));
            entry.audioImage = Picture(entry.transform, "Audio");
            entry.group = entry.gameObject.AddComponent<CanvasGroup>();
            names.playerNameText = new[] { entry };
            entry.gameObject.SetActive(false);

            if (withEndScreen) gui.endScreen = EndScreen(canvas.transform);
            return gui;
        }

        /// <summary>The report: sheet, ground, a column of sections (the first holding the timeline), banners, the time and the scouts.</summary>
        private static EndScreen EndScreen(Transform parent)
        {
            var screen = Go("EndScreen", parent).AddComponent<EndScreen>();
            var panel = screen.m_panel = Go("Panel", screen.transform);
            var sheet = Go("Sheet", panel.transform, typeof(Image));
            var ground = Go("Ground", sheet.transform);
            var column = Go("Column", ground.transform, typeof(VerticalLayoutGroup));
            ((RectTransform)column.transform).sizeDelta = new Vector2(700f, 480f);
            foreach (var key in new[] { "TIMELINE", "SCOUTS", "BADGES" })
            {
                var section = Go("Section_" + key, column.transform, typeof(LayoutElement));
                Label(section.transform, "Title", key);
                Picture(section.transform, "Border");
                if (key == "TIMELINE") screen.timelinePanel = (RectTransform)Go("Timeline", section.transform).transform;
                else Go("Content", section.transform);
            }
            var banners = Go("Banners", sheet.transform).transform;
            GameObject Banner(string name, string key)
            {
                var b = Go(name, banners);
                Label(b.transform, "Text", key);
                b.SetActive(false);
                return b;
            }
            screen.peakBanner = Banner("PeakBanner", "PEAK");
            screen.peakNadirBanner = Banner("PeakNadirBanner", "NADIR");
            screen.deadBanner = Banner("DeadBanner", "DEAD");
            screen.yourFriendsWonBanner = Banner("FriendsWonBanner", "FRIENDSWON");
            screen.miniWinBanner = Banner("MiniWinBanner", "MINIWIN");
            screen.endTime = Label(Go("TimeBox", sheet.transform).transform, "EndTime", null, string.Empty);
            var scouts = Go("Scouts", sheet.transform).transform;
            screen.scoutWindows = new[] { Go("ScoutWindow", scouts).AddComponent<EndScreenScoutWindow>() };
            return screen;
        }

        private static void Cameras(Character follow)
        {
            var rig = World("CameraRig", null, follow.transform.position + new Vector3(0f, 2f, -4f));
            rig.AddComponent<MainCameraMovement>();
            var cam = World("MainCamera", rig.transform, rig.transform.position);
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.AddComponent<MainCamera>();
        }

        // ---- Airport

        private static void Airport()
        {
            Common();
            var kiosk = World("AirportCheckInKiosk", null, new Vector3(0f, 0f, 5f)).AddComponent<AirportCheckInKiosk>();
            kiosk.gameObject.AddComponent<PhotonView>();
            var character = LocalCharacter(new Vector3(0f, 0f, 3f), true);
            Gui(false);
            Cameras(character);

            var canvas = Canvas("BoardingPassCanvas");
            var pass = kiosk.boardingPass = Go("BoardingPass", canvas.transform).AddComponent<BoardingPass>();
            pass.kiosk = kiosk;
            var panel = pass.m_panel = Go("Panel", pass.transform, typeof(Image));
            pass.ascentTitle = Label(panel.transform, "AscentTitle", null, string.Empty);
            pass.ascentDesc = Label(panel.transform, "AscentDesc", null, string.Empty);
            pass.decrementAscentButton = Pill(panel.transform, "DecrementAscent", "<");
            pass.incrementAscentButton = Pill(panel.transform, "IncrementAscent", ">");
            pass.customRunButton = Pill(panel.transform, "CustomRun", "CUSTOM RUN");
            pass.customOptionsButton = Pill(panel.transform, "CustomOptions", "OPTIONS");
            pass.startGameButton = Pill(panel.transform, "StartGame", "START");
        }

        // ---- Level_<n>

        private static void Level(string scene)
        {
            Common();
            int index = scene.StartsWith("Level_") && int.TryParse(scene.Substring(6), out int n) ? n : 0;
            var baker = SingletonAsset<MapBaker>.Instance;
            string biomes = baker != null ? baker.GetBiomeID(index) : "STAV";
            RunSettings.LoadFromDisk();
            // A mini run starts at the campfire before its biome.
            int first = RunSettings.GetValue(RunSettings.SETTINGTYPE.MiniRun) == 1 ? RunSettings.GetValue(RunSettings.SETTINGTYPE.MiniRunBiome) : 0;

            var map = World("Map", null, Vector3.zero).AddComponent<MapHandler>();
            map.currentSegment = first;
            var progress = map.gameObject.AddComponent<MountainProgressHandler>();
            var segments = new List<MapHandler.MapSegment>();
            var points = new List<MountainProgressHandler.ProgressPoint>();
            for (int i = 0; i < BiomeTitles.Length; i++)
            {
                char letter = i < biomes.Length ? biomes[i] : 'P';
                var biome = letter switch
                {
                    'S' => i == 0 ? Biome.BiomeType.Shore : Biome.BiomeType.Gloom, 'T' => Biome.BiomeType.Tropics,
                    'R' => Biome.BiomeType.Roots, 'A' => Biome.BiomeType.Alpine, 'M' => Biome.BiomeType.Mesa,
                    'V' => Biome.BiomeType.Caldera, _ => Biome.BiomeType.Peak,
                };
                Vector3 start = SegmentStart(i);
                var parent = World("Segment_" + biome, map.transform, start);
                var segment = new MapHandler.MapSegment { biome = biome, segmentParent = parent };
                segment.wallPrevious = i > 0 ? World("WallPrevious", parent.transform, start) : null;
                segment.wallNext = World("WallNext", parent.transform, SegmentStart(i + 1));
                if (i < BiomeTitles.Length - 1)
                {
                    segment.segmentCampfire = World("Campfire_" + i, map.transform, SegmentStart(i + 1));
                    segment.segmentCampfire.AddComponent<PhotonView>();
                    segment.segmentCampfire.AddComponent<Campfire>().advanceToSegment = (Segment)(i + 1);
                }
                Hazards(parent.transform, biome, start);
                segments.Add(segment);
                points.Add(new MountainProgressHandler.ProgressPoint { title = i < biomes.Length ? TitleOf(biome) : "PEAK", transform = World("ProgressPoint_" + i, map.transform, start).transform });
                if (i != first) parent.SetActive(false);
            }
            points.Add(new MountainProgressHandler.ProgressPoint { title = "SUMMIT", transform = World("ProgressPoint_Summit", map.transform, PeakPoint).transform });
            map.segments = segments.ToArray();
            progress.progressPoints = points.ToArray();

            var run = World("RunManager", null, Vector3.zero);
            run.AddComponent<PhotonView>();
            run.AddComponent<RunManager>();
            var peak = World("PeakSequence", null, PeakPoint);
            peak.AddComponent<PhotonView>();
            peak.AddComponent<PeakSequence>();
            var handler = peak.AddComponent<PeakHandler>();
            handler.endCutscene = World("EndCutscene", peak.transform, PeakPoint);
            handler.endCutscene.SetActive(false);
            var over = World("GameOverHandler", null, Vector3.zero);
            over.AddComponent<PhotonView>();
            over.AddComponent<GameOverHandler>();
            var temple = World("TempleConfig", null, SegmentStart(2));
            temple.AddComponent<PhotonView>();
            temple.AddComponent<TempleConfig>();
            World("DayNight", null, Vector3.zero).AddComponent<PhotonView>().gameObject.AddComponent<DayNightManager>();
            var fog = World("OrbFog", null, Vector3.zero).AddComponent<OrbFogHandler>();
            fog.sphere = World("FogSphere", fog.transform, Vector3.zero).AddComponent<FogSphere>();
            fog.sphere.fogPoint = PeakPoint;
            World("Ambience", null, Vector3.zero).AddComponent<AmbienceManager>();

            var character = LocalCharacter(SegmentStart(first) + new Vector3(0f, 0f, 2f), false);
            Gui(true);
            Cameras(character);
        }

        internal static Vector3 SegmentStart(int i) => new Vector3(0f, 120f * i, 250f * i);
        internal static Vector3 PeakPoint => SegmentStart(BiomeTitles.Length - 1) + new Vector3(0f, 100f, 120f);

        private static string TitleOf(Biome.BiomeType biome) => biome switch
        {
            Biome.BiomeType.Shore => "SHORE", Biome.BiomeType.Tropics => "TROPICS", Biome.BiomeType.Roots => "ROOTS",
            Biome.BiomeType.Alpine => "ALPINE", Biome.BiomeType.Mesa => "MESA", Biome.BiomeType.Caldera => "CALDERA",
            Biome.BiomeType.Gloom => "GLOOM", _ => "PEAK",
        };

        /// <summary>Each section's item spawners and the hazard of its biome.</summary>
        private static void Hazards(Transform parent, Biome.BiomeType biome, Vector3 start)
        {
            T Spawner<T>(string name, Vector3 at) where T : Spawner
            {
                var go = World(name, parent, at);
                go.AddComponent<PhotonView>();
                for (int k = 0; k < 3; k++) World("Spot_" + k, go.transform, at + new Vector3(4f * k, 0f, 0f));
                return go.AddComponent<T>();
            }
            Spawner<Spawner>("Luggage", start + new Vector3(6f, 0f, 10f));
            Spawner<GroundPlaceSpawner>("GroundSpawner", start + new Vector3(-6f, 0f, 20f));
            if (biome == Biome.BiomeType.Tropics || biome == Biome.BiomeType.Roots)
            {
                Spawner<BerryBush>("BerryBush", start + new Vector3(10f, 5f, 40f));
                Spawner<BerryVine>("BerryVine", start + new Vector3(-10f, 10f, 60f));
            }
            if (biome == Biome.BiomeType.Alpine)
            {
                var zone = World("WindChillZone", parent, start + new Vector3(0f, 60f, 120f));
                zone.AddComponent<PhotonView>();
                zone.AddComponent<WindChillZone>();
            }
            if (biome == Biome.BiomeType.Mesa)
            {
                var spawner = World("TornadoSpawner", parent, start + new Vector3(0f, 40f, 100f));
                spawner.AddComponent<PhotonView>();
                var pointsRoot = World("TornadoPoints", spawner.transform, spawner.transform.position);
                for (int k = 0; k < 4; k++) World("Point_" + k, pointsRoot.transform, spawner.transform.position + new Vector3(30f * k - 45f, 0f, 20f * k));
                spawner.AddComponent<TornadoSpawner>();
            }
            if (biome == Biome.BiomeType.Caldera) World("Lava", parent, start - Vector3.up * 20f).AddComponent<LavaRising>();
            if (biome == Biome.BiomeType.Gloom || biome == Biome.BiomeType.Roots) World("Fog", parent, start + Vector3.up * 30f).AddComponent<Fog>();
        }
    }
}
