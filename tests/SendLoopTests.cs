using System.Collections.Generic;
using System.Linq;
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
        Assert.Equal(sentB, b.Sent.Count);

        sentA = a.Sent.Count;
        next.SetPosition(new Vector3(620f, 0f, 0f));
        Frames.Run(5);
        Assert.Equal(new[] { next.m_uid }, Read(a, sentA).SelectMany(t => t.Drops));
        Assert.Contains(next.m_uid, Ids(Read(b, sentB)));
    }
}
