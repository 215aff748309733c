// Stand-in for Photon PUN 2: one local player in a room of its own; RPCs run at once on the local objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    using Player = Photon.Realtime.Player;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    /// <summary>Prefabs by name: those put into ResourceCache, else Resources.Load.</summary>
    public class DefaultPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject prefab) || prefab == null)
                prefab = Resources.Load<GameObject>(prefabId);
            if (prefab == null)
            {
                Debug.LogError($"DefaultPool failed to load \"{prefabId}\".");
                return null;
            }
            return Object.Instantiate(prefab, position, rotation);
        }

        public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
    }

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static DefaultPool PrefabPool { get; } = new DefaultPool();
        public static bool OfflineMode { get; set; }
        public static bool InRoom => NetworkingClient.InRoom;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static string CloudRegion => NetworkingClient.CloudRegion;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : Array.Empty<Player>();

        public static string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        /// <summary>The region the host's session is in; the voice client follows it unless patched.</summary>
        public const string HostRegion = "eu";
        private static bool _installed;
        private static int _lastViewId;

        /// <summary>
        /// The host's hook: loading the Airport or a Level_* scene puts the local player into a room
        /// of its own (joined once, kept across those scenes); loading Title leaves it.
        /// </summary>
        public static void HostInstall()
        {
            if (_installed) return;
            _installed = true;
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name == "Airport" || scene.name.StartsWith("Level_", StringComparison.Ordinal))
                {
                    if (InRoom) return;
                    NetworkingClient.ConnectToRegionMaster(HostRegion);
                    NetworkingClient.OpJoinOrCreateRoom(new EnterRoomParams { RoomName = Guid.NewGuid().ToString() });
                }
                else if (scene.name == "Title" && InRoom)
                {
                    NetworkingClient.OpLeaveRoom(false);
                }
            };
        }

        public static void AddCallbackTarget(object target) => NetworkingClient.AddCallbackTarget(target);
        public static void RemoveCallbackTarget(object target) => NetworkingClient.RemoveCallbackTarget(target);

        /// <summary>Instantiates the named prefab; its views get fresh ids owned by the local player.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = AllocateViewID(LocalPlayer.ActorNumber);
                view.OwnerActorNr = LocalPlayer.ActorNumber;
            }
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo != null) PrefabPool.Destroy(targetGo);
        }

        /// <summary>Scene views (owner 0) count from 1; a player's views from actor * 1000 + 1.</summary>
        internal static int AllocateViewID(int ownerId)
        {
            int start = Math.Max(ownerId, 0) * 1000;
            int id = Math.Max(_lastViewId, start) + 1;
            _lastViewId = id;
            return id;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private int _viewId;
        public int OwnerActorNr;

        /// <summary>A view that was never given an id is a scene view and gets one when first asked.</summary>
        public int ViewID
        {
            get
            {
                if (_viewId == 0) _viewId = PhotonNetwork.AllocateViewID(0);
                return _viewId;
            }
            set => _viewId = value;
        }

        public bool IsRoomView => OwnerActorNr == 0;
        public bool IsMine => PhotonNetwork.OfflineMode || (IsRoomView ? PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom
            : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

        public static PhotonView Find(int viewID)
        {
            return Object.FindObjectsOfType<PhotonView>(true).FirstOrDefault(v => v.ViewID == viewID);
        }

        /// <summary>
        /// Calls the [PunRPC] method of that name on every component of this object at once, as
        /// offline PUN does; only "Others" reaches nobody, since no other player is in the room.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            parameters ??= Array.Empty<object>();
            bool found = false;
            foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
            {
                MethodInfo method = FindRpc(mb.GetType(), methodName, parameters);
                if (method == null) continue;
                found = true;
                try { method.Invoke(mb, parameters); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            if (!found)
                Debug.LogError($"PhotonView with ID {ViewID} has no (non-static) method \"{methodName}\" marked with the [PunRPC](C#) attribute! Args: {string.Join(", ", parameters.Select(p => p?.GetType().Name ?? "null"))}");
        }

        private static MethodInfo FindRpc(Type type, string name, object[] args)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || !m.IsDefined(typeof(PunRPC), true)) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != args.Length) continue;
                    bool fits = true;
                    for (int i = 0; i < ps.Length && fits; i++)
                        fits = args[i] == null ? !ps[i].ParameterType.IsValueType : ps[i].ParameterType.IsInstanceOfType(args[i]);
                    if (fits) return m;
                }
            }
            return null;
        }
    }

    /// <summary>A behaviour with its object's PhotonView.</summary>
    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _pvCache;

        public PhotonView photonView
        {
            get
            {
                if (_pvCache == null) _pvCache = GetComponent<PhotonView>();
                return _pvCache;
            }
        }
    }
}
