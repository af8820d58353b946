/*
 * Writes one zdo into an outgoing package, as a delta when the peer holds a copy and a delta can
 * be made, else as a Full tag followed by the whole record. Deltas are cached by zdo, held data
 * revision, held owner revision and record start. On a miss, a premade record is tried before
 * DeltaRecord builds one.
 */
using UnityEngine;

namespace HighSeat;

internal static class DeltaWriter {
    // Returned by Ahead when no premade record fits.
    private const int NotAhead = -2;

    /// <summary>
    /// Neither revision may go backwards, and the data step must fit an int; held data 7 against
    /// current 10 is a step of 3.
    /// </summary>
    public static bool Steps(Records.Span span, uint data, ushort owner) =>
        span.DataRevision >= data && span.OwnerRevision >= owner && span.DataRevision - data <= int.MaxValue;

    public static Records.Span Write(ZPackage pkg, ZDO zdo, ZDOMan.ZDOPeer peer) {
        bool held = peer.m_zdos.TryGetValue(zdo.m_uid, out var info);
        var span = Records.Get(zdo, held, info);
        if (!held || !Delta(pkg, zdo, span, info)) {
            pkg.m_writer.Write(DeltaFormat.Full);
            pkg.m_writer.Write(Records.Bytes, span.Start, span.Length);
        }
        return span;
    }

    private static bool Delta(ZPackage pkg, ZDO zdo, Records.Span span, ZDOMan.ZDOPeer.PeerZDOInfo held) {
        uint data = held.m_dataRevision;
        ushort owner = held.m_ownerRevision;
        // A delta already built against the copy the peer holds is reused.
        if (!DeltaCache.Find(zdo.m_uid, data, owner, span.Start, out int at, out int length)) {
            // The new delta is appended at the buffer's end; a length of -1 is cached too, so a
            // failed build is not retried for this record.
            at = DeltaCache.Buffer.Size;
            length = Make(zdo, span, data, owner);
            DeltaCache.Store(zdo.m_uid, data, owner, span.Start, at, length);
        }
        if (length < 0) return false;
        pkg.m_writer.Write(DeltaCache.Bytes, at, length);
        return true;
    }

    private static readonly DeltaRecord Maker = new DeltaRecord();

    private static int Make(ZDO zdo, Records.Span span, uint data, ushort owner) {
        if (!Steps(span, data, owner)) return -1;
        if (!History.Find(zdo.m_uid, data, owner, out int oldAt, out _)) return -1;

        // A premade record for this step, when one fits, is copied instead of built.
        int packed = Ahead(zdo, span, data, owner, oldAt);
        if (packed != NotAhead) return packed;

        return Maker.Append(DeltaCache.Buffer, History.Bytes, oldAt, Records.Bytes, span, data, owner);
    }

    private static int Ahead(ZDO zdo, Records.Span span, uint data, ushort owner, int oldAt) {
        int premade = Premade.Find(zdo, Premade.DeltaTag(data, owner), Premade.RecordOf(zdo, span.Start));
        // A premade record counts only when it was built against the same history copy at oldAt.
        if (premade < 0 || Premade.ExtraOf(premade) != oldAt) return NotAhead;
        int length = Premade.LengthOf(premade);
        if (length > 0) DeltaCache.Buffer.Run(Premade.BytesOf(premade), Premade.StartOf(premade), length);
        // A premade length of zero or less means no delta and is reported as -1.
        return length <= 0 ? -1 : length;
    }
}
