// Stand-in for the game's player list work on the server (ZNet): the list built from the host and
// the ready peers with names unique on the server, the world's player history and the recent
// players, the list and the history sent to peers; a client keeps the history it is sent. Also the
// host's player profile (Game), a peer's crossplay id (ZNetPeer) and the PlayFab manager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public partial class ZNet
{
    /// <summary>The local player's character.</summary>
    public ZDOID m_characterID = ZDOID.None;
    /// <summary>Whether the host shares its position with the other players.</summary>
    public bool m_publicReferencePosition;
    public Vector3 m_referencePosition = Vector3.zero;
    /// <summary>The players met in this session, the local one aside.</summary>
    public List<PlatformUserID> m_recentPlayers = new List<PlatformUserID>();
    /// <summary>Set when the world's player history changed and is yet to go out.</summary>
    public bool m_historicalPlayerListUpdated;
    public static event Action<IReadOnlyList<CrossNetworkUserInfo>> HistoricalPlayerListSent;

    float m_playerListTimer;
    byte[] m_sentPlayerList;

    // Every second the list is brought up to date and sent; a changed history goes out the next frame.
    void SendPlayerLists(float dt)
    {
        m_playerListTimer += dt;
        if (m_playerListTimer >= 1f)
        {
            m_playerListTimer = 0f;
            SendPlayerList();
        }
        if (m_historicalPlayerListUpdated)
        {
            m_historicalPlayerListUpdated = false;
            SendHistoricalPlayerList();
        }
    }

    // The host first (a headless server has none), then every ready peer; each gets its name as
    // the server shows it, and the history is brought up to date.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerList()
    {
        m_players.Clear();
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            LocalUser me = PlatformManager.DistributionPlatform.LocalUser;
            PlayerInfo host = new PlayerInfo { m_name = Game.instance.GetPlayerProfile().GetName(), m_characterID = m_characterID };
            host.m_userInfo.m_id = me.PlatformUserID;
            host.m_userInfo.m_displayName = me.DisplayName;
            host.m_userInfo.m_playfabId = PlayFabManager.instance != null ? PlayFabManager.instance.PlayFabUniqueId : string.Empty;
            host.m_publicPosition = m_publicReferencePosition;
            if (host.m_publicPosition) host.m_position = m_referencePosition;
            m_players.Add(host);
        }
        foreach (ZNetPeer peer in m_peers.Where(p => p.IsReady()))
        {
            PlayerInfo row = new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID };
            row.m_userInfo.m_id = PeerId(peer);
            row.m_userInfo.m_displayName = peer.m_serverSyncedPlayerData.TryGetValue("platformDisplayName", out string shown) ? shown : "";
            row.m_userInfo.m_playfabId = peer.m_playfabId;
            row.m_publicPosition = peer.m_publicRefPos;
            if (row.m_publicPosition) row.m_position = peer.m_refPos;
            m_players.Add(row);
        }
        for (int i = 0; i < m_players.Count; i++)
        {
            PlayerInfo row = m_players[i];
            row.m_userInfo.m_serverAssignedDisplayName = GetUniqueDisplayName(row.m_userInfo);
            m_players[i] = row;
        }
        UpdatePlayerHistory();
    }

    // A Steam peer is named by its SteamID, a crossplay peer by its whole platform id.
    PlatformUserID PeerId(ZNetPeer peer)
    {
        switch (m_onlineBackend)
        {
            case OnlineBackendType.Steamworks: return new PlatformUserID(m_steamPlatform, peer.m_socket.GetHostName());
            case OnlineBackendType.PlayFab: return new PlatformUserID(peer.m_socket.GetHostName());
            default: return PlatformUserID.None;
        }
    }

    // The name bare while one player in the history (else among those online) holds it; with more,
    // "Name#k" for the k-th of them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetUniqueDisplayName(CrossNetworkUserInfo userInfo)
    {
        bool found = false;
        int position = 1, matching = 0;
        CheckForMatches(userInfo, m_world.m_playerHistory.Select(h => (h.m_id, h.m_displayName)), ref found, ref position, ref matching);
        if (!found)
            CheckForMatches(userInfo, m_players.Select(p => (p.m_userInfo.m_id, p.m_userInfo.m_displayName)), ref found, ref position, ref matching);
        if (!found) ZLog.LogError("Couldn't find matching ID to user " + userInfo + " in player history!");
        return matching <= 1 ? userInfo.m_displayName : userInfo.m_displayName + "#" + position;
    }

    // Counts the players under the user's name, and the user's place among them.
    void CheckForMatches(CrossNetworkUserInfo userInfo, IEnumerable<(PlatformUserID, string)> players, ref bool found, ref int position, ref int matching)
    {
        foreach ((PlatformUserID id, string name) in players)
        {
            if (name != userInfo.m_displayName) continue;
            matching++;
            if (found) continue;
            if (id == userInfo.m_id) found = true;
            else position++;
        }
    }

    // Players not met before join the recent players (and the platform's); the world's history
    // gains new players and keeps each one's latest details.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerHistory()
    {
        List<CrossNetworkUserInfo> history = m_world.m_playerHistory;
        PlatformUserID local = PlatformManager.DistributionPlatform.LocalUser?.PlatformUserID ?? PlatformUserID.None;
        List<PlatformUserID> met = new List<PlatformUserID>();
        foreach (PlayerInfo player in m_players)
        {
            CrossNetworkUserInfo user = player.m_userInfo;
            if (!m_recentPlayers.Contains(user.m_id) && user.m_id != local)
            {
                m_recentPlayers.Add(user.m_id);
                met.Add(user.m_id);
            }
            int at = history.FindIndex(h => h.m_id == user.m_id);
            if (at < 0) history.Add(user);
            else if (history[at] != user) history[at] = user;
            else continue;
            m_historicalPlayerListUpdated = true;
        }
        if (met.Count > 0) PlatformManager.DistributionPlatform.MatchmakingProvider?.AddRecentPlayers(met.ToArray());
    }

    // The list goes to the ready peers whenever it changed since it last went out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPlayerList()
    {
        UpdatePlayerList();
        ZPackage pkg = new ZPackage();
        pkg.Write(m_players.Count);
        foreach (PlayerInfo player in m_players)
        {
            pkg.Write(player.m_name);
            pkg.Write(player.m_characterID);
            WriteUser(pkg, player.m_userInfo);
            pkg.Write(player.m_publicPosition);
            if (player.m_publicPosition) pkg.Write(player.m_position);
        }
        byte[] list = pkg.GetArray();
        if (m_sentPlayerList != null && list.SequenceEqual(m_sentPlayerList)) return;
        m_sentPlayerList = list;
        foreach (ZNetPeer peer in m_peers.Where(p => p.IsReady())) peer.m_rpc.Invoke("PlayerList", pkg);
    }

    // The whole history, every entry in full, to every ready peer; then those listening hear of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendHistoricalPlayerList()
    {
        UpdatePlayerHistory();
        List<CrossNetworkUserInfo> history = m_world.m_playerHistory;
        ZPackage pkg = new ZPackage();
        pkg.Write(history.Count);
        foreach (CrossNetworkUserInfo user in history) WriteUser(pkg, user);
        foreach (ZNetPeer peer in m_peers.Where(p => p.IsReady())) peer.m_rpc.Invoke("HistoricalPlayerList", pkg);
        HistoricalPlayerListSent?.Invoke(history);
    }

    static void WriteUser(ZPackage pkg, CrossNetworkUserInfo user)
    {
        pkg.Write(user.m_id.ToString());
        pkg.Write(user.m_displayName ?? string.Empty);
        pkg.Write(user.m_serverAssignedDisplayName ?? string.Empty);
        pkg.Write(user.m_playfabId ?? string.Empty);
    }

    // A client keeps the server's history as it was sent.
    void RPC_HistoricalPlayerList(ZRpc rpc, ZPackage pkg)
    {
        List<CrossNetworkUserInfo> history = new List<CrossNetworkUserInfo>();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            PlatformUserID.TryParse(pkg.ReadString(), out PlatformUserID id);
            history.Add(new CrossNetworkUserInfo { m_id = id, m_displayName = pkg.ReadString(), m_serverAssignedDisplayName = pkg.ReadString(), m_playfabId = pkg.ReadString() });
        }
        m_world.m_playerHistory = history;
    }

    // A peer's data for the server to keep (its platform display name and the like), as key and value pairs.
    void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        for (int n = pkg.ReadInt(); n > 0; n--) peer.m_serverSyncedPlayerData[pkg.ReadString()] = pkg.ReadString();
    }
}

public partial class ZNetPeer
{
    /// <summary>The peer's crossplay (PlayFab) id, empty without one.</summary>
    public string m_playfabId = string.Empty;
}

public class PlayerProfile
{
    public string m_playerName = string.Empty;
    public string GetName() => m_playerName;
}

public partial class Game
{
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

/// <summary>The crossplay service; there is none unless crossplay is on.</summary>
public class PlayFabManager
{
    public static PlayFabManager instance;
    public string PlayFabUniqueId { get; set; } = string.Empty;
}
