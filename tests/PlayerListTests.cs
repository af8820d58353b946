// The server plug-in's player list parts on a server world: the rows, unique names, the player
// history, the history sent in part, Steam host names kept; and the rules that hand a part back
// to the game (another game version, another mod's patch, a failure).
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Splatform;
using Steamworks;
using UnityEngine;
using Xunit;

public class PlayerListTests
{
    /// <summary>
    /// Three Steam user ids reused across the tests; Me is the host's own id whenever a test hosts,
    /// and the other two stand for joining players.
    /// </summary>
    const string Me = "Steam_76561190000000001", Torvald = "Steam_76561190000000002", Sigrun = "Steam_76561190000000003";

    /// <summary>
    /// Returns ZNet's own list, so every read sees the rows as they stand at that moment.
    /// </summary>
    static List<ZNet.PlayerInfo> Rows => ZNet.instance.m_players;
    /// <summary>
    /// The server-assigned display names in row order; the unique-name part writes its "#n"
    /// suffixes into this field.
    /// </summary>
    static string[] Names => Rows.Select(r => r.m_userInfo.m_serverAssignedDisplayName).ToArray();

    /// <summary>
    /// A substring match over log lines written since the mark, so a caller can check a line's
    /// prefix without its full wording.
    /// </summary>
    static bool Said(int mark, string text) => Run.Since(mark).Any(l => l.Contains(text));

    // The "HistoricalPlayerList" calls a peer's socket was sent: each a list of entries of four
    // texts (id, display name, name on the server, crossplay id).
    static List<List<string[]>> Histories(ZSocketStandIn socket)
    {
        // Each sent frame starts with a method hash; frames for other calls are skipped, so the
        // result holds only history calls, one list per call, oldest first.
        List<List<string[]>> got = new List<List<string[]>>();
        foreach (byte[] sent in socket.Sent)
        {
            ZPackage call = new ZPackage(sent);
            if (call.ReadInt() != "HistoricalPlayerList".GetStableHashCode()) continue;
            ZPackage pkg = call.ReadPackage();
            List<string[]> entries = new List<string[]>();
            // The entry count comes first, then four strings per entry; 301 entries read back as
            // one list of 301 arrays.
            for (int n = pkg.ReadInt(); n > 0; n--) entries.Add(new[] { pkg.ReadString(), pkg.ReadString(), pkg.ReadString(), pkg.ReadString() });
            got.Add(entries);
        }
        return got;
    }

    static ZSteamSocket Steam(ulong id)
    {
        // The peer id carries a real Steam id, so the host-name lookup has a Steam user to ask
        // about and counts each ask in HostNameAsked.
        ZSteamSocket socket = new ZSteamSocket();
        socket.m_peerID.SetSteamID(new CSteamID(id));
        return socket;
    }

    // ListChecks looks at the game once a process; this stands for a process started afresh.
    static void Recheck() =>
        AccessTools.Field(typeof(HighSeat.HighSeatPlugin).Assembly.GetType("HighSeat.ListChecks"), "_checked").SetValue(null, false);

    [Fact]
    public void RowsHoldTheHostAndTheReadyPeers()
    {
        int mark = Run.Mark();
        Run.World(() => StandIn.Host("Ragnhild", Me));
        ZNetPeer torvald = StandIn.AddPeer("Torvald", Torvald, Vector3.zero);
        torvald.m_publicRefPos = true;
        torvald.m_refPos = new Vector3(5f, 0f, 7f);
        // This socket never becomes a ready peer, so it must not get a row.
        ZNet.instance.Connect(new ZSocketStandIn(), false); // connected, not yet ready
        // Waits just over a second before reading the rows, so a list update runs after both peers
        // are in.
        Frames.Wait(1.1f);
        Assert.True(Said(mark, "player list built without garbage: on"));
        Assert.Equal(new[] { "Ragnhild", "Torvald" }, Rows.Select(r => r.m_name));
        Assert.Equal(new[] { Me, Torvald }, Rows.Select(r => r.m_userInfo.m_id.ToString()));
        Assert.Equal(new[] { "Ragnhild", "Torvald" }, Names);
        // Only the host row takes the host's own character id.
        Assert.Equal(ZNet.instance.m_characterID, Rows[0].m_characterID);
        // The public flag and position come from the peer's m_publicRefPos and m_refPos.
        Assert.True(Rows[1].m_publicPosition);
        Assert.Equal(new Vector3(5f, 0f, 7f), Rows[1].m_position);

        // A headless server lists only its peers.
        Run.World(() => StandIn.Dedicated());
        // With no local player, the single row is Torvald's, with no host row ahead of him.
        StandIn.AddPeer("Torvald", Torvald, Vector3.zero);
        Assert.Equal(new[] { Torvald }, Rows.Select(r => r.m_userInfo.m_id.ToString()));
    }

    [Fact]
    public void OneNameTwiceIsNumberedAndAloneStaysBare()
    {
        int mark = Run.Mark();
        Run.World(() => StandIn.Dedicated());
        StandIn.AddPeer("Ann", Torvald, Vector3.zero);
        ZNetPeer second = StandIn.AddPeer("Ann", Sigrun, Vector3.zero);
        StandIn.AddPeer("Bo", "Steam_76561190000000004", Vector3.zero);
        Frames.Wait(1.1f);
        Assert.True(Said(mark, "unique player names from an index: on"));
        // Both Anns are numbered in join order (Torvald's id first), while Bo, alone under his
        // name, keeps it bare.
        Assert.Equal(new[] { "Ann#1", "Ann#2", "Bo" }, Names);

        // The second Ann takes another name: the first is alone under hers from then on.
        StandIn.ShowAs(second, "Cid");
        Frames.Wait(2.1f);
        // Once Cid replaces the second Ann, the first Ann loses her "#1" on a later update.
        Assert.Equal(new[] { "Ann", "Cid", "Bo" }, Names);
    }

    [Fact]
    public void JoinsAreKeptOncePerPlayer()
    {
        int mark = Run.Mark();
        Run.World(() => StandIn.Host("Ragnhild", Me));
        MatchmakingProvider platform = (MatchmakingProvider)PlatformManager.DistributionPlatform.MatchmakingProvider;
        int told = platform.RecentPlayers.Count;
        ZNetPeer torvald = StandIn.AddPeer("Torvald", Torvald, Vector3.zero);
        StandIn.AddPeer("Sigrun", Sigrun, Vector3.zero);
        Frames.Wait(1.1f);
        ZNet.instance.Disconnect(torvald);
        Frames.Wait(1.1f);
        StandIn.AddPeer("Torvald", Torvald, Vector3.zero);
        Frames.Wait(1.1f);
        Assert.True(Said(mark, "player history updated from an index: on"));
        // Torvald left and came back but is kept once, at his first place; the host is in the
        // history but not among recent players.
        Assert.Equal(new[] { Me, Torvald, Sigrun }, ZNet.m_world.m_playerHistory.Select(h => h.m_id.ToString()));
        Assert.Equal(new[] { Torvald, Sigrun }, ZNet.instance.m_recentPlayers.Select(id => id.ToString()));
        // Only what the platform was told after this test began is compared, so entries left by
        // earlier tests do not count.
        Assert.Equal(new[] { Torvald, Sigrun }, platform.RecentPlayers.Skip(told).Select(id => id.ToString()));
    }

    [Fact]
    public void HistoryGoesOutInPartAtOnceThenAtMostEveryTenSeconds()
    {
        int mark = Run.Mark();
        Run.World(() => StandIn.Dedicated());
        // 300 players of old who have not been on since this server started.
        for (int i = 0; i < 300; i++)
            ZNet.m_world.m_playerHistory.Add(new ZNet.CrossNetworkUserInfo { m_id = new PlatformUserID("Steam_" + (5000 + i)), m_displayName = "Old" + i, m_serverAssignedDisplayName = "Old" + i, m_playfabId = "" });
        ZSocketStandIn first = new ZSocketStandIn(), second = new ZSocketStandIn();
        StandIn.AddPeer("Torvald", Torvald, Vector3.zero, first);
        List<string[]> got = Assert.Single(Histories(first));
        Assert.True(Said(mark, "player history sent in part: on"));
        // 300 old entries plus Torvald make 301; the latest 200 old ones plus Torvald make the 201
        // sent in full, leaving 100 as places.
        Assert.True(Said(mark, "player history: 301 players, 201 sent in full and the rest as places"));
        Assert.Equal(301, got.Count);
        // The oldest places are holders; the latest 200 and the online player go in full.
        Assert.Equal(new[] { "H_0", "", "", "" }, got[99]);
        Assert.Equal(new[] { "Steam_5100", "Old100", "Old100", "" }, got[100]);
        Assert.Equal(new[] { Torvald, "Torvald", "Torvald", "" }, got[300]);

        Frames.Wait(1.1f);
        StandIn.AddPeer("Sigrun", Sigrun, Vector3.zero, second);
        // Sigrun gets the whole current history of 302 at once; Torvald's copy is older now but is
        // not resent on the spot.
        Assert.Equal(302, Assert.Single(Histories(second)).Count);
        Assert.Single(Histories(first));
        Frames.Wait(1.1f); // the changed history spreads to those who had an older one
        Assert.Equal(2, Histories(first).Count);

        StandIn.AddPeer("Eirik", "Steam_76561190000000004", Vector3.zero);
        Frames.Wait(8f);
        // Eirik joined about a second after Torvald's last send, so eight more seconds are still
        // inside the ten-second limit.
        Assert.Equal(2, Histories(first).Count);
        Frames.Wait(3f);
        // Eleven seconds after the last send, Torvald gets a third history; Sigrun's count goes
        // from one to two.
        Assert.Equal(3, Histories(first).Count);
        Assert.Equal(2, Histories(second).Count);
        // 300 old players plus the three online ones.
        Assert.Equal(303, Histories(first)[2].Count);
    }

    [Fact]
    public void SteamHostNameIsAskedOnce()
    {
        int mark = Run.Mark();
        Run.World(() => StandIn.Host("Ragnhild", Me));
        ZSteamSocket socket = Steam(76561190000000777UL);
        StandIn.AddPeer("Eirik", "Steam_76561190000000777", Vector3.zero, socket);
        Frames.Wait(3.1f);
        Assert.True(Said(mark, "players' host names kept: on"));
        Assert.Equal("Steam_76561190000000777", Rows[1].m_userInfo.m_id.ToString());
        // Over about three seconds of list updates the host name was asked once for this socket.
        Assert.Equal(1, socket.HostNameAsked);
    }

    static void Foreign() { }

    [Fact]
    public void AnotherGameVersionOrAnotherModsPatchLeavesPartsToTheGame()
    {
        Harmony other = new Harmony("test.othermod");
        try
        {
            // A version other than the one the parts were checked against; Recheck makes the next
            // world check again instead of using the process's earlier result.
            Version.CurrentVersion = new GameVersion(1, 0, 22);
            Recheck();
            int mark = Run.Mark();
            Run.World(() => StandIn.Host("Ragnhild", Me));
            ZSteamSocket socket = Steam(76561190000000888UL);
            StandIn.AddPeer("Eirik", "Steam_76561190000000888", Vector3.zero, socket);
            Frames.Wait(2.1f);
            // Five parts each log that they are left to the game, each line ending with the
            // running version.
            Assert.Equal(5, Run.Since(mark).Count(l => l.Contains(": left to the game, it was checked against") && l.EndsWith("this is 1.0.22")));
            Assert.True(socket.HostNameAsked > 2); // the game asks on every list
            Assert.Equal(new[] { "Ragnhild", "Eirik" }, Names);
            // Restores the checked version and clears the check, so the patches below are the only
            // reason for any part to step back.
            Version.CurrentVersion = new GameVersion(1, 0, 21);
            Recheck();

            // Another mod's prefix on the names hands them back; a postfix on the rows is let be.
            other.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.GetUniqueDisplayName)), prefix: new HarmonyMethod(typeof(PlayerListTests), nameof(Foreign)));
            other.Patch(AccessTools.Method(typeof(ZNet), "UpdatePlayerList"), postfix: new HarmonyMethod(typeof(PlayerListTests), nameof(Foreign)));
            mark = Run.Mark();
            Run.World(() => StandIn.Dedicated());
            StandIn.AddPeer("Ann", Torvald, Vector3.zero);
            StandIn.AddPeer("Ann", Sigrun, Vector3.zero);
            Frames.Wait(1.1f);
            Assert.True(Said(mark, "unique player names from an index: left to the game, test.othermod (PlayerListTests) also patches ZNet.GetUniqueDisplayName"));
            Assert.True(Said(mark, "player list built without garbage: on"));
            // The game's own GetUniqueDisplayName still numbers the duplicate names.
            Assert.Equal(new[] { "Ann#1", "Ann#2" }, Names);
        }
        finally
        {
            other.UnpatchAll("test.othermod");
            Version.CurrentVersion = new GameVersion(1, 0, 21);
            Recheck();
        }
    }

    [Fact]
    public void AFailingPartGoesBackToTheGameOnceForTheSession()
    {
        int calls = 0;
        Action<IReadOnlyList<ZNet.CrossNetworkUserInfo>> listener = history =>
        {
            // Throws on the first call only, so later sends succeed and the one failure log is not
            // from repeated errors.
            if (calls++ == 0) throw new InvalidOperationException("a listener broke");
        };
        Run.World(() => StandIn.Dedicated());
        int mark = Run.Mark();
        ZSocketStandIn first = new ZSocketStandIn();
        ZNet.HistoricalPlayerListSent += listener;
        try
        {
            StandIn.AddPeer("Torvald", Torvald, Vector3.zero, first);
            int had = Histories(first).Count;
            // From now on the game's own send: the whole history to every peer at each join.
            StandIn.AddPeer("Sigrun", Sigrun, Vector3.zero);
            // After the failure Sigrun's join also sends the whole history to Torvald, as the
            // game's own send does.
            Assert.Equal(had + 1, Histories(first).Count);
            Frames.Wait(1.1f);
        }
        finally
        {
            ZNet.HistoricalPlayerListSent -= listener;
        }
        List<string> failed = Run.Since(mark).FindAll(l => l.Contains("player history sent in part failed, so the game's own code runs"));
        // A single failure line, which carries the exception's message.
        Assert.Contains("a listener broke", Assert.Single(failed));

        // A new session starts afresh.
        mark = Run.Mark();
        Run.World(() => StandIn.Dedicated());
        Assert.True(Said(mark, "player history sent in part: on"));
    }
}
