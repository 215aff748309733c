// Stand-in for the game's mountain and run: map segments, campfires, progress, run settings, ascents, the run's start and end.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;
using Zorro.Core;

public enum Segment { Beach, Tropics, Alpine, Caldera, Tomb, Nadir, The_Void }

public partial class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Alpine, Volcano, Peak, Caldera, Mesa, Roots, Gloom, Nadir, Shadow }
}

public partial class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public partial class MapSegment
    {
        public Biome.BiomeType biome;
        public GameObject segmentParent, segmentCampfire, wallNext, wallPrevious;
    }

    public MapSegment[] segments = new MapSegment[0];
    public int currentSegment;

    public Segment GetCurrentSegment() => (Segment)currentSegment;
    public Biome.BiomeType GetCurrentBiome() => segments[currentSegment].biome;

    /// <summary>Moves the map on to the segment: it and the one before stay loaded, progress counts it as reached.</summary>
    public void JumpToSegmentLogic(Segment newSegment)
    {
        currentSegment = (int)newSegment;
        for (int i = 0; i < segments.Length; i++)
            if (segments[i].segmentParent != null) segments[i].segmentParent.SetActive(i == currentSegment || i == currentSegment - 1);
        var progress = MountainProgressHandler.Instance;
        if (progress != null) progress.SetReached(currentSegment);
    }
}

namespace Peak
{
    public partial class VoidBiome : MonoBehaviour
    {
        public static VoidBiome instance;
        public MapHandler.MapSegment segment;
        private void Awake() => instance = this;
    }
}

public partial class MapBaker : SingletonAsset<MapBaker>
{
    public string[] ScenePaths = new string[0];
    public string[] BiomeIDs = new string[0];

    public string GetLevel(int levelIndex)
    {
        if (ScenePaths.Length == 0) return null;
        int i = ((levelIndex % ScenePaths.Length) + ScenePaths.Length) % ScenePaths.Length;
        return System.IO.Path.GetFileNameWithoutExtension(ScenePaths[i]);
    }

    public string GetBiomeID(int levelIndex)
    {
        if (BiomeIDs.Length == 0) return string.Empty;
        return BiomeIDs[((levelIndex % BiomeIDs.Length) + BiomeIDs.Length) % BiomeIDs.Length];
    }
}

public partial class NextLevelService
{
    public static int debugLevelIndexOffset;
    /// <summary>The day's level from the game's server; unset here, so the fallback counts days.</summary>
    public int? NextLevelIndex;
    public bool HasReceivedLevelIndex => NextLevelIndex.HasValue;
    public int NextLevelIndexOrFallback => NextLevelIndex ?? (int)(DateTime.UtcNow - new DateTime(2025, 6, 16)).TotalDays;
}

public partial class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    [Serializable]
    public partial class ProgressPoint
    {
        public string title;
        public Transform transform;
    }

    public ProgressPoint[] progressPoints = new ProgressPoint[0];
    public int maxProgressPointReached;

    public void SetReached(int index)
    {
        if (index > maxProgressPointReached) maxProgressPointReached = Mathf.Min(index, progressPoints.Length - 1);
    }
}

public static partial class Ascents
{
    public static int currentAscent;
    public static float climbStaminaMultiplier => currentAscent >= 2 ? 1.3f : 1f;
    public static float hungerRateMultiplier => currentAscent >= 1 ? 1.6f : 1f;
    public static float fallDamageMultiplier => currentAscent >= 6 ? 2f : currentAscent >= -1 ? 1f : 0.5f;
    public static bool shouldRequireNadir => currentAscent >= 8;
}

public static partial class RunSettings
{
    public enum SETTINGTYPE
    {
        Stamina, Penalty_Fall, Affliction_Curse, Additional_Item, Manpads, Challenge_ActionPhotos,
        MiniRun, MiniRunBiome, Misc_1, Hazard_Wind, Hazard_Tornado, Hazard_TheLavaRises, Fog
    }

    [Serializable]
    public partial class RunSetting
    {
        public int defaultValue, maxValue, value;
        public RunSetting(int defaultValue, int maxValue) { this.defaultValue = value = defaultValue; this.maxValue = maxValue; }
    }

    public static bool initialized;
    public static bool IsCustomRun;
    public static Dictionary<string, RunSetting> defaultRunSettings = new Dictionary<string, RunSetting>();
    public static List<Item> ModifiableItemPrefabs = new List<Item>();

    public static void Init()
    {
        defaultRunSettings.Clear();
        foreach (SETTINGTYPE t in Enum.GetValues(typeof(SETTINGTYPE)))
        {
            string n = t.ToString();
            int def = n.StartsWith("Hazard_") || n == "Fog" || n == "Challenge_ActionPhotos" || n == "Additional_Item" ? 1
                : n == "Stamina" || n == "Penalty_Fall" ? 2 : n == "Affliction_Curse" ? 1 : 0;
            int max = n == "MiniRunBiome" ? 3 : n == "Stamina" || n == "Penalty_Fall" ? 3 : n == "Affliction_Curse" ? 2 : 1;
            defaultRunSettings[n] = new RunSetting(def, max);
        }
        InitModifiableItemNames();
        initialized = true;
        LoadFromDisk();
    }

    public static void InitModifiableItemNames()
    {
        ModifiableItemPrefabs.Clear();
        var db = SingletonAsset<ItemDatabase>.Instance;
        if (db == null) return;
        foreach (var item in db.itemLookup.Values)
        {
            ModifiableItemPrefabs.Add(item);
            if (!defaultRunSettings.ContainsKey("Item_" + item.name)) defaultRunSettings["Item_" + item.name] = new RunSetting(1, 1);
        }
    }

    public static void SetValuesToDefault()
    {
        foreach (var s in defaultRunSettings.Values) s.value = s.defaultValue;
    }

    /// <summary>Reads the custom run's values saved under PlayerPrefs.</summary>
    public static void LoadFromDisk()
    {
        foreach (var pair in defaultRunSettings)
            pair.Value.value = PlayerPrefs.GetInt("RunSetting_" + pair.Key, pair.Value.defaultValue);
    }

    /// <summary>The value in effect: outside a custom run the default, unless ignoreCustomRun reads the set value anyway.</summary>
    public static int GetValue(SETTINGTYPE type, bool ignoreCustomRun = false)
    {
        if (!defaultRunSettings.TryGetValue(type.ToString(), out var s)) return 0;
        return IsCustomRun || ignoreCustomRun ? s.value : s.defaultValue;
    }

    public static bool SetValue(SETTINGTYPE type, int value) => SetValue(type.ToString(), value);

    public static bool SetValue(string key, int value)
    {
        if (key == null || !defaultRunSettings.TryGetValue(key, out var s)) return false;
        s.value = Mathf.Clamp(value, 0, s.maxValue);
        return true;
    }

    public static int GetMaxValue(SETTINGTYPE type) => GetMaxValue(type.ToString());
    public static int GetMaxValue(string key) => defaultRunSettings.TryGetValue(key, out var s) ? s.maxValue : 0;

    public static bool IsItemEnabled(string itemObjectName)
    {
        if (!IsCustomRun || !defaultRunSettings.TryGetValue("Item_" + itemObjectName, out var s)) return true;
        return s.value != 0;
    }
}

public partial class Campfire : MonoBehaviourPun
{
    public Segment advanceToSegment;
    public bool lit;

    /// <summary>The campfire ending a mini run: the one closing the section the mini run plays.</summary>
    public bool IsMiniRunEndingCampfire()
        => RunSettings.GetValue(RunSettings.SETTINGTYPE.MiniRun, true) == 1
           && (int)advanceToSegment - 1 == RunSettings.GetValue(RunSettings.SETTINGTYPE.MiniRunBiome, true);

    [PunRPC]
    public void Light_Rpc()
    {
        if (lit) return;
        lit = true;
        var map = MapHandler.Instance;
        if (map != null && (int)advanceToSegment > map.currentSegment) map.JumpToSegmentLogic(advanceToSegment);
    }
}

public partial class RunManager : MonoBehaviourPun
{
    public static RunManager Instance;
    public float timeSinceRunStarted;
    public bool runStarted;

    private void Awake() => Instance = this;

    /// <summary>The level has loaded: the run begins.</summary>
    private void Start() => StartRun();

    private float allDeadFor;

    private void Update()
    {
        if (!runStarted) return;
        timeSinceRunStarted += Time.deltaTime;
        // Nobody left alive: after a moment the run is over.
        bool allDead = Character.AllCharacters.Count > 0 && Character.AllCharacters.TrueForAll(c => c.data.dead);
        allDeadFor = allDead ? allDeadFor + Time.deltaTime : 0f;
        if (allDeadFor > 3f) EndGame();
    }

    public void StartRun()
    {
        runStarted = true;
        timeSinceRunStarted = 0f;
    }

    public void EndGame()
    {
        runStarted = false;
        var peak = Singleton<PeakHandler>.Instance;
        if (peak != null) peak.EndScreenSequence();
    }
}

public partial class PeakSequence : MonoBehaviourPun
{
    private bool endingGame;

    private void Update()
    {
        var local = Character.localCharacter;
        if (local != null && Vector3.Distance(local.transform.position, transform.position) < 3f) CheckGameComplete();
    }

    /// <summary>Ends the game once every living player stands at the summit.</summary>
    public void CheckGameComplete()
    {
        if (endingGame) return;
        var local = Character.localCharacter;
        var map = MapHandler.Instance;
        if (local == null || local.data.dead || map == null || map.GetCurrentSegment() < Segment.Tomb) return;
        endingGame = true;
        local.EndGame();
    }
}

public partial class PeakHandler : Singleton<PeakHandler>
{
    public GameObject endCutscene, endCutsceneFinal, endCutsceneFinalSpecialDay;

    public void EndScreenSequence()
    {
        if (endCutscene != null) endCutscene.SetActive(true);
        var gui = GUIManager.instance;
        if (gui != null && gui.endScreen != null) gui.endScreen.Open();
    }
}

public partial class TempleConfig : MonoBehaviourPun
{
    public int templeSeed = -1;

    private void Start()
    {
        if (PhotonNetwork.IsMasterClient) photonView.RPC("CreateTemple_RPC", RpcTarget.AllBuffered, Random.Range(0, int.MaxValue));
    }

    [PunRPC]
    public void CreateTemple_RPC(int seed) => templeSeed = seed;
}
