/*
 * Prepares, ahead of a send, the full records and deltas one peer will most likely need, writing
 * any this lane builds into its own Buffer and publishing them through Premade so other callers
 * reuse them. Walk handles the peer's forced ids first and then the slot's ToSend list, adding
 * each record's estimated byte count to a running size and stopping once that size passes the
 * slot's budget. For each ZDO, Record finds or builds the full record, and DeltaOf then finds or
 * builds the delta against the revisions the peer already holds.
 */
using System;
using System.Collections.Generic;

namespace HighSeat
{
    internal sealed class Ahead
    {
        private const int MinFresh = 16;
        /// <summary>
        /// Size assumed for a record that could not be found or built; Need adds the delta tail
        /// byte to it.
        /// </summary>
        private const int GuessBytes = 100;
        /// <summary>
        /// Ceiling for a delta whose length is not known yet: a 200-byte record counts as 80 bytes,
        /// a 50-byte one as 51.
        /// </summary>
        private const int DeltaGuessBytes = 80;

        /// <summary>
        /// Lane number published with every record this instance builds, so Premade can tell whose
        /// Buffer holds the bytes.
        /// </summary>
        private readonly int _lane;
        private readonly RecordWriter _writer = new RecordWriter();
        private readonly DeltaRecord _deltas = new DeltaRecord();
        /// <summary>
        /// _forced and _front are scratch for one walk, emptied in Walk's finally even when a step
        /// throws.
        /// </summary>
        private readonly HashSet<ZDOID> _forced = new HashSet<ZDOID>();
        private readonly List<ZDO> _front = new List<ZDO>();
        public readonly RecordBuffer Buffer = new RecordBuffer();

        public Ahead(int lane) { _lane = lane; }

        /// <summary>Prepares records and guesses sizes for the next sends.</summary>
        public void Walk(ZDOMan man, SendSlot slot)
        {
            try
            {
                var peer = slot.Peer.Peer;
                if (slot.Fresh + peer.m_forceSend.Count < MinFresh) return;
                // Starting size is one delta byte when deltas are on, plus four, plus twelve per
                // invalid sector; with deltas on and 3 invalid sectors that is 1 + 4 + 36 = 41.
                int size = (slot.Deltas ? 1 : 0) + 4 + 12 * peer.m_invalidSector.Count;
                // Forced records are measured before listed ones, and Listed skips any id already
                // counted in _forced.
                Listed(slot, peer, Front(man, slot, peer, size));
            }
            catch (Exception ex) { Premade.Broke(ex); }
            finally
            {
                _forced.Clear();
                _front.Clear();
            }
        }

        private int Front(ZDOMan man, SendSlot slot, ZDOMan.ZDOPeer peer, int size)
        {
            if (peer.m_forceSend.Count == 0) return size;
            foreach (var id in peer.m_forceSend)
                if (id != ZDOID.None && man.m_objectsByID.TryGetValue(id, out ZDO zdo) && News(peer, zdo))
                    _front.Add(zdo);
            // Walks _front from its end backwards and stops once size passes the budget;
            // _forced.Add also rejects duplicate ids so none is counted twice.
            for (int k = _front.Count - 1; k >= 0 && size <= slot.Budget; k--)
                if (_forced.Add(_front[k].m_uid))
                    size += Need(_front[k], peer, slot.Deltas);
            return size;
        }

        private void Listed(SendSlot slot, ZDOMan.ZDOPeer peer, int size)
        {
            var todo = slot.ToSend;
            // Size is only compared with the budget to end the walk; the records themselves get
            // prepared inside Need.
            for (int k = 0; k < todo.Count && size <= slot.Budget; k++)
            {
                if (_forced.Count != 0 && _forced.Contains(todo[k].m_uid)) continue;
                size += Need(todo[k], peer, slot.Deltas);
            }
        }

        /// <summary>
        /// A ZDO the peer has never received always counts; otherwise only a higher owner or data
        /// revision does.
        /// </summary>
        private static bool News(ZDOMan.ZDOPeer peer,ZDO zdo)
        {
            if (!peer.m_zdos.TryGetValue(zdo.m_uid, out ZDOMan.ZDOPeer.PeerZDOInfo info)) return true;
            return zdo.OwnerRevision > info.m_ownerRevision || zdo.DataRevision > info.m_dataRevision;
        }

        /// <summary>Bytes the engine needs for one ZDO.</summary>
        private int Need(ZDO zdo,ZDOMan.ZDOPeer peer,bool deltas)
        {
            int tail = deltas ? 1 : 0;
            // With no record to hand, the length Kept left in span is used if nonzero, else the
            // 100-byte guess.
            if (!Record(zdo, peer, out byte[] bytes, out Records.Span span, out int from))
                return (span.Length > 0 ? span.Length : GuessBytes) + tail;
            // Without deltas, or when the peer holds no earlier revision, the full record is what
            // gets sent.
            if (!deltas || !peer.m_zdos.TryGetValue(zdo.m_uid, out ZDOMan.ZDOPeer.PeerZDOInfo info))
                return span.Length + tail;
            int delta = DeltaOf(zdo, bytes, span, from, info);
            // A negative delta means it could not be claimed or is not built yet, so the size
            // becomes the smaller of 80 and the full length plus one.
            if (delta < 0) return Math.Min(DeltaGuessBytes, span.Length + 1);
            // A zero delta, which MakeDelta publishes when no steps or history exist, falls back
            // to the full record plus one byte.
            return delta > 0 ? delta : span.Length + 1;
        }

        /// <summary>The full record to measure, preferring any already held.</summary>
        private bool Record(ZDO zdo, ZDOMan.ZDOPeer peer, out byte[] bytes, out Records.Span span, out int from)
        {
            bytes = Records.Bytes;
            from = -1;
            // A record already kept for this peer is measured in place, and its start becomes from
            // for the delta cache lookup.
            if (Records.Kept(zdo, peer, out span))
            {
                from = span.Start;
                return true;
            }
            // mine is true only for the caller that must build the record; only that caller writes
            // it.
            int at = Premade.Claim(zdo, 0L, 0, out bool mine);
            if (at >= 0 && mine) Make(at, zdo);
            // A failed claim, or a record whose length is not made yet, reports no record.
            if (at < 0 || Premade.LengthIfMade(at) < 0) return false;
            bytes = Premade.BytesOf(at);
            span = Header(bytes, Premade.StartOf(at), Premade.LengthOf(at));
            return true;
        }

        private void Make(int at, ZDO zdo)
        {
            int start = Buffer.Size;
            // The record is appended at Buffer's current end; its start and length are published
            // with this lane, and -1 marks that it has no history start.
            if (_writer.Write(Buffer, zdo)) Premade.Publish(at, _lane, start, Buffer.Size - start, -1);
            else Premade.Fail(at);
        }

        /// <summary>
        /// Reads the revision and owner fields at fixed offsets from the record's start.
        /// </summary>
        private static Records.Span Header(byte[] bytes,int start,int length) => new Records.Span
        {
            Start = start,
            Length = length,
            DataRevision = RecordBytes.U32(bytes, start + DeltaFormat.DataRevisionAt),
            OwnerRevision = RecordBytes.U16(bytes, start + DeltaFormat.OwnerRevisionAt),
            Owner = RecordBytes.I64(bytes, start + DeltaFormat.OwnerAt)
        };

        /// <summary>Bytes the delta of held would take, -1 while it cannot be measured yet.</summary>
        private int DeltaOf(ZDO zdo,byte[] bytes,Records.Span span,int from,ZDOMan.ZDOPeer.PeerZDOInfo held)
        {
            uint data = held.m_dataRevision;
            ushort owner = held.m_ownerRevision;
            // The cache is only consulted for a kept record; a cached negative length reads as
            // zero, sending Need to the full-record size.
            if (from >= 0 && DeltaCache.Find(zdo.m_uid, data, owner, from, out _, out int known))
                return Math.Max(known, 0);
            // The claim key is built from the peer's data and owner revisions, so each base
            // revision pair gets its own delta entry.
            int at = Premade.Claim(zdo, Premade.DeltaTag(data, owner), from, out bool mine);
            if (at >= 0 && mine) MakeDelta(at, zdo, bytes, span, data, owner);
            return at < 0 ? -1 : Premade.LengthIfMade(at);
        }

        private void MakeDelta(int at,ZDO zdo,byte[] bytes,Records.Span span,uint data,ushort owner)
        {
            if (!DeltaWriter.Steps(span, data, owner) ||
                !History.Find(zdo.m_uid, data, owner, Premade.Now, out int start, out _))
            {
                // Publishing a zero length still completes the claim, so Need later sees zero and
                // counts the full record.
                Premade.Publish(at, _lane, 0, 0, -1);
                return;
            }
            int deltaStart = Buffer.Size;
            int length = _deltas.Append(Buffer, History.Bytes, start, bytes, span, data, owner);
            // The history start is published with the delta, and a negative length from Append is
            // stored as zero.
            Premade.Publish(at, _lane, deltaStart, Math.Max(length, 0), start);
        }
    }
}
