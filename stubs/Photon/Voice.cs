// Stand-in for Photon Voice (Photon.Voice, Photon.Voice.Unity, Photon.Voice.PUN): a voice client that follows the PUN room into "<room>_voice_".
using System;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using UnityEngine;

namespace Photon.Voice
{
    public class LoadBalancingTransport : LoadBalancingClient { }
}

namespace Photon.Voice.Unity
{
    public class Speaker : MonoBehaviour
    {
        public Action<Speaker> OnRemoteVoiceRemoveAction;
    }

    public class VoiceConnection : MonoBehaviour
    {
        public LoadBalancingTransport Client { get; } = new LoadBalancingTransport();
        public AppSettings Settings = new AppSettings();

        /// <summary>Connects to the master server of the settings' fixed region.</summary>
        public bool ConnectUsingSettings(AppSettings overwriteSettings = null)
        {
            return Client.ConnectToRegionMaster((overwriteSettings ?? Settings).FixedRegion);
        }

        /// <summary>Makes the speaker that plays a remote player's voice.</summary>
        protected virtual Speaker SimpleSpeakerFactory(int playerId, byte voiceId, object userData)
        {
            GameObject go = new GameObject($"Speaker p{playerId} v{voiceId}");
            return go.AddComponent<Speaker>();
        }
    }
}

namespace Photon.Voice.PUN
{
    /// <summary>
    /// Joins the voice room of the PUN room ("room name" + "_voice_") in PUN's region when PUN joins a
    /// room, rejoins it after a voice-room leave, and disconnects when PUN leaves. RaceVoicePatches
    /// hook GetVoiceRoomName (the room name), ConnectUsingSettings (overwriteSettings.FixedRegion) and
    /// SimpleSpeakerFactory (the speaker of a remote voice).
    /// </summary>
    public class PunVoiceClient : VoiceConnection, IMatchmakingCallbacks
    {
        public const string VoiceRoomNameSuffix = "_voice_";
        public bool AutoConnectAndJoin = true;
        public bool AutoLeaveAndDisconnect = true;
        private static PunVoiceClient _instance;

        public static PunVoiceClient Instance
        {
            get
            {
                if (_instance == null) _instance = FindAnyObjectByType<PunVoiceClient>();
                if (_instance == null)
                {
                    GameObject go = new GameObject("[PunVoiceClient]");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<PunVoiceClient>();
                }
                return _instance;
            }
        }

        private void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        private void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        private void Update()
        {
            // Back on the master server after leaving a voice room: join the room again.
            if (AutoConnectAndJoin && PhotonNetwork.InRoom && Client.State == ClientState.ConnectedToMasterServer)
                ConnectAndJoinRoom();
        }

        /// <summary>Connects (in PUN's region) if needed and joins the voice room; false while PUN is in no room.</summary>
        public bool ConnectAndJoinRoom()
        {
            if (!PhotonNetwork.InRoom) return false;
            if (Client.State == ClientState.PeerCreated || Client.State == ClientState.Disconnected)
            {
                Settings.FixedRegion = PhotonNetwork.CloudRegion;
                if (!ConnectUsingSettings(Settings)) return false;
            }
            return Client.OpJoinOrCreateRoom(new EnterRoomParams { RoomName = GetVoiceRoomName() });
        }

        private string GetVoiceRoomName()
        {
            return PhotonNetwork.CurrentRoom.Name + VoiceRoomNameSuffix;
        }

        public void OnJoinedRoom()
        {
            if (AutoConnectAndJoin) ConnectAndJoinRoom();
        }

        public void OnLeftRoom()
        {
            if (AutoLeaveAndDisconnect) Client.Disconnect();
        }

        public void OnFriendListUpdate(System.Collections.Generic.List<FriendInfo> friendList) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }
    }
}
