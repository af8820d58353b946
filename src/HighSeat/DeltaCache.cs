using System;
using System.Collections.Generic;

namespace HighSeat;

// The delta against a (revision, owner) held by a peer never differs, so it is built once
// and reused by every peer holding that copy. Stale entries just stop being asked for.
internal static class DeltaCache {
    private static readonly Dictionary<Key, Entry> Made = new Dictionary<Key, Entry>();
    public static readonly RecordBuffer Buffer = new RecordBuffer();

    public static byte[] Bytes => Buffer.Bytes;

    public static bool Find(ZDOID id, uint data, ushort owner, int record, out int at, out int length) {
        at = 0;
        length = -1;
        Entry found;
        // An entry built for a different record start counts as a miss.
        if (!Made.TryGetValue(new Key { Id = id, Data = data, Owner = owner }, out found) || found.Record != record) return false;
        at = found.At;
        length = found.Length;
        return true;
    }

    /// <summary>
    /// A negative length is stored too, so a delta found not to fit is not rebuilt for the same
    /// record.
    /// </summary>
    public static void Store(ZDOID id, uint data, ushort owner, int record, int at, int length) =>
        Made[new Key { Id = id, Data = data, Owner = owner }] =
            new Entry { Record = record, At = at, Length = length };

    // Called at shutdown, next to History.Clear.
    public static void Clear() {
        if (Made.Count > 0) Made.Clear();
        Buffer.Clear();
    }

    private struct Key : IEquatable<Key> {
        public ZDOID Id;
        public uint Data;
        public ushort Owner;

        public bool Equals(Key other) => Id == other.Id && Data == other.Data && Owner == other.Owner;
        public override bool Equals(object other) => other is Key k && Equals(k);
        public override int GetHashCode() => Id.GetHashCode() ^ (int)Data * 16777619 ^ (Owner << 16);
    }

    private struct Entry {
        public int Record;
        public int At;
        public int Length;
    }
}
