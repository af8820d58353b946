/*
 * Keeps a fixed table of records that send-thread lanes make ahead, so the main thread can copy
 * their bytes into a package instead of writing them again. Each entry is keyed by the record
 * object, a tag and a number. A lane claims an entry, writes the bytes into its own RecordBuffer,
 * then publishes where they lie or marks the entry failed. Key state moves from Empty to Keying to
 * Keyed through compare-exchange, so only one thread fills a key. Begin wipes the whole table;
 * Clear wipes only the entries listed in Used and empties the lane buffers.
 */
using System;
using System.Threading;
using UnityEngine;

namespace HighSeat
{
    /// Records made ahead on the send threads, keyed by record, tag and what
    /// they were made of, and found again when a package is written.
    internal static class Premade
    {
        /// <summary>
        /// Capacity is a power of two, so Mask wraps a probe index with a single and.
        /// </summary>
        private const int Capacity = 32768;
        private const int Mask = Capacity - 1;
        /// <summary>
        /// TryKey takes no new entries once this many claims are counted, half of Capacity, which
        /// keeps probe runs short.
        /// </summary>
        private const int MostClaims = 16384;
        /// <summary>
        /// Claim and Find give up after this many neighbouring entries, so a crowded stretch costs
        /// a bounded amount of work.
        /// </summary>
        private const int MaxProbes = 64;

        // The states of an entry's key.
        private const int Empty = 0;
        private const int Keying = 1;
        private const int Keyed = 2;

        // What became of a keyed entry's record.
        private const int Waiting = 0;
        private const int Made = 1;
        private const int Failed = -1;

        /// What RecordOf reports for a record already noted at that start.
        public const int BatchRecord = -1;

        /// <summary>
        /// Used lists each entry index that was claimed, in claim order, so Clear resets those
        /// entries and not all 32768.
        /// </summary>
        private static readonly Entry[] Entries = new Entry[Capacity];
        private static readonly int[] Used = new int[Capacity];
        private static RecordBuffer[] _buffers = new RecordBuffer[0];
        private static int _used;
        /// <summary>
        /// Volatile because worker lanes read it while the main thread sets it in Batch and Clear.
        /// </summary>
        private static volatile bool _open;
        /// <summary>
        /// Only Begin resets this; Clear keeps it, so a failure lasts until the next Begin.
        /// </summary>
        private static bool _broken;
        private static Exception _error;

        public static bool Open
        {
            get { return _open; }
        }

        public static float Now { get; private set; }

        public static void Lanes(RecordBuffer[] buffers)
        {
            _buffers = buffers;
        }

        public static void Begin()
        {
            // Begin clears every entry, unlike Clear, which visits only the indices kept in Used.
            Array.Clear(Entries, 0, Entries.Length);
            _used = 0;
            _broken = false;
            _error = null;
        }

        /// Records are made ahead only when a batch runs on more than one lane
        /// and the record writer is trusted.
        public static void Batch(int lanes)
        {
            Now = Time.unscaledTime;
            _open = lanes > 1 && !_broken && RecordChecks.On;
        }

        public static long DeltaTag(uint data, ushort owner)
        {
            // Data goes above bit 16 and owner in the low 16 bits, plus one, so a delta tag is
            // never 0, the tag RecordOf looks up. For example, data 3 and owner 2 give (196608 |
            // 2) + 1 = 196611.
            return (((long)data << 16) | owner) + 1;
        }

        public static int RecordOf(ZDO zdo, int start)
        {
            // The plain entry (tag 0, number 0) only counts when Note left this very start in its
            // Extra.
            int at = Find(zdo, 0, 0);
            if (at < 0 || Entries[at].Extra != start) return start;
            return BatchRecord;
        }

        /// Finds or takes the entry for this key. Mine is set when the caller
        /// took it and is to make the record; -1 when there is no room.
        public static int Claim(ZDO zdo, long tag, int of, out bool mine)
        {
            mine = false;
            // Linear probing from the hashed slot, the same sequence Find walks.
            int at = Slot(zdo, tag, of);
            for (int probe = 0; probe < MaxProbes; probe++)
            {
                // The state is read first, so an occupied entry costs no compare-exchange. TryKey
                // can still lose the race or be over the claim limit.
                if (Volatile.Read(ref Entries[at].State) == Empty && TryKey(at, zdo, tag, of))
                {
                    mine = true;
                    return at;
                }
                int state = Volatile.Read(ref Entries[at].State);
                // Still Empty after a failed TryKey can only mean the claim limit was reached.
                if (state == Empty) return -1;
                // A matching key made by another lane returns with mine false; an entry still
                // Keying is passed over.
                if (state == Keyed && Matches(at, zdo, tag, of)) return at;
                at = (at + 1) & Mask;
            }
            return -1;
        }

        public static void Publish(int at, int lane, int start, int length, int extra)
        {
            // These fields are stored before Done is written with a volatile write, so a reader
            // that sees Made also sees them.
            Entries[at].Lane = lane;
            Entries[at].Start = start;
            Entries[at].Length = length;
            Entries[at].Extra = extra;
            Volatile.Write(ref Entries[at].Done, Made);
        }

        public static void Fail(int at)
        {
            Volatile.Write(ref Entries[at].Done, Failed);
        }

        public static int LengthIfMade(int at)
        {
            // Returns -1 while the entry is Waiting or Failed.
            if (Volatile.Read(ref Entries[at].Done) != Made) return -1;
            return Entries[at].Length;
        }

        public static void Broke(Exception e)
        {
            // Only the first error of a batch is kept; later ones are dropped.
            Interlocked.CompareExchange(ref _error, e, null);
        }

        /// After a batch is joined: a failure on any lane ends making records
        /// ahead for the rest of the session.
        public static void Joined()
        {
            // Exchange takes the error and clears it in one step, so each failure is reported
            // once.
            Exception error = Interlocked.Exchange(ref _error, null);
            if (error == null || _broken) return;
            _broken = true;
            Log.LogWarning("making records ahead on a send thread failed, so the main thread makes them for the " +
                           "rest of this session: " + error);
        }

        public static int Find(ZDO zdo, long tag, int of)
        {
            if (_used == 0) return -1;
            int at = Slot(zdo, tag, of);
            // The walk stops at the first Empty entry, because Claim never keys past one. It runs
            // on the main thread after the join, so plain reads are used.
            for (int probe = 0; probe < MaxProbes && Entries[at].State != Empty; probe++, at = (at + 1) & Mask)
            {
                if (Entries[at].State == Keyed && Entries[at].Done == Made && Matches(at, zdo, tag, of)) return at;
            }
            return -1;
        }

        public static byte[] BytesOf(int at)
        {
            // The bytes stay valid only until Clear empties the lane buffers.
            return _buffers[Entries[at].Lane].Bytes;
        }

        public static int StartOf(int at)
        {
            return Entries[at].Start;
        }

        public static int LengthOf(int at)
        {
            return Entries[at].Length;
        }

        public static int ExtraOf(int at)
        {
            return Entries[at].Extra;
        }

        public static void Note(int at, int extra)
        {
            Entries[at].Extra = extra;
        }

        public static void Clear()
        {
            int used = Math.Min(_used, Capacity);
            for (int i = 0; i < used; i++) Entries[Used[i]] = default(Entry);
            _used = 0;
            _open = false;
            foreach (RecordBuffer buffer in _buffers)
            {
                if (buffer != null) buffer.Clear();
            }
        }

        private static bool TryKey(int at, ZDO zdo, long tag, int of)
        {
            if (Volatile.Read(ref _used) >= MostClaims ||
                Interlocked.CompareExchange(ref Entries[at].State, Keying, Empty) != Empty) return false;
            Entries[at].Key = zdo;
            Entries[at].Tag = tag;
            Entries[at].Of = of;
            // Done is reset before the entry turns Keyed, so a reader never sees a Made left from
            // an earlier key.
            Entries[at].Done = Waiting;
            Used[Interlocked.Increment(ref _used) - 1] = at;
            // Keyed is written last, so a thread that reads Keyed also sees the key fields above.
            Volatile.Write(ref Entries[at].State, Keyed);
            return true;
        }

        private static bool Matches(int at, ZDO zdo, long tag, int of)
        {
            // The key is the ZDO object itself, compared by reference, not its id.
            return ReferenceEquals(Entries[at].Key, zdo) && Entries[at].Tag == tag && Entries[at].Of == of;
        }

        private static int Slot(ZDO zdo, long tag, int of)
        {
            // Mixes the id, both halves of the tag and the number into one hash.
            int hash = unchecked((int)zdo.m_uid.ID * -1640531535 ^ (int)tag * -2048144777 ^
                                 (int)(tag >> 32) * -1028477379 ^ of * 668265263);
            // Folds the high bits down, since Mask keeps only the low 15.
            return (hash ^ (int)((uint)hash >> 15)) & Mask;
        }

        private struct Entry
        {
            public int State;
            public int Done;
            public ZDO Key;
            public long Tag;
            public int Of;
            public int Lane;
            public int Start;
            public int Length;
            public int Extra;
        }
    }
}
