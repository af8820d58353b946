// Stand-in for Steamworks (lobby member limit and the game server's player count, kept as they
// were told) and the game's own matchmaking layer over it (ZSteamMatchmaking).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Steamworks
{
    public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }

    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static readonly CSteamID Nil = new CSteamID(0);
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => !(a == b);
        public override bool Equals(object o) => o is CSteamID c && c == this;
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public static class SteamMatchmaking
    {
        static readonly Dictionary<CSteamID, int> s_limits = new Dictionary<CSteamID, int>();

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            if (steamIDLobby == CSteamID.Nil) return false;
            s_limits[steamIDLobby] = cMaxMembers;
            return true;
        }

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => s_limits.TryGetValue(steamIDLobby, out int n) ? n : 0;
    }

    public static class SteamGameServer
    {
        static int s_maxPlayers;
        public static void SetMaxPlayerCount(int cPlayersMax) => s_maxPlayers = cPlayersMax;
        public static int GetMaxPlayerCount() => s_maxPlayers;
    }
}

/// <summary>The game's Steam matchmaking: the hosted game's lobby and the dedicated server's registration.</summary>
public class ZSteamMatchmaking
{
    public static ZSteamMatchmaking instance = new ZSteamMatchmaking();
    public Steamworks.CSteamID m_myLobby = Steamworks.CSteamID.Nil;
    public string m_registeredName;

    // Steam's answer to the game's request for a lobby.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnLobbyCreated(Steamworks.LobbyCreated_t data, bool ioError)
    {
        if (ioError || data.m_eResult != Steamworks.EResult.k_EResultOK) return;
        m_myLobby = new Steamworks.CSteamID(data.m_ulSteamIDLobby);
        Steamworks.SteamMatchmaking.SetLobbyMemberLimit(m_myLobby, 10);
    }

    /// <summary>A hosted game asks Steam for a lobby; Steam answers.</summary>
    public void CreateLobby(ulong lobbyId, bool fails = false) =>
        OnLobbyCreated(new Steamworks.LobbyCreated_t { m_eResult = fails ? Steamworks.EResult.k_EResultFail : Steamworks.EResult.k_EResultOK, m_ulSteamIDLobby = lobbyId }, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterServer(string name, bool password, string gameVersion, bool publicServer, string worldName)
    {
        m_registeredName = name;
        Steamworks.SteamGameServer.SetMaxPlayerCount(10);
    }
}
