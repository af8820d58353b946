using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Delta records for peers that say hello on "HighSeatPlus_Deltas".
public class DeltaTests
{
    const string Guid = "highseat.server";
    static readonly int DataHash = "HighSeat_ZDODeltas".GetStableHashCode();

    /// <summary>A peer's game as far as records go: the full copy it holds of each ZDO.</summary>
    class Held
    {
        public readonly Dictionary<ZDOID, byte[]> Copies = new Dictionary<ZDOID, byte[]>();
        public readonly List<(ZDOID Id, bool Delta, int Length)> Told = new List<(ZDOID, bool, int)>();
        public int Frames, GameFrames;
    }

    // Reads what the socket was sent from a package on: delta frames record by record, applying
    // each delta to the copy held; the game's frames as full copies.
    static Held Read(ZSocketStandIn socket, int from = 0, Held held = null)
    {
        held ??= new Held();
        foreach (byte[] bytes in socket.Sent.Skip(from))
        {
            int hash = System.BitConverter.ToInt32(bytes, 0);
            if (hash == "ZDOData".GetStableHashCode())
            {
                held.GameFrames++;
                foreach (SendLoopTests.Record r in SendLoopTests.Read(new ZSocketStandIn { Sent = { bytes } }).Single().Records)
                    held.Copies[r.Id] = Full(r.Id, r.OwnerRevision, r.DataRevision, r.Owner, r.Position, r.Block);
            }
            if (hash != DataHash) continue;
            held.Frames++;
            int p = 8;
            Assert.Equal(1, bytes[p++]);
            p += 4 + 12 * System.BitConverter.ToInt32(bytes, p);
            for (byte tag = bytes[p++]; tag != 0; tag = bytes[p++])
            {
                ZDOID id = new ZDOID(System.BitConverter.ToInt64(bytes, p), System.BitConverter.ToUInt32(bytes, p + 8));
                int start = p;
                byte[] copy = tag == 1 ? bytes[p..(p += 42 + System.BitConverter.ToInt32(bytes, p + 38))] : Apply(held.Copies[id], bytes, ref p);
                held.Copies[id] = copy;
                held.Told.Add((id, tag == 2, p - start));
            }
        }
        return held;
    }

    static int Varint(byte[] b, ref int p)
    {
        int value = 0;
        for (int shift = 0; ; shift += 7)
        {
            value |= (b[p] & 0x7f) << shift;
            if ((b[p++] & 0x80) == 0) return value;
        }
    }

    // A delta: id and revisions, which fields follow, the steps, owner and position when they
    // changed, then the data block of what changed.
    static byte[] Apply(byte[] old, byte[] b, ref int p)
    {
        byte[] head = b[p..(p + 18)];
        byte has = b[p + 18];
        p += 19;
        Varint(b, ref p);
        Varint(b, ref p);
        byte[] owner = (has & 1) != 0 ? b[p..(p += 8)] : old[18..26];
        byte[] position = (has & 2) != 0 ? b[p..(p += 12)] : old[26..38];
        int size = Varint(b, ref p);
        Block merged = Parse(old, 42);
        Block changed = LastChange = Parse(b[p..(p += size)], 0);
        merged.Flags = changed.Flags & 0x0F00;
        merged.Prefab = changed.Prefab;
        merged.Connection = changed.Connection ?? merged.Connection;
        for (int t = 0; t < 7; t++) foreach (var e in changed.Lists[t]) merged.Lists[t][e.Key] = e.Value;
        byte[] data = merged.Bytes();
        return head.Concat(owner).Concat(position).Concat(System.BitConverter.GetBytes(data.Length)).Concat(data).ToArray();
    }

    static Block LastChange;

    /// <summary>A data block taken apart: each list's entries (key, then value) by key.</summary>
    class Block
    {
        public int Flags;
        public byte[] Prefab, Connection;
        public readonly SortedDictionary<int, byte[]>[] Lists = Enumerable.Range(0, 7).Select(_ => new SortedDictionary<int, byte[]>()).ToArray();

        public byte[] Bytes()
        {
            MemoryStream m = new MemoryStream();
            int low = (Connection != null ? 1 : 0) | Enumerable.Range(0, 7).Sum(t => Lists[t].Count > 0 ? 2 << t : 0);
            m.Write(System.BitConverter.GetBytes((ushort)(Flags | low)));
            m.Write(Prefab);
            if (Connection != null) m.Write(Connection);
            foreach (var list in Lists.Where(l => l.Count > 0))
            {
                m.WriteByte((byte)list.Count);
                foreach (byte[] entry in list.Values) m.Write(entry);
            }
            return m.ToArray();
        }
    }

    static Block Parse(byte[] b, int p)
    {
        Block block = new Block { Flags = System.BitConverter.ToUInt16(b, p), Prefab = b[(p + 2)..(p + 6)] };
        p += 6;
        if ((block.Flags & 255) == 0) return block;
        if ((block.Flags & 1) != 0) block.Connection = b[p..(p += 13)];
        int[] size = { 4, 12, 16, 4, 8 };
        for (int t = 0; t < 7; t++)
        {
            if ((block.Flags & (2 << t)) == 0) continue;
            for (int n = b[p++]; n > 0; n--)
            {
                int start = p, q = p + 4;
                int length = t < 5 ? size[t] : t == 5 ? Varint(b, ref q) + q - p - 4 : 4 + System.BitConverter.ToInt32(b, q);
                p += 4 + length;
                block.Lists[t][System.BitConverter.ToInt32(b, start)] = b[start..p];
            }
        }
        return block;
    }

    static byte[] Full(ZDOID id, ushort ownerRevision, uint dataRevision, long owner, Vector3 position, byte[] block)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(id);
        pkg.Write(ownerRevision);
        pkg.Write(dataRevision);
        pkg.Write(owner);
        pkg.Write(position);
        pkg.Write(block);
        return pkg.GetArray();
    }

    static byte[] Full(ZDO zdo) => Full(zdo.m_uid, zdo.OwnerRevision, zdo.DataRevision, zdo.GetOwner(), zdo.GetPosition(), SendLoopTests.Block(zdo));

    static ZNetPeer PeerOf(ZSocketStandIn socket) => ZNet.instance.m_peers.Find(p => p.m_socket == socket);

    // A server world with ZDOs around one peer that said hello with the format's version.
    static List<ZDO> World(out ZSocketStandIn socket, float shift = 0f)
    {
        Run.Set(Guid, "Big server sync", true);
        Run.World(() => StandIn.Dedicated());
        List<ZDO> zdos = Enumerable.Range(0, 20).Select(i => Full(i * 3f + shift)).ToList();
        socket = SendLoopTests.Join("A", 0f, 0f);
        StandIn.Send(PeerOf(socket), "HighSeatPlus_Deltas", 1);
        Frames.Run(10);
        return zdos;
    }

    static ZDO Full(float x)
    {
        ZDO zdo = SendLoopTests.Make(x, 0f);
        zdo.Persistent = true;
        zdo.Set("s", "Æsir ✓ " + new string('x', 100));
        zdo.Set("i", 1);
        zdo.SetConnection(3, new ZDOID(77L, 5u));
        return zdo;
    }

    // After a hello with the version, a ZDO the peer holds goes, once changed, as a delta smaller
    // than its full record, which gives the new record on the copy the peer holds.
    [Fact]
    public void HelloGetsDeltas()
    {
        List<ZDO> zdos = World(out ZSocketStandIn a);
        ZSocketStandIn b = SendLoopTests.Join("B", 0f, 0f);
        Frames.Run(10);
        Held held = Read(a);
        Assert.Equal(0, held.GameFrames);
        Assert.All(zdos, z => Assert.Equal(Full(z), held.Copies[z.m_uid]));
        int sentA = a.Sent.Count, sentB = b.Sent.Count, told = held.Told.Count;
        for (int i = 0; i < 16; i++) zdos[i].Set("i", 2 + i);
        zdos[16].SetPosition(new Vector3(9.5f, 0f, 1f));
        Frames.Run(10);
        Read(a, sentA, held);
        Assert.Equal(zdos.Take(17).Select(z => (z.m_uid, true)).OrderBy(t => t.m_uid.ID), held.Told.Skip(told).Select(t => (t.Id, t.Delta)).OrderBy(t => t.Id.ID));
        Assert.All(held.Told.Skip(told), t => Assert.True(t.Length < Full(zdos[3]).Length / 4));
        Assert.All(zdos, z => Assert.Equal(Full(z), held.Copies[z.m_uid]));
        Assert.Equal(17, SendLoopTests.Ids(SendLoopTests.Read(b, sentB)).Count);
        Run.Set(Guid, "Big server sync", false);
    }

    // A hello with 0 after deltas: a warning, the game's format from then on, even after another
    // hello, and everything sent again in full.
    [Fact]
    public void HelloZeroTurnsBackToTheGame()
    {
        List<ZDO> zdos = World(out ZSocketStandIn a);
        int mark = Run.Mark(), sent = a.Sent.Count;
        StandIn.Send(PeerOf(a), "HighSeatPlus_Deltas", 0);
        Frames.Run(10);
        Assert.Single(Run.Since(mark), l => l.Contains("a player's game could not read a delta package; it gets the game's own format from now on"));
        Held held = Read(a, sent);
        Assert.Equal(0, held.Frames);
        Assert.All(zdos, z => Assert.Equal(Full(z), held.Copies[z.m_uid]));

        StandIn.Send(PeerOf(a), "HighSeatPlus_Deltas", 1);
        sent = a.Sent.Count;
        zdos[0].Set("i", 5);
        Frames.Run(10);
        held = Read(a, sent);
        Assert.Equal((0, 1), (held.Frames, held.GameFrames));
        Assert.Equal(Full(zdos[0]), held.Copies[zdos[0].m_uid]);
        Run.Set(Guid, "Big server sync", false);
    }

    // A full-copy request sends each listed id the peer holds in full in its next package, leaves
    // out ids it does not hold, and takes at most 4096 ids.
    [Fact]
    public void FullCopyOnRequest()
    {
        List<ZDO> zdos = World(out ZSocketStandIn a);
        ZDO unknown = SendLoopTests.Make(900f, 0f);
        ZPackage ids = new ZPackage();
        ids.Write(3);
        foreach (ZDO z in new[] { zdos[1], unknown, zdos[2] }) ids.Write(z.m_uid);
        int sent = a.Sent.Count;
        StandIn.Send(PeerOf(a), "HighSeatPlus_FullCopy", ids);
        Frames.Run(10);
        Held held = Read(a, sent);
        Assert.Equal(new[] { (zdos[1].m_uid, false), (zdos[2].m_uid, false) }, held.Told.Select(t => (t.Id, t.Delta)).OrderBy(t => t.Id.ID));

        ids = new ZPackage();
        ids.Write(4097);
        for (int i = 0; i < 4096; i++) ids.Write(unknown.m_uid);
        ids.Write(zdos[3].m_uid);
        sent = a.Sent.Count;
        StandIn.Send(PeerOf(a), "HighSeatPlus_FullCopy", ids);
        Frames.Run(10);
        Held after = Read(a, sent);
        Assert.Equal(0, after.Frames + after.GameFrames);
        Run.Set(Guid, "Big server sync", false);
    }

    // Shutdown clears what deltas were made of: a new session's ZDOs, with the same ids and
    // revisions but other data, still get their deltas.
    [Fact]
    public void ShutdownLeavesNothingForTheNextSession()
    {
        World(out ZSocketStandIn a);
        List<ZDO> zdos = World(out a, 1f);
        Held held = Read(a);
        zdos[0].Set("i", 9);
        Frames.Run(10);
        Read(a, 0, held);
        Assert.Equal((zdos[0].m_uid, true), (held.Told[^1].Id, held.Told[^1].Delta));
        Assert.Equal(Full(zdos[0]), held.Copies[zdos[0].m_uid]);
        Run.Set(Guid, "Big server sync", false);
    }

    // A delta's data block: the kept flags, a flag for each part written, and of each list only
    // the entries added or changed.
    [Fact]
    public void DeltaHoldsWhatChanged()
    {
        List<ZDO> zdos = World(out ZSocketStandIn a);
        zdos[0].Set("j", 4);
        Frames.Run(10);
        zdos[0].Set("i", 3);
        zdos[0].Set("f2", 2.5f);
        Held held = Read(a);
        Frames.Run(10);
        Read(a, 0, held);
        Assert.True(held.Told[^1].Delta);
        Assert.Equal(ZDO.c_PersistentFlag | 2 | 16, LastChange.Flags);
        Assert.Equal(new[] { "f2".GetStableHashCode() }, LastChange.Lists[0].Keys);
        Assert.Equal(new[] { "i".GetStableHashCode() }, LastChange.Lists[3].Keys);
        Assert.Null(LastChange.Connection);
        Assert.Equal(Full(zdos[0]), held.Copies[zdos[0].m_uid]);

        // An entry gone from a list, which a delta cannot tell, goes as the full record.
        ZDOExtraData.s_ints[zdos[0].m_uid].Remove("j".GetStableHashCode());
        zdos[0].Set("i", 5);
        int sent = a.Sent.Count;
        Frames.Run(10);
        Read(a, sent, held);
        Assert.False(held.Told[^1].Delta);
        Assert.Equal(Full(zdos[0]), held.Copies[zdos[0].m_uid]);
        Run.Set(Guid, "Big server sync", false);
    }
}
