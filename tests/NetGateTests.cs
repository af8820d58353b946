using System;
using System.Collections.Generic;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using Xunit;

// The server's send shortcuts under Big server sync (straight to Steam, broadcasts written once,
// nested packages without a copy) and the gate that turns them on and hands them back to the game.
public class NetGateTests : IDisposable
{
    const string Guid = "highseat.server";
    const string Failed = "[Error  :  HighSeat] broadcasts written once failed, so the game's own code sends for the rest of this session: "
        + "System.InvalidOperationException: a socket's Send wrote into the broadcast package";
    static uint s_con = 9000;
    static int s_player = 100;
    readonly Harmony _other = new Harmony("other.mod");

    public void Dispose()
    {
        _other.UnpatchAll("other.mod");
        Run.Set(Guid, "Big server sync", false);
    }

    // A dedicated server with Big server sync on; the gate checks on its first frame.
    static void Server()
    {
        Run.Set(Guid, "Big server sync", true);
        Run.World(() => StandIn.Dedicated());
    }

    static ZSteamSocket Steam() => new ZSteamSocket { m_con = new HSteamNetConnection(++s_con) };
    static ZNetPeer Join(ISocket socket) => StandIn.AddPeer("P" + s_player, "Steam_76561190000000" + ++s_player, Vector3.zero, socket);

    // What Steam's game-server interface was handed on this socket's connection.
    static List<byte[]> Got(ZSteamSocket s) =>
        SteamGameServerNetworkingSockets.Sent.TryGetValue(s.m_con.m_HSteamNetConnection, out List<byte[]> m) ? m : new List<byte[]>();

    static ZPackage Pkg(string text)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(text);
        return pkg;
    }

    // Whether a send went straight to Steam: the game's queue never had it.
    static bool Direct(ZSteamSocket s)
    {
        int kept = s.Sent.Count;
        s.Send(Pkg("direct?"));
        return s.Sent.Count == kept;
    }

    // Whether a routed call to everybody was written once: the game's RouteRPC never had it.
    static bool Once(ZNetPeer from)
    {
        int routed = ZRoutedRpc.instance.Routed.Count;
        StandIn.Route(from, ZRoutedRpc.Everybody, "Hello", "skål");
        return ZRoutedRpc.instance.Routed.Count == routed;
    }

    // A frame read back as the routed call it carries: sender, method and text.
    static (long, int, string) Call(byte[] frame)
    {
        ZPackage pkg = new ZPackage(frame);
        Assert.Equal("RoutedRPC".GetStableHashCode(), pkg.ReadInt());
        ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
        data.Deserialize(pkg.ReadPackage());
        return (data.m_senderPeerID, data.m_methodHash, data.m_parameters.ReadString());
    }

    // A package written into another (its read position moved on), and the bytes allocated
    // writing a megabyte's package into one that has room for it.
    static (byte[], long) Nest()
    {
        ZPackage inner = new ZPackage(), outer = new ZPackage();
        inner.Write(7);
        inner.Write("skål");
        inner.SetPos(4);
        outer.Write(1);
        outer.Write(inner);
        byte[] bytes = outer.GetArray();
        inner.Write(new byte[1 << 20]);
        outer.Write(new byte[3 << 20]);
        outer.Clear();
        long before = GC.GetAllocatedBytesForCurrentThread();
        outer.Write(inner);
        return (bytes, GC.GetAllocatedBytesForCurrentThread() - before);
    }

    [Fact]
    public void SendsStraightToSteam()
    {
        Server();
        ZSteamSocket s = Steam();
        Join(s);
        int total = s.m_totalSent;
        ZPackage pkg = Pkg("hello");
        s.Send(pkg);
        Assert.Equal(pkg.GetArray(), Got(s)[^1]);
        Assert.Empty(s.Sent);   // nothing went through the game's queue, the admin list on joining neither
        Assert.Equal(total + pkg.Size(), s.m_totalSent);

        // Something waits in the queue: the game's Send queues the package after it.
        byte[] waiting = { 1, 2, 3 };
        s.m_sendQueue.Enqueue(waiting);
        s.Send(pkg);
        Assert.Equal(new[] { waiting, pkg.GetArray() }, Got(s).GetRange(Got(s).Count - 2, 2));
        Assert.Equal(new[] { waiting, pkg.GetArray() }, s.Sent);
    }

    [Fact]
    public void BroadcastsWrittenOnce()
    {
        Server();
        ZSteamSocket a = Steam(), b = Steam(), from = Steam(), unready = Steam();
        ZPlayFabSocket other = new ZPlayFabSocket();
        Join(a);
        Join(other);
        Join(b);
        ZNetPeer sender = Join(from);
        ZNet.instance.Connect(unready, false);   // has not said who it is yet
        int had = Got(from).Count;
        Assert.True(Once(sender));
        byte[] frame = Got(a)[^1];
        Assert.Equal(frame, Got(b)[^1]);
        Assert.Equal(frame, other.Sent[^1]);   // the game's own rpc.Invoke writes the same bytes
        Assert.Equal((sender.m_uid, "Hello".GetStableHashCode(), "skål"), Call(frame));
        Assert.Equal(had, Got(from).Count);
        Assert.Empty(Got(unready));
    }

    [Fact]
    public void NestedPackagesWithoutACopy()
    {
        Server();
        (byte[] bytes, long copied) = Nest();
        Assert.True(copied < 1 << 16, copied + " bytes allocated");
        Run.Set(Guid, "Big server sync", false);
        Frames.Run(1);
        (byte[] game, long gameCopied) = Nest();
        Assert.Equal(game, bytes);
        Assert.True(gameCopied > 1 << 20);
    }

    [Fact]
    public void SettingOffLeavesSendsToTheGame()
    {
        Server();
        ZSteamSocket s = Steam();
        Join(s);
        ZNetPeer sender = Join(Steam());
        Assert.True(Direct(s) && Once(sender));
        Run.Set(Guid, "Big server sync", false);
        Frames.Run(1);
        Assert.False(Direct(s));
        Assert.False(Once(sender));
    }

    static void Postfix() { }

    [Fact]
    public void ForeignPatchLeavesItsPathsToTheGame()
    {
        Server();
        ZSteamSocket s = Steam();
        Join(s);
        ZNetPeer sender = Join(Steam());
        int mark = Run.Mark();
        // Checked for broadcasts only.
        _other.Patch(AccessTools.Method(typeof(ZRpc), nameof(ZRpc.SendPackage)), postfix: new HarmonyMethod(typeof(NetGateTests), nameof(Postfix)));
        Frames.Wait(10f);   // two checks, one line
        Assert.Single(Run.Since(mark), l => l == "[Info   :  HighSeat] broadcasts written once: left to the game, "
            + "other.mod (NetGateTests) also patches ZRpc.SendPackage");
        Assert.False(Once(sender));
        Assert.True(Direct(s));

        _other.UnpatchAll("other.mod");
        Frames.Wait(5f);
        Assert.Contains("[Info   :  HighSeat] broadcasts written once: on", Run.Since(mark));
        Assert.True(Once(sender));
    }

    // Another mod's prefix that adds a byte to every package a Steam socket sends.
    static void Trailer(ZPackage pkg) => pkg.Write((byte)0);

    [Fact]
    public void FailedBroadcastGoesToTheGameForTheSession()
    {
        Server();
        ZSteamSocket a = Steam(), b = Steam();
        Join(a);
        Join(b);
        ZNetPeer sender = Join(Steam());
        int mark = Run.Mark();
        // Patched in between two checks: the first peer's send writes into the shared package.
        _other.Patch(AccessTools.Method(typeof(ZSteamSocket), nameof(ZSteamSocket.Send)), prefix: new HarmonyMethod(typeof(NetGateTests), nameof(Trailer)));
        Assert.True(Once(sender));
        Assert.Equal(Got(a)[^1], Got(b)[^1]);   // b got the game's own frame, with the byte added
        Assert.Equal((sender.m_uid, "Hello".GetStableHashCode(), "skål"), Call(Got(b)[^1]));
        _other.UnpatchAll("other.mod");
        Assert.False(Once(sender));
        Frames.Wait(5f);   // a check passes, the path stays with the game
        Assert.False(Once(sender));
        Assert.Single(Run.Since(mark), l => l == Failed);

        Server();   // a new session
        Assert.True(Once(Join(Steam())));
    }
}
