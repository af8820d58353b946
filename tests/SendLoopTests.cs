using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The ZDO send path: the game's own send, and the plug-in's send loop that replaces it.
public class SendLoopTests
{
    const string Guid = "highseat.server";

    /// <summary>One record as a package tells it.</summary>
    public class Record
    {
        public ZDOID Id;
        public ushort OwnerRevision;
        public uint DataRevision;
        public long Owner;
        public Vector3 Position;
        public byte[] Block;
    }

    /// <summary>What one "ZDOData" package told: the ids to drop, then the records in order.</summary>
    public class Told
    {
        public readonly List<ZDOID> Drops = new List<ZDOID>();
        public readonly List<Record> Records = new List<Record>();
    }

    public static List<Told> Read(ZSocketStandIn socket, int from = 0)
    {
        List<Told> all = new List<Told>();
        foreach (byte[] bytes in socket.Sent.Skip(from))
        {
            ZPackage pkg = new ZPackage(bytes);
            if (pkg.ReadInt() != "ZDOData".GetStableHashCode()) continue;
            ZPackage body = pkg.ReadPackage();
            Told told = new Told();
            for (int n = body.ReadInt(); n > 0; n--) told.Drops.Add(body.ReadZDOID());
            for (ZDOID id = body.ReadZDOID(); !id.IsNone(); id = body.ReadZDOID())
                told.Records.Add(new Record
                {
                    Id = id, OwnerRevision = body.ReadUShort(), DataRevision = body.ReadUInt(), Owner = body.ReadLong(),
                    Position = body.ReadVector3(), Block = body.ReadByteArray(),
                });
            all.Add(told);
        }
        return all;
    }

    public static List<ZDOID> Ids(List<Told> told) => told.SelectMany(t => t.Records).Select(r => r.Id).ToList();

    public static byte[] Block(ZDO zdo)
    {
        ZPackage pkg = new ZPackage();
        zdo.Serialize(pkg);
        return pkg.GetArray();
    }

    public static ZDO Make(float x, float z, bool distant = false)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), "Pinetree_01".GetStableHashCode());
        // Not persistent, so no ownership round hands it to a peer while a test counts sends.
        zdo.Persistent = false;
        zdo.Distant = distant;
        zdo.Set("health", x + z);
        return zdo;
    }

    public static ZSocketStandIn Join(string name, float x, float z)
    {
        ZSocketStandIn socket = new ZSocketStandIn();
        StandIn.AddPeer(name, "Steam_765611900000" + name.GetStableHashCode(), new Vector3(x, 0f, z), socket);
        return socket;
    }

    // With the setting off the game sends: each peer its area, nearest first, each ZDO once until
    // it changes; a ZDO moving out of a peer's area reaches it as a drop.
    [Fact]
    public void GameSendsEachPeerItsArea()
    {
        Run.Set(Guid, "Big server sync", false);
        Run.World(() => StandIn.Dedicated());
        ZDO near = Make(10f, 5f), next = Make(70f, 0f), ring = Make(130f, 0f), far = Make(130f, 10f, true), away = Make(640f, 0f);
        ZSocketStandIn a = Join("A", 0f, 0f), b = Join("B", 640f, 0f);
        ZDOID meA = ZDOMan.instance.m_peers[0].m_peer.m_characterID;
        Frames.Run(5);
        Assert.Equal(new[] { meA, near.m_uid, next.m_uid, far.m_uid }, Ids(Read(a)));
        Assert.Equal(Block(next), Read(a).SelectMany(t => t.Records).First(r => r.Id == next.m_uid).Block);
        Assert.Contains(away.m_uid, Ids(Read(b)));
        Assert.DoesNotContain(ring.m_uid, Ids(Read(a)).Concat(Ids(Read(b))));

        int sentA = a.Sent.Count, sentB = b.Sent.Count;
        near.Set("health", 1f);
        Frames.Run(5);
        Assert.Equal(new[] { near.m_uid }, Ids(Read(a, sentA)));
        Assert.Empty(Read(b, sentB));

        sentA = a.Sent.Count;
        next.SetPosition(new Vector3(620f, 0f, 0f));
        Frames.Run(5);
        Assert.Equal(new[] { next.m_uid }, Read(a, sentA).SelectMany(t => t.Drops));
        Assert.Contains(next.m_uid, Ids(Read(b, sentB)));
    }

    static ZDOMan.ZDOPeer Peer(ZSocketStandIn socket) => ZDOMan.instance.m_peers.Find(p => p.m_peer.m_socket == socket);

    // The loop sends each peer its area nearest first within its budget, records what it sent,
    // sends an unchanged ZDO once and a changed one again to the peers that watch it.
    [Fact]
    public void LoopSendsEachPeerItsAreaNearestFirst()
    {
        Run.Set(Guid, "Big server sync", true);
        Run.World(() => StandIn.Dedicated());
        List<ZDO> zdos = new List<ZDO>();
        for (int i = 0; i < 300; i++) zdos.Add(Make(i % 20 * 6f - 60f, i / 20 * 8f - 60f));
        foreach (ZDO zdo in zdos) zdo.Set("text", new string('x', 200));
        ZDO away = Make(640f, 0f);
        ZSocketStandIn a = Join("A", 0f, 0f), b = Join("B", 640f, 0f), c = Join("C", 30f, 0f);
        Frames.Run(30);
        ZDOMan.ZDOPeer peerA = Peer(a);
        List<Told> told = Read(a);
        Assert.Equal(302, Ids(told).Distinct().Count());
        Assert.Equal(302, Ids(told).Count);
        Assert.True(told.Count >= 4);
        foreach (Told package in told)
        {
            // The peer's own character goes after the rest of its area.
            List<float> far = package.Records.Where(r => r.Id != peerA.m_peer.m_characterID)
                .Select(r => Vector3.Distance(r.Position, Vector3.zero)).ToList();
            Assert.Equal(far.OrderBy(d => d), far);
        }
        Assert.All(a.Sent.Skip(1), p => Assert.True(p.Length < 8 + 25600 + 300));
        Assert.All(zdos, z => Assert.Equal(z.DataRevision, peerA.m_zdos[z.m_uid].m_dataRevision));
        Assert.Contains(away.m_uid, Ids(Read(b)));

        Frames.Wait(2.5f); // an ownership round hands out what is near each peer
        int sentA = a.Sent.Count, sentB = b.Sent.Count, sentC = c.Sent.Count;
        Frames.Run(30);
        Assert.Empty(Read(a, sentA));
        zdos[0].Set("health", -1f);
        Frames.Run(10);
        Assert.Equal(new[] { zdos[0].m_uid }, Ids(Read(a, sentA)));
        Assert.Equal(new[] { zdos[0].m_uid }, Ids(Read(c, sentC)));
        Assert.Empty(Read(b, sentB));

        // A socket holding nearly its whole share is passed over until it drains.
        a.QueuedBytes = 24000;
        sentA = a.Sent.Count;
        zdos[1].Set("health", -1f);
        Frames.Run(10);
        Assert.Empty(Read(a, sentA));
        a.QueuedBytes = 0;
        Frames.Run(10);
        Assert.Equal(new[] { zdos[1].m_uid }, Ids(Read(a, sentA)));
        Run.Set(Guid, "Big server sync", false);
    }

    // A peer moving gets its new area; a ZDO leaving a peer's area reaches it as a drop; a peer
    // leaving ends its state, and one joining in its place starts clean.
    [Fact]
    public void LoopFollowsPeersAndSectors()
    {
        Run.Set(Guid, "Big server sync", true);
        Run.World(() => StandIn.Dedicated());
        int mark = Run.Mark();
        ZDO mover = Make(20f, 0f), there = Make(640f, 0f), further = Make(1280f, 0f);
        ZSocketStandIn a = Join("A", 0f, 0f), b = Join("B", 640f, 0f);
        Frames.Run(10);
        Assert.Contains(mover.m_uid, Ids(Read(a)));
        Assert.DoesNotContain(there.m_uid, Ids(Read(a)));

        int sentA = a.Sent.Count;
        mover.SetPosition(new Vector3(1260f, 0f, 0f));
        Frames.Run(10);
        Assert.Equal(new[] { mover.m_uid }, Read(a, sentA).SelectMany(t => t.Drops));

        sentA = a.Sent.Count;
        Peer(a).m_peer.m_refPos = new Vector3(1270f, 0f, 0f);
        Frames.Run(10);
        Assert.Equal(new[] { mover.m_uid, further.m_uid }.OrderBy(i => i.ID), Ids(Read(a, sentA)).OrderBy(i => i.ID));

        int sentB = b.Sent.Count;
        ZNet.instance.Disconnect(Peer(b).m_peer);
        there.Set("health", 5f);
        ZSocketStandIn d = Join("D", 640f, 0f);
        Frames.Run(10);
        Assert.Empty(Read(b, sentB));
        Assert.Contains(there.m_uid, Ids(Read(d)));
        Assert.DoesNotContain(Run.Since(mark), l => l.Contains("failed"));
        Run.Set(Guid, "Big server sync", false);
    }

    /// <summary>Another mod's patches on the game, switched on by a test.</summary>
    static class Other
    {
        public static Thread Main;
        public static bool FailLanes, FailOnce;
        public static ManualResetEventSlim Hang;

        public static void Extra(ZPackage pkg) => pkg.Write((byte)7);
        public static void Nothing() { }

        public static void RefPos()
        {
            bool main = Thread.CurrentThread == Main;
            if (FailOnce && main) { FailOnce = false; throw new System.InvalidOperationException("a fault in the loop"); }
            if (FailLanes && !main) throw new System.InvalidOperationException("a fault on a lane");
            ManualResetEventSlim hang = Hang;
            if (hang != null && !main && Interlocked.CompareExchange(ref Hang, null, hang) == hang) hang.Wait();
        }

        public static Harmony Patch(string method, string patch, bool postfix = false, System.Type type = null)
        {
            Harmony harmony = new Harmony("other.mod");
            HarmonyMethod with = new HarmonyMethod(typeof(Other).GetMethod(patch));
            harmony.Patch(AccessTools.Method(type ?? typeof(ZDO), method), postfix ? null : with, postfix ? with : null);
            return harmony;
        }
    }

    static ZDO Full(float x)
    {
        ZDO zdo = Make(x, 0f);
        zdo.Set("f", 1.5f);
        zdo.Set("v", new Vector3(1f, 2f, 3f));
        zdo.Set("q", new Quaternion(0f, 0.5f, 0f, 1f));
        zdo.Set("i", -7);
        zdo.Set("i2", 300);
        zdo.Set("l", long.MaxValue);
        zdo.Set("s", "Æsir ✓ " + new string('x', 200));
        zdo.Set("b", new byte[] { 1, 2, 3 });
        zdo.SetConnection(3, new ZDOID(77L, 5u));
        return zdo;
    }

    // Records written without ZDO.Serialize are the game's bytes; a sampled difference, or
    // another mod's patch on a method the writer copies, hands writing back to ZDO.Serialize.
    [Fact]
    public void RecordsAreTheGamesOwn()
    {
        Run.Set(Guid, "Big server sync", true);
        Run.World(() => StandIn.Dedicated());
        int mark = Run.Mark();
        List<ZDO> zdos = new List<ZDO> { Full(0f), Make(5f, 0f), Full(10f) };
        for (int i = 0; i < 30; i++) zdos.Add(Full(i));
        zdos[1].Persistent = false;
        zdos[1].Distant = true;
        ZSocketStandIn a = Join("A", 0f, 0f);
        Frames.Run(10);
        List<Record> told = Read(a).SelectMany(t => t.Records).ToList();
        foreach (ZDO zdo in zdos)
        {
            Record r = told.Single(t => t.Id == zdo.m_uid);
            Assert.Equal((zdo.OwnerRevision, zdo.DataRevision, zdo.GetOwner(), zdo.GetPosition()), (r.OwnerRevision, r.DataRevision, r.Owner, r.Position));
            Assert.Equal(Block(zdo), r.Block);
        }
        Assert.DoesNotContain(Run.Since(mark), l => l.Contains("ZDO.Serialize"));

        Harmony other = Other.Patch("Serialize", nameof(Other.Extra), postfix: true);
        try
        {
            int sent = a.Sent.Count;
            zdos[2].Set("i", 8);
            Frames.Run(10);
            Assert.Equal(Block(zdos[2]), Read(a, sent).Single().Records.Single().Block);
            Assert.Equal(7, Block(zdos[2])[^1]);
            Assert.Contains(Run.Since(mark), l => l.Contains("differs from the game's") && l.Contains("ZDO.Serialize for the rest of this session"));
        }
        finally { other.UnpatchAll("other.mod"); }

        other = Other.Patch("GetPosition", nameof(Other.Nothing));
        try
        {
            mark = Run.Mark();
            Run.World(() => StandIn.Dedicated());
            Assert.Contains(Run.Since(mark), l => l.EndsWith("records written without the game's copies: left to the game's ZDO.Serialize, other.mod patches ZDO.GetPosition"));
            ZDO zdo = Full(0f);
            a = Join("A", 0f, 0f);
            Frames.Run(10);
            Assert.Equal(Block(zdo), Read(a).SelectMany(t => t.Records).Single(r => r.Id == zdo.m_uid).Block);
        }
        finally { other.UnpatchAll("other.mod"); }
        Run.Set(Guid, "Big server sync", false);
    }

    static string Scenario(System.Action started = null)
    {
        Run.World(() => StandIn.Dedicated());
        started?.Invoke();
        List<ZDO> zdos = new List<ZDO>();
        for (int i = 0; i < 600; i++) zdos.Add(Full(i % 30 * 9f - 130f + i / 30));
        List<ZSocketStandIn> sockets = new List<ZSocketStandIn>();
        for (int i = 0; i < 5; i++) sockets.Add(Join("L" + i, i * 50f - 100f, i * 7f));
        Frames.Run(90);
        for (int i = 0; i < 600; i += 3) zdos[i].Set("i", i);
        Frames.Run(45);
        // What each peer holds in the end, by id: when a round's slice of time runs out, and when
        // an ownership round hands objects out, is no part of it.
        return string.Join("\n", sockets.Select(s => string.Join(";", Read(s).SelectMany(t => t.Records).GroupBy(r => r.Id).Select(g => g.Last())
            .Select(r => r.Id + " " + r.Position + " " + System.Convert.ToBase64String(r.Block)).OrderBy(r => r))));
    }

    // With worker threads each peer gets the same bytes as from the main thread alone; a lane
    // that fails, or hangs, hands preparation back to the main thread with its log line.
    [Fact]
    public void LanesGiveTheSameBytes()
    {
        Assert.True(System.Environment.ProcessorCount >= 3);
        Run.Set(Guid, "Big server sync", true);
        Other.Main = Thread.CurrentThread;
        Harmony other = Other.Patch("GetRefPos", nameof(Other.RefPos), type: typeof(ZNetPeer));
        try
        {
            Scenario();
            string lanes = Scenario();
            int mark = Run.Mark();
            Assert.Equal(lanes, Scenario(() => Other.FailLanes = true));
            Other.FailLanes = false;
            Assert.Single(Run.Since(mark), l => l.Contains("preparing a send on a thread failed, so the main thread prepares alone"));

            mark = Run.Mark();
            ManualResetEventSlim hang = new ManualResetEventSlim();
            Assert.Equal(lanes, Scenario(() => Other.Hang = hang));
            hang.Set();
            Thread.Sleep(200);
            Assert.Single(Run.Since(mark), l => l.Contains("a send thread hung, so the main thread prepares alone"));
        }
        finally { other.UnpatchAll("other.mod"); }
        Run.Set(Guid, "Big server sync", false);
    }

    // A failure in the loop hands sending to the game's own code for the session, said once.
    [Fact]
    public void LoopFailureHandsSendingBack()
    {
        Run.Set(Guid, "Big server sync", true);
        Other.Main = Thread.CurrentThread;
        Harmony other = Other.Patch("GetRefPos", nameof(Other.RefPos), type: typeof(ZNetPeer));
        try
        {
            Run.World(() => StandIn.Dedicated());
            int mark = Run.Mark();
            ZSocketStandIn a = Join("A", 0f, 0f);
            Frames.Run(5);
            Other.FailOnce = true;
            Make(1f, 1f);
            Frames.Run(5);
            // The game's own send takes at most 10 KiB a package, the loop 25 KiB.
            int sent = a.Sent.Count;
            for (int i = 0; i < 200; i++) Make(i % 10, i / 10).Set("text", new string('x', 200));
            Frames.Run(20);
            Assert.Equal(200, Ids(Read(a, sent)).Count);
            Assert.All(a.Sent.Skip(sent), p => Assert.True(p.Length < 8 + 10240 + 300));
            Assert.Single(Run.Since(mark), l => l.Contains("the ZDO send loop failed, so the game's own code sends for the rest of this session"));

            Run.World(() => StandIn.Dedicated());
            a = Join("A", 0f, 0f);
            for (int i = 0; i < 200; i++) Make(i % 10, i / 10).Set("text", new string('x', 200));
            Frames.Run(20);
            Assert.Contains(a.Sent, p => p.Length > 8 + 10240 + 300);
        }
        finally { other.UnpatchAll("other.mod"); }
        Run.Set(Guid, "Big server sync", false);
    }

    // In a crowd a changing record goes every round to its ten nearest watchers and every second
    // round to the rest; a distant ring gets distant ZDOs only; a forced record leads the package.
    [Fact]
    public void LoopRules()
    {
        Run.Set(Guid, "Max players", 20);
        Run.Set(Guid, "Big server sync", true);
        Run.World(() => StandIn.Dedicated());
        ZDO busy = Make(0f, 0f), tree = Make(130f, 0f), mountain = Make(130f, 5f, true);
        List<ZSocketStandIn> crowd = new List<ZSocketStandIn>();
        for (int i = 0; i < 14; i++) crowd.Add(Join("C" + i, 2f + i, 0f));
        Frames.Run(10);
        Assert.Contains(mountain.m_uid, Ids(Read(crowd[0])));
        Assert.DoesNotContain(tree.m_uid, Ids(Read(crowd[0])));

        int[] sent = null;
        for (int k = 0; k < 16; k++)
        {
            // The first rounds settle what a batch costs; the rest are counted.
            if (k == 4) sent = crowd.Select(c => c.Sent.Count).ToArray();
            busy.Set("i", k);
            tree.Set("i", k);
            Frames.Run(3);
        }
        int[] got = crowd.Select((c, i) => Ids(Read(c, sent[i])).Count(id => id == busy.m_uid)).ToArray();
        // A round short of time leaves some peers to the next, so the counts are compared, not exact.
        Assert.True(got.Take(10).Min() >= 10 && got.Skip(10).Max() <= 7 && got.Skip(10).Min() >= 4, string.Join(",", got));
        Assert.DoesNotContain(tree.m_uid, crowd.SelectMany(c => Ids(Read(c))));

        Frames.Run(10);
        int from = crowd[0].Sent.Count;
        Peer(crowd[0]).ForceSendZDO(mountain.m_uid);
        busy.Set("i", 100);
        Frames.Run(3);
        Assert.Equal(new[] { mountain.m_uid, busy.m_uid }, Ids(Read(crowd[0], from)));
        Run.Set(Guid, "Big server sync", false);
        Run.Set(Guid, "Max players", 10);
    }
}
