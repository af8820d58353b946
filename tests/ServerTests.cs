/*
 * Exercises the server plug-in by changing its config entries with Run.Set under the plug-in's id
 * and checking a freshly started world through Run.World. Join adds peers whose names and ids come
 * from the current peer count, so repeated calls never reuse one. Shown reads back the texts of
 * routed ShowMessage calls. Night and InBed build a three-player night in which a vote is the
 * in-bed flag. Each test resets the settings it changes before it ends.
 */
using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using Xunit;

// The server plug-in's player cap, lobby size, night-skip vote and per-player drops.
public class ServerTests
{
    const string Guid = "highseat.server";

    static List<ZNetPeer> Join(int count, Vector3 at)
    {
        List<ZNetPeer> peers = new List<ZNetPeer>();
        // The name and id suffix are taken from the peer count before each add, so with two peers
        // already joined the next is P2 with suffix 1002, and every peer stays distinct.
        for (int i = 0; i < count; i++) peers.Add(StandIn.AddPeer("P" + ZNet.instance.m_peers.Count, "Steam_7656119000000" + (1000 + ZNet.instance.m_peers.Count), at));
        return peers;
    }

    [Fact]
    public void PlayerCapFollowsMaxPlayers()
    {
        Run.Set(Guid, "Max players", 10);
        Run.World(() => StandIn.Dedicated());
        List<ZNetPeer> peers = Join(11, Vector3.zero);
        // With a cap of 10, the tenth peer (index 9) is ready and the eleventh (index 10) is
        // refused.
        Assert.True(peers[9].IsReady());
        Assert.False(peers[10].IsReady());

        Run.Set(Guid, "Max players", 12);
        // The world is restarted after raising the cap, so peers 10 and 11 get in, the thirteenth
        // (index 12) is refused and the player count stops at 12.
        Run.World(() => StandIn.Dedicated());
        peers = Join(13, Vector3.zero);
        Assert.True(peers[10].IsReady() && peers[11].IsReady());
        Assert.False(peers[12].IsReady());
        Assert.Equal(12, ZNet.instance.GetNrOfPlayers());
        Run.Set(Guid, "Max players", 10);
    }

    [Fact]
    public void LobbyMemberLimitFollowsMaxPlayers()
    {
        Run.Set(Guid, "Max players", 16);
        Run.World(() => StandIn.Host());
        CSteamID lobby = ZSteamMatchmaking.instance.m_myLobby;
        Assert.Equal(16, SteamMatchmaking.GetLobbyMemberLimit(lobby));
        // There is no restart here: the lobby's member limit follows the setting as soon as it
        // changes.
        Run.Set(Guid, "Max players", 24);
        Assert.Equal(24, SteamMatchmaking.GetLobbyMemberLimit(lobby));
        Run.Set(Guid, "Max players", 10);
    }

    static List<string> Shown()
    {
        List<string> texts = new List<string>();
        foreach (ZRoutedRpc.RoutedRPCData call in ZRoutedRpc.instance.Routed)
        {
            // Only ShowMessage calls are read; their payload starts with an int, which is skipped,
            // and the text follows it.
            if (call.m_methodHash != "ShowMessage".GetStableHashCode()) continue;
            ZPackage p = new ZPackage(call.m_parameters.GetArray());
            p.ReadInt();
            texts.Add(p.ReadString());
        }
        return texts;
    }

    static List<ZNetPeer> Night()
    {
        Run.World(() => StandIn.Dedicated());
        List<ZNetPeer> peers = Join(3, Vector3.zero);
        // 1800 * 3 + 1700 is 7100, a net time the vote test's IsNight checks treat as night.
        ZNet.instance.m_netTime = 1800 * 3 + 1700;
        return peers;
    }

    static void InBed(ZNetPeer peer) => ZDOMan.instance.GetZDO(peer.m_characterID).Set(ZDOVars.s_inBed, true);

    [Fact]
    public void NightSkipVote()
    {
        Run.Set(Guid, "Night skip vote", true);
        List<ZNetPeer> peers = Night();
        InBed(peers[0]);
        Frames.Run(2);
        // One of three has voted, so the message asks for 2 and the night goes on.
        Assert.Contains("Skip the night: 1 of 3 votes (2 needed). Lie in bed or say !sleep.", Shown());
        Assert.True(EnvMan.IsNight());

        InBed(peers[1]);
        Frames.Run(3);
        // The second vote makes 2 of 3, and the night ends without the game entering its sleeping
        // state.
        Assert.Contains("The night is skipped (2 of 3 voted).", Shown());
        Assert.False(EnvMan.IsNight());
        Assert.False(Game.instance.m_sleeping);

        peers = Night();
        InBed(peers[0]);
        // A chat line with padding and upper case still counts as a vote, so one bed plus one
        // !sleep also reaches 2 of 3.
        StandIn.Route(peers[2], ZRoutedRpc.Everybody, "ChatMessage", Vector3.zero, (int)Talker.Type.Normal, "P2", "", " !SLEEP ");
        Frames.Run(3);
        Assert.Contains("The night is skipped (2 of 3 voted).", Shown());

        Run.Set(Guid, "Night skip vote", false);
        peers = Night();
        InBed(peers[0]);
        InBed(peers[1]);
        // With the vote turned off, two players in bed leave it night.
        Frames.Run(3);
        Assert.True(EnvMan.IsNight());
    }

    [Fact]
    public void OnePerPlayerDropsCountPlayersNearby()
    {
        Run.World(() => StandIn.Dedicated());
        Join(1, new Vector3(10f, 0f, 0f));
        // This gives one player 10 units from the origin and two at 500, three in total.
        Join(2, new Vector3(500f, 0f, 0f));
        GameObject trophy = new GameObject("TrophyBoar");
        CharacterDrop drop = new GameObject("Boar").AddComponent<CharacterDrop>();
        drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy, m_onePerPlayer = true });

        Run.Set(Guid, "Drops for players nearby", false);
        // With the setting off, a one-per-player drop counts all three players; with it on, only
        // the player at 10 counts.
        Assert.Equal(3, drop.GenerateDropList()[0].Value);
        Run.Set(Guid, "Drops for players nearby", true);
        Assert.Equal(1, drop.GenerateDropList()[0].Value);
        Run.Set(Guid, "Drops for players nearby", false);
    }
}
