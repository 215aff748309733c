// Stand-in for Steamworks.NET: the signed-in user's id (from the host), lobbies with their data, and callbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>
    /// Imitates the Steamworks.NET pieces used here. The user's id comes from HostSteamId, lobbies
    /// are dictionaries keyed by a counter, and Callback&lt;T&gt;.Dispatch calls every live
    /// registration of a type synchronously.
    /// </summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public bool IsValid() => m_SteamID != 0;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID o && Equals(o);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
    }

    public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }

    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
        k_ELobbyTypeInvisible = 3
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public static class SteamUser
    {
        /// <summary>Set by the host from --steam-id.</summary>
        public static ulong HostSteamId { get; set; }

        public static CSteamID GetSteamID() => new CSteamID(HostSteamId);
    }

    /// <summary>A Steam callback registration; Dispatch hands a result to every live registration of its type.</summary>
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> Registered = new List<Callback<T>>();
        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func) { _func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            Callback<T> cb = new Callback<T>(func);
            Registered.Add(cb);
            return cb;
        }

        public void Dispose() => Registered.Remove(this);

        internal static void Dispatch(T param)
        {
            foreach (Callback<T> cb in Registered.ToArray())
                cb._func?.Invoke(param);
        }
    }

    public static class SteamFriends
    {
        /// <summary>Sets (an empty value clears) a key of the user's rich presence; nobody here reads it back.</summary>
        public static bool SetRichPresence(string pchKey, string pchValue) => !string.IsNullOrEmpty(pchKey);
    }

    public static class SteamMatchmaking
    {
        private static readonly Dictionary<ulong, Dictionary<string, string>> Lobbies = new Dictionary<ulong, Dictionary<string, string>>();
        private static ulong _nextLobby = 0x0186000000000001UL;
        private static ulong _nextCall = 1;

        /// <summary>Creates the lobby at once and calls back LobbyCreated_t with k_EResultOK and its id.</summary>
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            // Unlike Steam, which delivers the result later through SteamAPI.RunCallbacks, the
            // handlers run inside this call before the SteamAPICall_t is returned; the lobby type
            // and member limit are ignored.
            ulong id = _nextLobby++;
            Lobbies[id] = new Dictionary<string, string>();
            Callback<LobbyCreated_t>.Dispatch(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
            return new SteamAPICall_t(_nextCall++);
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (!Lobbies.TryGetValue(steamIDLobby.m_SteamID, out Dictionary<string, string> data) || pchKey == null) return false;
            data[pchKey] = pchValue ?? string.Empty;
            return true;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            return Lobbies.TryGetValue(steamIDLobby.m_SteamID, out Dictionary<string, string> data)
                && pchKey != null && data.TryGetValue(pchKey, out string v) ? v : string.Empty;
        }
    }
}
