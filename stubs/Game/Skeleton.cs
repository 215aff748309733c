// temporary skeleton
using System;
using System.Collections.Generic;
using UnityEngine;
public partial class Character : MonoBehaviour { public partial class CharacterRefs {} }
public partial class CharacterData : MonoBehaviour {}
public partial class CharacterInput : MonoBehaviour {}
public partial class CharacterItems : MonoBehaviour {}
public partial class CharacterAfflictions : MonoBehaviour {}
public partial class CharacterMovement : MonoBehaviour {}
public partial class CharacterBalloons : MonoBehaviour {}
public partial class CharacterRagdoll : MonoBehaviour {}
public partial class Player : MonoBehaviour {}
public partial class BackpackSlot {}
public partial class Item : MonoBehaviour {}
public partial class ItemDatabase : ScriptableObject {}
public partial class LootData : MonoBehaviour {}
public partial class Spawner : MonoBehaviour {}
public partial class GroundPlaceSpawner : MonoBehaviour {}
public partial class BerryBush : Spawner {}
public partial class BerryVine : Spawner {}
public partial class MapHandler : MonoBehaviour {}
public enum Segment { Beach, Tropics, Alpine, Caldera, TheKiln, Peak, Tomb, Nadir }
public partial class Biome : MonoBehaviour {}
public partial class MapBaker : ScriptableObject {}
public partial class NextLevelService {}
public partial class MountainProgressHandler : MonoBehaviour {}
public partial class RunManager : MonoBehaviour {}
public static partial class RunSettings {}
public static partial class Ascents {}
public partial class Campfire : MonoBehaviour {}
public partial class PeakSequence : MonoBehaviour {}
public partial class PeakHandler : MonoBehaviour {}
public partial class TempleConfig : MonoBehaviour {}
public partial class JungleVine : MonoBehaviour {}
public partial class Rope : MonoBehaviour {}
public partial class RopeAnchor : MonoBehaviour {}
public partial class MagicBeanVine : MonoBehaviour {}
public partial class TiedBalloon : MonoBehaviour {}
public partial class WindChillZone : MonoBehaviour {}
public partial class TornadoSpawner : MonoBehaviour {}
public partial class Tornado : MonoBehaviour {}
public partial class DayNightManager : MonoBehaviour {}
public partial class Fog : MonoBehaviour {}
public partial class FogSphere : MonoBehaviour {}
public partial class LavaRising : MonoBehaviour {}
public partial class AmbienceManager : MonoBehaviour {}
public partial class MainMenuMainPage : MonoBehaviour {}
public partial class MainMenuPageHandler : MonoBehaviour {}
public partial class NextLevelUI : MonoBehaviour {}
public partial class DevMessageUI : MonoBehaviour {}
public partial class BoardingPass : MonoBehaviour {}
public partial class AirportCheckInKiosk : MonoBehaviour {}
public partial class SteamLobbyHandler {}
public partial class ConnectionService {}
public partial class HostState {}
public partial class LoadingScreenHandler : MonoBehaviour {}
public partial class LoadingScreen { public enum LoadingScreenType { Basic, Plane } }
public partial class GUIManager : MonoBehaviour {}
public partial class MenuWindow : MonoBehaviour {}
public partial class LocalizedText : MonoBehaviour {}
public partial class EndScreen : MonoBehaviour {}
public partial class EndScreenScoutWindow : MonoBehaviour {}
public partial class GameOverHandler : MonoBehaviour {}
public partial class CursorHandler : MonoBehaviour {}
public partial class PlayerName : MonoBehaviour {}
public partial class UIPlayerNames : MonoBehaviour {}
public partial class MainCamera : MonoBehaviour {}
public partial class MainCameraMovement : MonoBehaviour {}
public static partial class GameHandler {}
public partial class Customization : MonoBehaviour {}
public static partial class Util {}
public static partial class HelperFunctions {}
public static partial class GameUtils {}
public partial class VoiceObscuranceFilter : MonoBehaviour {}
public partial class PersistentPlayerDataService {}
public partial class BadgeData {}
namespace Peak { public partial class VoidBiome : MonoBehaviour {} public partial class ForceFogShaderHeight : MonoBehaviour {} }
namespace Peak.Afflictions { public partial class Affliction {} public partial class Affliction_FasterBoi : Affliction {} }
