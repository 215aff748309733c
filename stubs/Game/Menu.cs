// Stand-in for the game's menus and screens: main menu pages, windows, localisation, lobby, loading screen, GUI, end screen.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.UI;

public partial class MainMenuPageHandler : UIPageHandler
{
    /// <summary>Opens on the main page: every other page below starts hidden.</summary>
    private void Start()
    {
        foreach (var page in GetComponentsInChildren<UIPage>(true)) page.gameObject.SetActive(page is MainMenuMainPage);
    }
}

public partial class MainMenuMainPage : UIPage
{
    public Button m_playButton, m_settingsButton, m_continueButton, m_quitButton, m_soloButton;

    private void Start()
    {
        if (m_playButton != null) m_playButton.onClick.AddListener(StartMultiplayerLobby);
        if (m_soloButton != null) m_soloButton.onClick.AddListener(StartOfflineMode);
        if (m_quitButton != null) m_quitButton.onClick.AddListener(Application.Quit);
    }

    /// <summary>"Play solo": the airport in offline mode, no lobby.</summary>
    public void StartOfflineMode()
    {
        PhotonNetwork.OfflineMode = true;
        var loader = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
        loader.Load(LoadingScreen.LoadingScreenType.Plane, null, loader.LoadSceneProcess("Airport", false, true, 0f));
    }

    /// <summary>"Play with friends": opens a Steam lobby; the lobby handler takes the result.</summary>
    public void StartMultiplayerLobby()
    {
        PhotonNetwork.OfflineMode = false;
        GameHandler.GetService<SteamLobbyHandler>().CreateLobby();
    }
}

/// <summary>The sign with the time left until the next map.</summary>
public partial class NextLevelUI : MonoBehaviour
{
    public TMP_Text timer;

    private void Update()
    {
        if (timer != null) timer.text = (DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow).ToString(@"hh\:mm\:ss");
    }
}

public partial class DevMessageUI : MonoBehaviour
{
    public GameObject parent;
}

public partial class SteamLobbyHandler
{
    public bool m_isHosting;
    public CSteamID LobbySteamId;
    private Callback<LobbyCreated_t> m_lobbyCreated;

    public SteamLobbyHandler() { m_lobbyCreated = Callback<LobbyCreated_t>.Create(OnLobbyCreated); }

    public void CreateLobby()
    {
        m_isHosting = true;
        SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 4);
    }

    public string GenerateRoomName() => LobbySteamId.ToString();

    private void OnLobbyCreated(LobbyCreated_t param)
    {
        if (param.m_eResult != EResult.k_EResultOK) { m_isHosting = false; return; }
        LobbySteamId = new CSteamID(param.m_ulSteamIDLobby);
        SteamMatchmaking.SetLobbyData(LobbySteamId, "PeakVersion", new BuildVersion(Application.version, "???").ToMatchmaking());
        GameHandler.GetService<ConnectionService>().StateMachine.SwitchState<HostState>().RoomName = GenerateRoomName();
        var loader = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
        loader.Load(LoadingScreen.LoadingScreenType.Plane, null, loader.LoadSceneProcess("Airport", true, true, 0f));
    }
}

public partial class ConnectionService
{
    public ConnectionStateMachine StateMachine = new ConnectionStateMachine();
}

public partial class ConnectionStateMachine
{
    public ConnectionState CurrentState;
    public T SwitchState<T>() where T : ConnectionState, new() { var s = new T(); CurrentState = s; return s; }
}

public partial class ConnectionState { }
public partial class HostState : ConnectionState
{
    public string RoomName;

    /// <summary>Opens the host's Photon room under the lobby's room name.</summary>
    public void CreateRoom()
    {
        var client = PhotonNetwork.NetworkingClient;
        client.ConnectToRegionMaster(PhotonNetwork.HostRegion);
        client.OpJoinOrCreateRoom(new EnterRoomParams { RoomName = RoomName, RoomOptions = HostRoomOptions() });
    }
}

public partial class LoadingScreen
{
    public enum LoadingScreenType { Basic, Plane }
}

public partial class LoadingScreenHandler : RetrievableResourceSingleton<LoadingScreenHandler>
{
    /// <summary>Runs the loading processes one after the other behind the loading screen.</summary>
    public void Load(LoadingScreen.LoadingScreenType type, Action onLoaded, params IEnumerator[] processes)
    {
        StartCoroutine(Loading(onLoaded, processes));
    }

    private IEnumerator Loading(Action onLoaded, IEnumerator[] processes)
    {
        foreach (var p in processes) yield return p;
        onLoaded?.Invoke();
    }

    public IEnumerator LoadSceneProcess(string sceneName, bool networked, bool yieldForCharacterSpawn, float extraYieldTimeOnEnd)
    {
        yield return null;
        if (networked && !PhotonNetwork.InRoom && GameHandler.GetService<ConnectionService>().StateMachine.CurrentState is HostState host) host.CreateRoom();
        SceneManager.LoadScene(sceneName);
        if (extraYieldTimeOnEnd > 0f) yield return new WaitForSeconds(extraYieldTimeOnEnd);
    }
}

public static partial class GameHandler
{
    private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    public static T GetService<T>() where T : class, new()
    {
        if (!services.TryGetValue(typeof(T), out var s)) services[typeof(T)] = s = new T();
        return (T)s;
    }
}

public partial class MenuWindow : MonoBehaviour
{
    public static readonly List<MenuWindow> AllActiveWindows = new List<MenuWindow>();
    public bool isOpen;
    public virtual bool openOnStart => true;
    public virtual bool selectOnOpen => true;
    public virtual bool blocksPlayerInput => true;
    public virtual bool showCursorWhileOpen => true;
    public virtual GameObject panel => gameObject;

    public virtual void Start()
    {
        if (openOnStart) Open(); else if (panel != null && panel != gameObject) panel.SetActive(false);
    }

    public virtual void Update() { }

    public void Open()
    {
        if (isOpen) return;
        isOpen = true;
        AllActiveWindows.RemoveAll(w => w == null);
        AllActiveWindows.Add(this);
        if (panel != null) panel.SetActive(true);
        OnOpen();
    }

    public void Close()
    {
        if (!isOpen) return;
        isOpen = false;
        AllActiveWindows.Remove(this);
        if (panel != null && panel != gameObject) panel.SetActive(false);
        OnClose();
    }

    public void Hide() => Close();

    public virtual void OnOpen() { }
    public virtual void OnClose() { }

    public static void CloseAllWindows()
    {
        foreach (var w in AllActiveWindows.ToArray()) if (w != null) w.Close();
    }
}

public partial class LocalizedText : MonoBehaviour
{
    public enum Language { English, French, Italian, German, SpanishSpain, SpanishLatam, BRPortuguese, Russian, Ukrainian, SimplifiedChinese, TraditionalChinese, Japanese, Korean, Polish, Turkish }
    public static Language CURRENT_LANGUAGE = Language.English;
    public static event Action OnLangugageChanged;
    /// <summary>The game's texts by key; a missing key shows the key.</summary>
    public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();
    public string index;
    public TMP_Text tmp;

    public static string GetText(string id, bool printDebug = false) => Texts.TryGetValue(id, out var t) ? t : id;

    public static void SetLanguage(Language language)
    {
        CURRENT_LANGUAGE = language;
        OnLangugageChanged?.Invoke();
    }

    private void Start()
    {
        if (tmp == null) tmp = GetComponent<TMP_Text>();
        if (tmp != null && !string.IsNullOrEmpty(index)) tmp.text = GetText(index);
    }
}

public partial class CursorHandler : MonoBehaviour
{
    private void Update()
    {
        bool free = MenuWindow.AllActiveWindows.Exists(w => w != null && w.showCursorWhileOpen) || Character.localCharacter == null || GUIManager.InPauseMenu;
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public partial class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public EndScreen endScreen;
    public GameObject pauseMenu, spectatingObject;
    public Canvas hudCanvas;
    public UIPlayerNames playerNames;
    public BadgeManager mainBadgeManager;
    public bool photosensitivity;

    public static bool InPauseMenu => instance != null && instance.pauseMenu != null && instance.pauseMenu.activeSelf;

    private void Awake() => instance = this;

    private void Update() => UpdatePaused();

    /// <summary>The pause key opens the pause menu and closes it again.</summary>
    public void UpdatePaused()
    {
        var input = Character.localCharacter != null ? Character.localCharacter.input : null;
        if (input == null || !input.pauseWasPressed || pauseMenu == null) return;
        input.pauseWasPressed = false;
        pauseMenu.SetActive(!pauseMenu.activeSelf);
    }
}

public partial class BadgeManager : MonoBehaviour { public BadgeData[] badgeData = new BadgeData[0]; }
public partial class BadgeData : ScriptableObject { public int visualID; }

public partial class UIPlayerNames : MonoBehaviour
{
    public PlayerName[] playerNameText = new PlayerName[0];
    public Sprite[] audioSprites = new Sprite[0];
    public Sprite mutedAudioSprite;
}

public partial class PlayerName : MonoBehaviour
{
    public TMP_Text text;
    public GameObject hostStar;
    public Image audioImage;
    public CanvasGroup group;
    public Character characterInteractable;
}

/// <summary>The run's report: opens at the game's end, then hands over to the airport.</summary>
public partial class EndScreen : MenuWindow
{
    public RectTransform timelinePanel;
    public TMP_Text endTime;
    public GameObject peakBanner, peakNadirBanner, deadBanner, yourFriendsWonBanner, miniWinBanner;
    public EndScreenScoutWindow[] scoutWindows = new EndScreenScoutWindow[0];
    public GameObject m_panel;
    public float secondsUntilAirport = 15f;
    public override bool openOnStart => false;
    public override GameObject panel => m_panel;

    public override void OnOpen()
    {
        Initialize();
        StartCoroutine(ToAirport());
    }

    private void Initialize()
    {
        var run = RunManager.Instance;
        float t = run != null ? run.timeSinceRunStarted : 0f;
        if (endTime != null) endTime.text = TimeSpan.FromSeconds(t).ToString(@"hh\:mm\:ss");
        var local = Character.localCharacter;
        bool dead = local != null && local.data.dead;
        if (peakBanner != null) peakBanner.SetActive(!dead);
        if (deadBanner != null) deadBanner.SetActive(dead);
    }

    private IEnumerator ToAirport()
    {
        yield return new WaitForSeconds(secondsUntilAirport);
        var over = FindAnyObjectByType<GameOverHandler>();
        if (over != null && isOpen) over.LoadAirport();
    }
}

public partial class EndScreenScoutWindow : MonoBehaviour { }

public partial class GameOverHandler : MonoBehaviourPun
{
    public void LoadAirport()
    {
        var loader = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
        loader.Load(LoadingScreen.LoadingScreenType.Plane, null, loader.LoadSceneProcess("Airport", true, true, 0f));
    }
}

public partial class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera cam;
    public Transform camOverride;
    private void Awake() { instance = this; cam = GetComponent<Camera>(); }
}

/// <summary>Keeps the camera rig behind the local climber.</summary>
public partial class MainCameraMovement : Singleton<MainCameraMovement>
{
    private void LateUpdate()
    {
        var local = Character.localCharacter;
        if (local != null) transform.position = local.Center + new Vector3(0f, 1f, -4f);
    }
}

public partial class PersistentPlayerDataService
{
    private readonly Dictionary<int, PersistentPlayerData> players = new Dictionary<int, PersistentPlayerData>();

    public PersistentPlayerData GetPlayerData(Photon.Realtime.Player player)
    {
        if (!players.TryGetValue(player.ActorNumber, out var d)) players[player.ActorNumber] = d = new PersistentPlayerData();
        return d;
    }
}

public partial class PersistentPlayerData { public CharacterCustomizationData customizationData = new CharacterCustomizationData(); }

public partial class CharacterCustomizationData
{
    public int currentSkin, currentAccessory, currentEyes, currentMouth, currentOutfit, currentHat, currentSash, currentMedal;
}

/// <summary>The airport's check-in: the boarding pass picks the ascent, the kiosk flies to the island.</summary>
public partial class BoardingPass : MenuWindow
{
    public AirportCheckInKiosk kiosk;
    public Button incrementAscentButton, decrementAscentButton, customRunButton, customOptionsButton, startGameButton;
    public TMP_Text ascentTitle, ascentDesc;
    public GameObject m_panel;
    public int ascentIndex;
    public override bool openOnStart => false;
    public override GameObject panel => m_panel;

    public override void Start()
    {
        base.Start();
        incrementAscentButton.onClick.AddListener(IncrementAscent);
        decrementAscentButton.onClick.AddListener(DecrementAscent);
        customRunButton.onClick.AddListener(ToggleCustom);
        customOptionsButton.onClick.AddListener(OpenCustom);
        startGameButton.onClick.AddListener(StartGame);
    }

    public override void OnOpen() => UpdateAscent();

    public void IncrementAscent() { ascentIndex = Mathf.Min(ascentIndex + 1, 8); UpdateAscent(); }
    public void DecrementAscent() { ascentIndex = Mathf.Max(ascentIndex - 1, -1); UpdateAscent(); }
    public void ToggleCustom() { RunSettings.IsCustomRun = !RunSettings.IsCustomRun; UpdateAscent(); }
    public void OpenCustom() { RunSettings.IsCustomRun = true; UpdateAscent(); }

    private void UpdateAscent()
    {
        if (ascentTitle != null) ascentTitle.text = RunSettings.IsCustomRun ? "CUSTOM RUN" : ascentIndex <= 0 ? "PEAK" : "ASCENT " + ascentIndex;
        if (ascentDesc != null) ascentDesc.text = ascentIndex <= 0 ? "The mountain as it is." : $"Ascent {ascentIndex}: every ascent below it, and harder.";
    }

    public void StartGame()
    {
        Close();
        if (kiosk != null) kiosk.StartGame(ascentIndex);
    }
}

public partial class AirportCheckInKiosk : MonoBehaviourPun
{
    public BoardingPass boardingPass;

    public void Interact() { if (boardingPass != null) boardingPass.Open(); }

    private void Update()
    {
        var local = Character.localCharacter;
        if (local != null && local.input.interactWasPressed && Vector3.Distance(local.transform.position, transform.position) < 5f) Interact();
    }

    /// <summary>Flies the room to today's island at the given ascent.</summary>
    public void StartGame(int ascent)
    {
        Ascents.currentAscent = ascent;
        var next = GameHandler.GetService<NextLevelService>();
        var baker = SingletonAsset<MapBaker>.Instance;
        string scene = baker != null ? baker.GetLevel(next.NextLevelIndexOrFallback + NextLevelService.debugLevelIndexOffset) : "Level_0";
        var loader = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
        loader.Load(LoadingScreen.LoadingScreenType.Plane, null, loader.LoadSceneProcess(scene, true, true, 0f));
    }
}
