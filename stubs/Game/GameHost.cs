// Stand-in for the game's side of the host: installs the game's assets and scenes, and plays the player's and the game's moves.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace Stubs
{
    public static class GameHost
    {
        private static readonly (string name, LootData.SpawnPool pools, Rarity rarity, Item.ItemTags tags)[] Items =
        {
            ("Airplane Food", LootData.SpawnPool.Luggage, Rarity.Common, Item.ItemTags.Food),
            ("Rope Spool", LootData.SpawnPool.Beach | LootData.SpawnPool.Alpine, Rarity.Uncommon, Item.ItemTags.Climbing),
            ("ClimbingSpike", LootData.SpawnPool.Alpine, Rarity.Uncommon, Item.ItemTags.Climbing),
            ("Backpack", LootData.SpawnPool.Luggage, Rarity.Rare, Item.ItemTags.None),
            ("Balloon Bunch", LootData.SpawnPool.Tropics, Rarity.Rare, Item.ItemTags.None),
            ("Bandages", LootData.SpawnPool.Beach | LootData.SpawnPool.Tropics, Rarity.Common, Item.ItemTags.None),
            ("Energy Drink", LootData.SpawnPool.Luggage, Rarity.Uncommon, Item.ItemTags.Food),
            ("Magic Bean", LootData.SpawnPool.Tropics, Rarity.Epic, Item.ItemTags.Mystical),
        };

        /// <summary>The game's loaded assets; held here as the game holds them, so they stay loaded.</summary>
        private static readonly List<UnityEngine.Object> Assets = new List<UnityEngine.Object>();

        /// <summary>The game's assets (items, the map list), its texts, and the scene builder.</summary>
        public static void Install()
        {
            // Set again on every call, so the scene builder stays in place even when the early
            // return below skips the rest.
            SceneManager.HostSceneBuilder = GameScenes.Build;
            // Everything after this line runs only while no MapBaker instance is found, so the
            // assets, prefabs and texts are not built twice.
            if (SingletonAsset<MapBaker>.Instance != null) return;
            // The game's classes live in Assembly-CSharp; the plug-in looks MapBaker up there by name.
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
                new AssemblyName(e.Name).Name == "Assembly-CSharp" ? typeof(MapBaker).Assembly : null;
            foreach (var pair in GameScenes.Texts) LocalizedText.Texts[pair.Key] = pair.Value;

            var baker = ScriptableObject.CreateInstance<MapBaker>();
            baker.name = "MapBaker";
            baker.ScenePaths = new string[10];
            for (int i = 0; i < baker.ScenePaths.Length; i++) baker.ScenePaths[i] = $"Assets/8_SCENES/Generated/Level_{i}.unity";
            baker.BiomeIDs = new[] { "STAV", "SRMV", "STMV", "SRAV", "STAV", "SSMV", "SRAV", "STMV", "SRMV", "SSAV" };

            var prefabs = new GameObject("Prefabs");
            UnityEngine.Object.DontDestroyOnLoad(prefabs);
            // The holder is inactive and kept across scene loads, so the item templates under it
            // stay dormant and are not lost when a level loads.
            prefabs.SetActive(false);
            // The cast throws if PhotonNetwork.PrefabPool is another kind of pool; adding each
            // object to the ResourceCache lets PhotonNetwork.Instantiate find it by name.
            var pool = (DefaultPool)PhotonNetwork.PrefabPool;
            GameObject Prefab(string name)
            {
                var go = new GameObject(name);
                go.transform.SetParent(prefabs.transform, false);
                go.AddComponent<PhotonView>();
                pool.ResourceCache[name] = go;
                return go;
            }
            var db = ScriptableObject.CreateInstance<ItemDatabase>();
            db.name = "ItemDatabase";
            Assets.Add(baker);
            Assets.Add(db);
            for (int i = 0; i < Items.Length; i++)
            {
                var (name, pools, rarity, tags) = Items[i];
                var go = Prefab(name);
                go.AddComponent<MeshRenderer>();
                var item = go.AddComponent<Item>();
                // IDs follow the order of Items, 0 to 7, and ItemDatabase.Add keys itemLookup by
                // them.
                item.itemID = (ushort)i;
                item.itemTags = tags;
                item.UIData.itemName = name.ToUpperInvariant();
                var loot = go.AddComponent<LootData>();
                loot.spawnLocations = pools;
                loot.Rarity = rarity;
                // The hammered spike is a prefab in the pool but never added to the database, so
                // Spawner never picks it.
                if (name == "ClimbingSpike") go.AddComponent<ClimbingSpikeComponent>().hammeredVersionPrefab = Prefab("ClimbingSpikeHammered").AddComponent<Item>().gameObject;
                db.Add(item);
            }
            Prefab("Tornado").AddComponent<Tornado>();
            // This comes last because RunSettings.Init goes on to read the item database to add
            // one Item_ setting per item.
            RunSettings.Init();
        }

        private static Character Local(out string error)
        {
            var c = Character.localCharacter;
            error = c == null ? "no local character in scene " + SceneManager.GetActiveScene().name : null;
            return c;
        }

        /// <summary>The local climber walks (or climbs) to the point.</summary>
        public static string Move(float x, float y, float z)
        {
            var c = Local(out string error);
            if (c == null) return error;
            // The player walks by holding forward: that press is the input the game (and a waiting clock) sees.
            Input.HostPress(KeyCode.W);
            c.refs.movement.target = new Vector3(x, y, z);
            return $"moving from {c.transform.position} to {new Vector3(x, y, z)}";
        }

        /// <summary>Lights the campfire that ends the current segment.</summary>
        public static string Campfire()
        {
            var map = MapHandler.Instance;
            if (map == null) return "no map in scene " + SceneManager.GetActiveScene().name;
            var segment = map.segments[map.currentSegment];
            var fire = segment.segmentCampfire != null ? segment.segmentCampfire.GetComponent<Campfire>() : null;
            if (fire == null) return $"segment {map.GetCurrentSegment()} has no campfire";
            fire.photonView.RPC("Light_Rpc", RpcTarget.All);
            return $"campfire lit, segment now {map.GetCurrentSegment()}";
        }

        public static string Die()
        {
            var c = Local(out string error);
            if (c == null) return error;
            // A fatal blow: the game asks for a checkpoint first, then the climber dies.
            if (!c.TryCheckpoint()) c.Die();
            return c.data.dead ? "the local character died" : "the death was caught";
        }

        public static string PassOut()
        {
            var c = Local(out string error);
            if (c == null) return error;
            c.PassOut();
            return c.data.passedOut ? "the local character passed out" : "the local character did not pass out";
        }

        /// <summary>Climbs onto the peak; the game's end sequence checks it and ends the run.</summary>
        public static string Summit()
        {
            var c = Local(out string error);
            var map = MapHandler.Instance;
            var peak = Singleton<PeakHandler>.Instance != null ? Singleton<PeakHandler>.Instance.GetComponent<PeakSequence>() : null;
            if (c == null) return error;
            if (map == null || peak == null) return "no peak in scene " + SceneManager.GetActiveScene().name;
            // Below Tomb the map is first moved to Tomb, because CheckGameComplete returns without
            // ending the game before that segment.
            string skipped = map.GetCurrentSegment() < Segment.Tomb ? $" (from segment {map.GetCurrentSegment()})" : string.Empty;
            if (skipped.Length > 0) map.JumpToSegmentLogic(Segment.Tomb);
            c.refs.movement.target = null;
            c.transform.position = GameScenes.PeakPoint;
            peak.CheckGameComplete();
            var gui = GUIManager.instance;
            return "summit reached" + skipped + (gui != null && gui.endScreen != null && gui.endScreen.isOpen ? ", end screen open" : ", game not ended");
        }
    }
}
