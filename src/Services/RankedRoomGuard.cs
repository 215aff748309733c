using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace RankedPeak.Services
{
    /// <summary>
    /// Schliesst Raeume, in denen ein gewerteter Lauf, ein Zuschauen oder ein Replay
    /// laeuft, fuer weitere Beitritte.
    ///
    /// Sperrung ueber <c>Room.IsOpen = false</c>: Photon lehnt danach neue Beitritte
    /// serverseitig ab, bestehende Spieler bleiben drin.
    /// </summary>
    public static class RankedRoomGuard
    {
        /// <summary>
        /// Non-null once registered. This makes Install idempotent.
        /// </summary>
        private static Callbacks _callbacks;

        /// <summary>Haengt sich einmalig in den Rueckrufkanal des PUN-Clients ein.</summary>
        public static void Install()
        {
            if (_callbacks != null)
            {
                return;
            }

            _callbacks = new Callbacks();
            PhotonNetwork.AddCallbackTarget(_callbacks);
            RankedLog.Info("[RoomGuard] Bereit - gewertete Raeume werden nach dem Betreten geschlossen.");
        }

        /// <summary>
        /// Schliesst den aktuellen Raum, sofern der Lauf beobachtet wird und dieser
        /// Client der Host eines offenen Online-Raums ist.
        /// </summary>
        private static void CloseIfRanked(string reason)
        {
            try
            {
                // Acts only during a ranked run, spectating or a replay; other rooms stay open.
                if (!RankedRunGate.MayInterfere)
                {
                    return;
                }

                // Im Offline-Modus gibt es keine fremden Mitspieler und keinen Raum zu schliessen.
                if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                {
                    return;
                }

                Room room = PhotonNetwork.CurrentRoom;
                // A room that is already closed is left alone, so repeat callbacks neither write
                // nor log.
                if (room == null || !room.IsOpen)
                {
                    return;
                }

                // Stops new joins only. Players already inside, including a stranger who just
                // entered, are not removed.
                room.IsOpen = false;
                RankedLog.Info($"[RoomGuard] Raum geschlossen ({reason}) - weitere Beitritte lehnt Photon ab.");
            }
            catch (System.Exception ex)
            {
                RankedLog.Warning("[RoomGuard] Raum nicht schliessbar: " + ex.Message);
            }
        }

        private sealed class Callbacks : IMatchmakingCallbacks, IInRoomCallbacks
        {
            public void OnCreatedRoom()
            {
                CloseIfRanked("Raum erstellt");
            }

            public void OnJoinedRoom()
            {
                CloseIfRanked("Raum betreten");
            }

            public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
            {
                // The stranger is only logged. Closing keeps further joins out.
                if (!RankedRunGate.MayInterfere)
                {
                    return;
                }

                RankedLog.Warning(
                    $"[RoomGuard] Fremder Spieler im gewerteten Raum: '{newPlayer?.NickName}' " +
                    $"(UserId {newPlayer?.UserId ?? "-"}, Actor {newPlayer?.ActorNumber}).");
                CloseIfRanked("Fremder eingetreten");
            }

            /// <summary>
            /// Ein neuer Host schliesst den Raum erneut, falls er noch offen ist.
            /// </summary>
            public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
            {
                // The new master repeats the close, since CloseIfRanked acts only on the master
                // client.
                CloseIfRanked("neuer Host");
            }

            /// <summary>
            /// Empty bodies are required by the callback interfaces; these events need no handling.
            /// </summary>
            public void OnFriendListUpdate(List<FriendInfo> friendList) { }
            public void OnCreateRoomFailed(short returnCode, string message) { }
            public void OnJoinRoomFailed(short returnCode, string message) { }
            public void OnJoinRandomFailed(short returnCode, string message) { }
            public void OnLeftRoom() { }
            public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer) { }
            public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
            public void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, Hashtable changedProps) { }
        }
    }
}
