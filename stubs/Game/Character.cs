// Stand-in for the game's climber: Character with its data, refs, input, items, afflictions, movement, balloons; Player and its slots.
using System;
using System.Collections.Generic;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

public partial class Character : MonoBehaviourPun
{
    [Serializable]
    public partial class CharacterRefs
    {
        public CharacterAfflictions afflictions;
        public CharacterMovement movement;
        public CharacterBalloons balloons;
        public CharacterItems items;
        public CharacterRagdoll ragdoll;
        public Transform animationLookTransform, hip;
        public Animator animator;
    }

    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();
    public CharacterData data;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input;
    public Player player;
    public PhotonView view;
    public PlayerGhost Ghost;
    public bool infiniteStam, statusesLocked, isZombie, isScoutmaster, warping;

    public bool IsLocal => view == null || view.IsMine;
    public Vector3 Center => refs.hip != null ? refs.hip.position : transform.position + Vector3.up;

    private void Awake()
    {
        view = GetComponent<PhotonView>();
        AllCharacters.Add(this);
        if (localCharacter == null) localCharacter = this;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    private void Update()
    {
        if (IsLocal && input != null) input.Sample(!MenuWindow.AllActiveWindows.Exists(w => w != null && w.blocksPlayerInput));
        if (IsLocal) HandlePassedOut();
    }

    public Bodypart GetBodypart(BodypartType type)
    {
        foreach (var part in GetComponentsInChildren<Bodypart>(true)) if (part.partType == type) return part;
        return null;
    }

    public Vector3 GetCameraPos(float forwardOffset)
    {
        var head = GetBodypart(BodypartType.Head);
        Transform t = head != null ? head.transform : transform;
        return t.position + t.forward * forwardOffset;
    }

    public void WarpPlayer(Vector3 position, bool poof)
    {
        warping = true;
        // The poof argument is ignored in this stub; the warp only moves the transform so that
        // Center lands on the given position and clears any movement target.
        transform.position = position - (Center - transform.position);
        if (refs.movement != null) refs.movement.target = null;
        data.groundPos = transform.position;
        warping = false;
    }

    public bool WillDoCheckpoint(out CheckpointFlag flag)
    {
        // In this stub the checkpoint check is fixed: flag is always null and the result is always
        // false, so no caller ever gets a checkpoint from it.
        flag = null;
        return false;
    }

    public void SetExtraStamina(float amount) => data.extraStamina = Mathf.Clamp01(amount);

    /// <summary>Dies: every client is told by RPC.</summary>
    public void Die()
    {
        if (data.dead) return;
        view.RPC("RPCA_Die", RpcTarget.All);
    }

    [PunRPC]
    public void RPCA_Die()
    {
        data.dead = true;
        data.passedOut = data.fullyPassedOut = false;
        data.deathTimer = 0f;
        if (refs.items != null) refs.items.EquipSlot(Optionable<byte>.None);
    }

    public void PassOut()
    {
        if (data.dead || data.passedOut) return;
        view.RPC("RPCA_PassOut", RpcTarget.All);
    }

    [PunRPC]
    public void RPCA_PassOut()
    {
        data.passedOut = true;
        data.deathTimer = 0f;
        data.lastPassedOut = Time.time;
    }

    /// <summary>Gives a revived climber its items back; here the slots keep them through death, so nothing is missing.</summary>
    [PunRPC]
    public void RegainItems(PhotonView characterView) { }

    /// <summary>The local climber reached the end: the run ends for everyone.</summary>
    public void EndGame()
    {
        var run = RunManager.Instance;
        if (run != null) run.EndGame();
    }
}

public partial class CheckpointFlag { }

public partial class CharacterData : MonoBehaviour
{
    public bool[] badgeStatus = new bool[0];
    public bool dead, passedOut, fullyPassedOut, isInvincible, isSkeleton, isGrounded = true,
        isClimbing, isRopeClimbing, isVineClimbing, isKinecmatic, isCarried, launchedByCannon, shouldPetrify;
    public float currentStamina = 1f, extraStamina, lastPassedOut, deathTimer,
        sinceGrounded, sinceClimb = 10f, sinceClimbJump = 10f, sinceJump = 10f, sinceStandOnPlayer = 10f, inWater, timeInAntigrav,
        passedOutOnTheBeach, fallSeconds, currentRagdollControll = 1f;
    public int petrifyTicks;
    public Vector3 groundPos;
    public Vector2 lookValues;
    public Rope heldRope;
    public JungleVine heldVine;
    public Item currentItem, currentStickyItem;
    public Character grabbedPlayer, grabbingPlayer;

    public float TotalStamina => currentStamina + extraStamina;
    public bool fullyConscious => !dead && !passedOut && !fullyPassedOut;

    public void SetPetrify(int ticks)
    {
        petrifyTicks = ticks;
        shouldPetrify = ticks > 0;
    }

    /// <summary>Sends the whole state to the other clients.</summary>
    public void PushAll() { }

    private void Update()
    {
        float dt = Time.deltaTime;
        passedOutOnTheBeach = Mathf.Max(0f, passedOutOnTheBeach - dt);
        sinceGrounded = isGrounded ? 0f : sinceGrounded + dt;
        sinceClimb = isClimbing ? 0f : sinceClimb + dt;
        sinceJump += dt;
        sinceStandOnPlayer += dt;
        // Passing out becomes full passing out after a fixed 3 seconds in this stub, measured from
        // lastPassedOut set by RPCA_PassOut.
        if (passedOut && !fullyPassedOut && Time.time - lastPassedOut > 3f) fullyPassedOut = true;
    }
}

public partial class CharacterInput : MonoBehaviour
{
    public float scrollInput;
    public bool sprintToggleIsPressed, interactWasPressed, interactIsPressed, selectSlotForwardWasPressed, selectSlotBackwardWasPressed,
        unselectSlotWasPressed, selectBackpackWasPressed, scrollForwardWasPressed, scrollBackwardWasPressed, scrollForwardIsPressed,
        scrollBackwardIsPressed, pauseWasPressed, pingWasPressed;

    /// <summary>Reads this frame's devices; without player control only the pause key counts.</summary>
    public void Sample(bool playerMovementActive)
    {
        bool on = playerMovementActive;
        pauseWasPressed = Input.GetKeyDown(KeyCode.Escape);
        interactWasPressed = on && Input.GetKeyDown(KeyCode.E);
        interactIsPressed = on && Input.GetKey(KeyCode.E);
        pingWasPressed = on && Input.GetMouseButtonDown(2);
        sprintToggleIsPressed = on && Input.GetKey(KeyCode.LeftShift);
        unselectSlotWasPressed = on && Input.GetKeyDown(KeyCode.Q);
        selectBackpackWasPressed = on && Input.GetKeyDown(KeyCode.Alpha4);
        scrollInput = on ? Input.mouseScrollDelta.y : 0f;
        scrollForwardWasPressed = scrollForwardIsPressed = scrollInput > 0f;
        scrollBackwardWasPressed = scrollBackwardIsPressed = scrollInput < 0f;
    }

    /// <summary>Clears the key states (interact); scrolling, slots, pause and ping are left as sampled.</summary>
    public void ResetInput()
    {
        interactWasPressed = interactIsPressed = false;
    }

    public bool HotbarKeyWasPressed(int index) => Input.GetKeyDown(KeyCode.Alpha1 + index);
    public bool HotbarKeyIsPressed(int index) => Input.GetKey(KeyCode.Alpha1 + index);
}

public partial class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web, Wet, Numb, Sticky }
    public Character character;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public List<Affliction> afflictionList = new List<Affliction>();
    public bool isStruggling, killedByDagger, m_inAirport, canGetHungry = true;

    public float statusSum
    {
        get { float s = 0f; foreach (float v in currentStatuses) s += v; return s; }
    }

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];

    public void SetStatus(STATUSTYPE type, float amount, bool pushStatus = true)
    {
        // The pushStatus argument is ignored in this stub; nothing is sent, and the only side
        // effect is a PassOut call once the sum of all statuses reaches 1.
        currentStatuses[(int)type] = Mathf.Clamp01(amount);
        if (statusSum >= 1f && character != null) character.PassOut();
    }

    public void AddStatus(STATUSTYPE type, float amount) => SetStatus(type, GetCurrentStatus(type) + amount);

    public bool HasAfflictionType(Affliction.AfflictionType type, out Affliction affliction)
    {
        affliction = afflictionList.Find(a => a.GetAfflictionType() == type);
        return affliction != null;
    }

    public void ClearAllStatus(bool applyForce = true, bool showBubble = true)
    {
        // In this stub applyForce and showBubble are ignored and only the status values are
        // zeroed; afflictionList is left as it is.
        for (int i = 0; i < currentStatuses.Length; i++) currentStatuses[i] = 0f;
    }

    public void RemoveAllThorns() => SetStatus(STATUSTYPE.Thorns, 0f);

    private void Update()
    {
        if (character == null || character.data.dead || m_inAirport || !canGetHungry || character.statusesLocked) return;
        // Hunger is the only status this stub changes over time, at 0.0005 per second times the
        // hunger multiplier, so with a multiplier of 1 it takes 2000 seconds to fill on its own.
        AddStatus(STATUSTYPE.Hunger, 0.0005f * Ascents.hungerRateMultiplier * Time.deltaTime);
    }
}

namespace Peak.Afflictions
{
    public abstract partial class Affliction
    {
        public enum AfflictionType { PoisonOverTime, InfiniteStamina, FasterBoi, AddBonusStamina, Starvation_Immunity, Reverse_Hunger, Spores, LessGravity, SuperJump, Doublejump, Chaos }
        public abstract AfflictionType GetAfflictionType();
    }

    public partial class Affliction_FasterBoi : Affliction
    {
        public float moveSpeedMod = 1f;
        public override AfflictionType GetAfflictionType() => AfflictionType.FasterBoi;
    }
}

/// <summary>Walks or climbs the climber towards a target point: grounded on the flat, climbing (and spending stamina) upwards.</summary>
public partial class CharacterMovement : MonoBehaviour
{
    public Character character;
    public Vector3? target;
    public float movementModifier = 1f, balloonFloatMultiplier, walkSpeed = 6f, climbSpeed = 3f;
    public bool hasJetpack, rocketActive, rocketLit;

    private void Update()
    {
        var data = character.data;
        if (target == null || data.dead || data.passedOut)
        {
            data.isClimbing = false;
            data.isGrounded = true;
            data.currentStamina = Mathf.MoveTowards(data.currentStamina, 1f, 0.2f * Time.deltaTime);
            return;
        }
        Vector3 to = target.Value - transform.position;
        bool climbing = to.y > 0.05f;
        float step = (climbing ? climbSpeed : walkSpeed) * movementModifier * Time.deltaTime;
        // The step is capped at the remaining distance, so the stub snaps onto the target instead
        // of overshooting it, and the target is then cleared below.
        transform.position = to.magnitude <= step ? target.Value : transform.position + to.normalized * step;
        data.isClimbing = climbing;
        data.isGrounded = !climbing;
        if (climbing) data.currentStamina = Mathf.Max(0f, data.currentStamina - 0.02f * Ascents.climbStaminaMultiplier * step);
        else data.groundPos = transform.position;
        if (transform.position == target.Value) target = null;
    }
}

public partial class CharacterBalloons : MonoBehaviour
{
    public bool _isParachuteOpen;
    public int heldBalloonCount;
    public List<TiedBalloon> tiedBalloons = new List<TiedBalloon>();
    public Material[] balloonColors = new Material[0];
}

public partial class CharacterRagdoll : MonoBehaviour
{
    public void ToggleKinematic(bool kinematic)
    {
        foreach (var rb in GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = kinematic;
    }
}

public partial class ClimbingSpikeComponent : MonoBehaviour
{
    public GameObject hammeredVersionPrefab;
}

public partial class CharacterItems : MonoBehaviourPun
{
    public Character character;
    public ClimbingSpikeComponent currentClimbingSpikeComponent;
    public Optionable<byte> currentSelectedSlot;

    public void EquipSlot(Optionable<byte> slotID)
    {
        currentSelectedSlot = slotID;
        var slots = character.player != null ? character.player.itemSlots : null;
        // Only slots 0 to 2 can be equipped by this stub's hotbar keys; an index past itemSlots
        // (such as the backpack's 3) or an empty slot leaves currentItem null.
        character.data.currentItem = slotID.IsSome && slots != null && slotID.Value < slots.Length && slots[slotID.Value].prefab != null
            ? slots[slotID.Value].prefab : null;
    }

    /// <summary>Drives the held climbing spike into the wall that was hit.</summary>
    public void HammerClimbingSpike(RaycastHit hit)
    {
        if (currentClimbingSpikeComponent == null || currentClimbingSpikeComponent.hammeredVersionPrefab == null) return;
        PhotonNetwork.Instantiate(currentClimbingSpikeComponent.hammeredVersionPrefab.name, hit.point, Quaternion.LookRotation(-hit.normal, Vector3.up));
    }

    private void Update()
    {
        if (character.input == null) return;
        for (int i = 0; i < 3; i++)
            if (character.input.HotbarKeyWasPressed(i)) EquipSlot(Optionable<byte>.Some((byte)i));
        if (character.input.unselectSlotWasPressed) EquipSlot(Optionable<byte>.None);
    }
}

public partial class Player : MonoBehaviourPun
{
    public static Player localPlayer;
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public BackpackSlot backpackSlot = new BackpackSlot(3);
    public ItemSlot tempFullSlot = new ItemSlot(250);

    private void Awake() { if (localPlayer == null) localPlayer = this; }
    private void OnDestroy() { if (localPlayer == this) localPlayer = null; }

    [PunRPC]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        var sync = IBinarySerializable.GetFromManagedArray<InventorySyncData>(data);
        var db = SingletonAsset<ItemDatabase>.Instance;
        Item Find(ushort id) => db != null && db.itemLookup.TryGetValue(id, out var item) ? item : null;
        // Slots beyond the shorter of the local array and the received list are left untouched,
        // and an id missing from the database, including ushort.MaxValue for an empty slot, gives
        // a null prefab.
        for (int i = 0; i < itemSlots.Length && i < sync.slots.Length; i++) itemSlots[i].prefab = Find(sync.slots[i]);
        backpackSlot.prefab = Find(sync.backpack);
        tempFullSlot.prefab = Find(sync.temp);
    }

    /// <summary>Leaves the room and returns to the title screen.</summary>
    public static void LeaveCurrentGame()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.NetworkingClient.OpLeaveRoom(false);
        var loader = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
        loader.Load(LoadingScreen.LoadingScreenType.Basic, null, loader.LoadSceneProcess("Title", false, false, 0f));
    }
}

/// <summary>The item ids in a player's slots, as sent between clients.</summary>
public partial class InventorySyncData : IBinarySerializable
{
    public ushort[] slots = new ushort[0];
    public ushort backpack = ushort.MaxValue, temp = ushort.MaxValue;

    public InventorySyncData() { }

    public InventorySyncData(ItemSlot[] itemSlots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        slots = Array.ConvertAll(itemSlots, Id);
        backpack = Id(backpackSlot);
        temp = Id(tempFullSlot);
    }

    private static ushort Id(ItemSlot slot) => slot != null && slot.prefab != null ? slot.prefab.itemID : ushort.MaxValue;

    public void Serialize(BinarySerializer serializer)
    {
        serializer.WriteByte((byte)slots.Length);
        foreach (ushort id in slots) serializer.WriteUShort(id);
        serializer.WriteUShort(backpack);
        serializer.WriteUShort(temp);
    }

    public void Deserialize(BinaryDeserializer deserializer)
    {
        slots = new ushort[deserializer.ReadByte()];
        for (int i = 0; i < slots.Length; i++) slots[i] = deserializer.ReadUShort();
        backpack = deserializer.ReadUShort();
        temp = deserializer.ReadUShort();
    }
}

public enum BodypartType { Hip, Torso, Head, Arm_L, Arm_R, Hand_L, Hand_R, Leg_L, Leg_R, Foot_L, Foot_R }
public partial class Bodypart : MonoBehaviour { public BodypartType partType; }
public partial class PlayerGhost : MonoBehaviourPun { }
public partial class IsLookedAt : MonoBehaviour { public Transform playerNamePos; }
public partial class HideTheBody : MonoBehaviour { public GameObject shadowCaster, shadowCasterHat; }

public partial class CharacterVoiceHandler : MonoBehaviour
{
    public UnityEngine.Audio.AudioMixer m_mixer;
    public UnityEngine.Audio.AudioMixerGroup m_mixerGroup1;
}

public partial class CustomizationRefs : MonoBehaviour
{
    public SkinnedMeshRenderer mainRenderer;
    public Renderer[] PlayerRenderers, EyeRenderers, playerHats;
    public Renderer mouthRenderer, accessoryRenderer, shorts, skirt, sashRenderer, medalRenderer,
        mainRendererShadow, skirtShadow, shortsShadow, headShadow;
    public Transform thirdEye;
    public MeshFilter hatShadowMeshFilter;
    public Material[] sashAscentMaterials;
}

/// <summary>The catalogue of looks a climber can wear.</summary>
public partial class Customization : Singleton<Customization>
{
    [Serializable] public partial class SkinOption { public Color color; }
    [Serializable] public partial class TextureOption { public Texture texture; public bool drawUnderEye, isThirdEye; }
    [Serializable] public partial class FitOption
    {
        public Mesh fitMesh;
        public Material fitMaterial, fitMaterialShoes, fitPantsMaterial, fitHatMaterial;
        public bool noPants, isSkirt, overrideHat;
        public int overrideHatIndex;
    }

    public SkinOption[] skins = new SkinOption[0];
    public TextureOption[] accessories = new TextureOption[0], eyes = new TextureOption[0], mouths = new TextureOption[0],
        sashes = new TextureOption[0], medals = new TextureOption[0];
    public FitOption[] fits = new FitOption[0];
}
