// Stand-in for the game's items: Item, ItemDatabase, loot data, slots and their data, the item spawners, ropes, vines and balloons.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public partial class Item : MonoBehaviourPun
{
    [Flags] public enum ItemTags { None = 0, Food = 1, Climbing = 2, Mystical = 4 }
    public ushort itemID;
    public bool rightHandOnly;
    public Vector3 defaultPos;
    public ItemTags itemTags;
    public ItemUIData UIData = new ItemUIData();

    public string GetName() => UIData != null && !string.IsNullOrEmpty(UIData.itemName) ? UIData.itemName : name;
}

[Serializable]
public partial class ItemUIData
{
    public string itemName;
}

public partial class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new List<Item>();
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public void Add(Item item)
    {
        Objects.Add(item);
        itemLookup[item.itemID] = item;
    }
}

public enum Rarity { Common, Uncommon, Rare, Epic, Legendary, Mythic }

public partial class LootData : MonoBehaviour
{
    [Flags] public enum SpawnPool { None = 0, Beach = 1, Tropics = 2, Alpine = 4, Caldera = 8, Luggage = 16 }
    public Rarity Rarity;
    public SpawnPool spawnLocations;
}

public enum DataEntryKey { ItemUses, Fuel, BackpackData }
public abstract partial class DataEntryValue { }
public partial class FloatItemData : DataEntryValue { public float Value; }
public partial class BackpackData : DataEntryValue { public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2), new ItemSlot(3) }; }

public partial class ItemInstanceData
{
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out var v) ? v as T : null;
        return value != null;
    }
}

public partial class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;
    public ItemSlot(byte slotID) { itemSlotID = slotID; }
    public bool IsEmpty() => prefab == null;
}

public partial class BackpackSlot : ItemSlot
{
    public enum BackpackType { None, Backpack, Jetpack }
    public BackpackType backpackType;
    public BackpackSlot(byte slotID) : base(slotID) { }
}

/// <summary>Spawns items from the database at its spawn spots when the level starts.</summary>
public partial class Spawner : MonoBehaviourPun
{
    /// <summary>The level has started: the master spawns the items.</summary>
    protected virtual void Start()
    {
        if (PhotonNetwork.IsMasterClient) TrySpawnItems();
    }

    public List<PhotonView> TrySpawnItems() => SpawnItems(GetSpawnSpots());

    public virtual List<Transform> GetSpawnSpots()
    {
        var spots = new List<Transform>();
        foreach (Transform t in transform) spots.Add(t);
        if (spots.Count == 0) spots.Add(transform);
        return spots;
    }

    public virtual List<PhotonView> SpawnItems(List<Transform> spawnSpots) => Spawn(spawnSpots);

    /// <summary>One item per spot, picked by Util's random from the items the run allows.</summary>
    protected List<PhotonView> Spawn(List<Transform> spots)
    {
        var views = new List<PhotonView>();
        var db = SingletonAsset<ItemDatabase>.Instance;
        if (db == null) return views;
        var pool = db.Objects.FindAll(i => RunSettings.IsItemEnabled(i.name));
        foreach (var spot in spots)
        {
            if (pool.Count == 0) break;
            // Items are picked uniformly at random from the enabled pool through Util.r, so a
            // spawner with several spots can place the same item more than once.
            var go = PhotonNetwork.Instantiate(pool[Util.r.Next(pool.Count)].name, spot.position, spot.rotation);
            var view = go != null ? go.GetComponent<PhotonView>() : null;
            if (view != null) views.Add(view);
        }
        return views;
    }
}

public partial class GroundPlaceSpawner : Spawner
{
    /// <summary>
    /// This override and the two below do the same as the base class in this stub; ground placement
    /// and berry picking use the same spawn path.
    /// </summary>
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots) => Spawn(spawnSpots);
}

public partial class BerryBush : Spawner
{
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots) => Spawn(spawnSpots);
}

public partial class BerryVine : Spawner
{
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots) => Spawn(spawnSpots);
}

public partial class RopeBoneVisualizer : MonoBehaviour
{
    public GameObject boneRoot;
    public Renderer meshRenderer;
}

public partial class Rope : MonoBehaviourPun
{
    public enum ATTACHMENT { unattached, inSpool, anchored }
    public ATTACHMENT attachmenState;
    public RopeBoneVisualizer ropeBoneVisualizer;
}

public partial class RopeAnchor : MonoBehaviourPun
{
    public bool isGhost;
    public GameObject ghostPart, normalPart;
}

public partial class JungleVine : MonoBehaviourPun
{
    public float meshLength = 40f;
    public Vector3 pointA, pointB, midPoint;
    public float hangHeight;

    [PunRPC]
    public void ForceBuildVine_RPC(Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        pointA = from;
        pointB = to;
        hangHeight = hang;
        midPoint = mid;
        transform.position = from;
    }
}

public partial class MagicBeanVine : MonoBehaviourPun
{
    public Transform vineOriginTransform;
}

public partial class TiedBalloon : MonoBehaviourPun
{
    public int colorIndex;
    public Rigidbody rb;
    public LineRenderer lr;
    public Renderer balloonRenderer;

    public void Pop()
    {
        // Only the owner removes a networked balloon for everyone; on other clients this stub
        // destroys just the local object.
        if (photonView != null && photonView.IsMine) PhotonNetwork.Destroy(gameObject); else Destroy(gameObject);
    }
}

public static partial class Util
{
    public static System.Random r = new System.Random();
}

public static partial class HelperFunctions
{
    public static float FlatDistance(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

public static partial class GameUtils
{
    /// <summary>The speed the game means to run at: the game never slows or speeds its time, so always normal.</summary>
    public static float GetTimeScale() => 1f;
}
