using System.Collections.Generic;

namespace HighSeat
{
    /// The full records of one round, each written once and copied into the
    /// package of every peer it goes to: made ahead on a send lane, written
    /// by the record writer, or, when the checks do not trust it, by the
    /// game's own ZDO.Serialize.
    internal static class Records
    {
        /// Where a record lies in Bytes, and what it tells.
        public struct Span
        {
            public int Start;
            public int Length;
            public uint DataRevision;
            public ushort OwnerRevision;
            public long Owner;
        }

        private static readonly RecordBuffer Buffer = new RecordBuffer();
        private static readonly Dictionary<ZDO, Span> Made = new Dictionary<ZDO, Span>();
        private static readonly RecordWriter Writer = new RecordWriter();

        public static byte[] Bytes
        {
            get { return Buffer.Bytes; }
        }

        /// The record already written this round. No ZDO changes within a
        /// round, so it is the record as the ZDO stands.
        public static bool Kept(ZDO zdo, ZDOMan.ZDOPeer peer, out Span span)
        {
            return Made.TryGetValue(zdo, out span);
        }

        /// Writes the record into the package as the game's ZDOData holds it.
        public static Span Write(ZPackage pkg, ZDO zdo, ZDOMan.ZDOPeer peer)
        {
            Span span = Make(zdo);
            pkg.m_writer.Write(Buffer.Bytes, span.Start, span.Length);
            return span;
        }

        /// The record, for a peer that takes deltas: kept in History as the
        /// copy the peer holds once told, for the delta of its next change.
        /// A peer told again what it holds already has that copy kept.
        public static Span Get(ZDO zdo, bool held, ZDOMan.ZDOPeer.PeerZDOInfo info)
        {
            Span span = Make(zdo);
            if (!held || info.m_dataRevision != span.DataRevision || info.m_ownerRevision != span.OwnerRevision)
                History.Keep(zdo.m_uid, Buffer.Bytes, span.Start, span.Length, span.DataRevision, span.OwnerRevision);
            return span;
        }

        /// At the round's end: the next round writes its records anew, and
        /// the deltas built against this round's records go with them, as the
        /// next round's records start at the same places.
        public static void Clear()
        {
            Buffer.Clear();
            Made.Clear();
            DeltaCache.Clear();
        }

        private static Span Make(ZDO zdo)
        {
            if (Made.TryGetValue(zdo, out Span span)) return span;
            int start = Buffer.Size;
            if (!Ahead(zdo, start) && !(RecordChecks.On && Writer.Write(Buffer, zdo) &&
                                 RecordChecks.Agrees(zdo, Buffer.Bytes, start, Buffer.Size - start)))
            {
                Buffer.Size = start;
                // The record as the game's own code writes it.
                RecordChecks.Serialize(zdo);
                Buffer.Run(RecordChecks.GameRecord.m_stream.GetBuffer(), 0, RecordChecks.GameRecord.Size());
            }
            span = new Span
            {
                Start = start,
                Length = Buffer.Size - start,
                DataRevision = RecordBytes.U32(Buffer.Bytes, start + DeltaFormat.DataRevisionAt),
                OwnerRevision = RecordBytes.U16(Buffer.Bytes, start + DeltaFormat.OwnerRevisionAt),
                Owner = RecordBytes.I64(Buffer.Bytes, start + DeltaFormat.OwnerAt)
            };
            Made[zdo] = span;
            return span;
        }

        /// A record made ahead on a send lane in this batch is copied in,
        /// when the checks still trust the writer and agree with it.
        private static bool Ahead(ZDO zdo, int start)
        {
            if (!Premade.Open || !RecordChecks.On) return false;
            int at = Premade.Find(zdo, 0L, 0);
            if (at < 0) return false;
            byte[] bytes = Premade.BytesOf(at);
            int from = Premade.StartOf(at);
            int length = Premade.LengthOf(at);
            if (!RecordChecks.Agrees(zdo, bytes, from, length)) return false;
            Buffer.Run(bytes, from, length);
            // Where it now lies, so a delta made ahead against it is found again.
            Premade.Note(at, start);
            return true;
        }
    }
}
