namespace HighSeat;

// A field mask on every record, so owner and position go only when they changed. Offsets are
// relative to the start of a full record.
internal sealed class DeltaRecord {
    private readonly RecordBuffer _data = new RecordBuffer();
    private readonly Diff _diff = new Diff();

    /// <summary>
    /// Returns the bytes appended, or -1 with nothing appended when either data block cannot be
    /// parsed, the new one lost a part or entry, or the delta would not be smaller.
    /// </summary>
    public int Append(RecordBuffer into, byte[] old, int oldAt,
            byte[] now, Records.Span span, uint heldData, ushort heldOwner) {
        int nowAt = span.Start;
        int oldLength = RecordBytes.I32(old, oldAt + DeltaFormat.DataLengthAt);
        int nowLength = RecordBytes.I32(now, nowAt + DeltaFormat.DataLengthAt);
        if (!_diff.Write(old, oldAt + DeltaFormat.DataAt, oldLength,
                now, nowAt + DeltaFormat.DataAt, nowLength, _data)) return -1;

        // Steps are measured from the revisions the peer holds. Steps() has already ensured they
        // are non-negative and fit in an int.
        int dataStep = (int)(span.DataRevision - heldData);
        int ownerStep = span.OwnerRevision - heldOwner;
        byte has = Has(old, oldAt, now, nowAt);
        int size = Size(has, dataStep, ownerStep, _data.Size);
        // A full record costs its length plus one tag byte, so a delta must be strictly shorter
        // than that.
        if (size >= span.Length + 1) return -1;

        Write(into, now, nowAt, has, dataStep, ownerStep);
        return size;
    }

    // Compared in place: nothing is copied just to be asked the question.
    private static byte Has(byte[] old, int oldAt, byte[] now, int nowAt) {
        byte has = 0;
        if (!RecordBytes.Same(old, oldAt + DeltaFormat.OwnerAt, now, nowAt + DeltaFormat.OwnerAt, 8)) {
            has |= DeltaFormat.HasOwner;
        }
        if (!RecordBytes.Same(old, oldAt + DeltaFormat.PositionAt,
                now, nowAt + DeltaFormat.PositionAt, 12)) has |= DeltaFormat.HasPosition;
        return has;
    }

    /// <summary>
    /// The 20 is 1 tag byte, 18 bytes of uid and revisions, and 1 mask byte. Keep this in step with
    /// Write.
    /// </summary>
    private static int Size(byte has, int dataStep, int ownerStep, int dataSize) =>
        20 + RecordBytes.VarintSize(dataStep) + RecordBytes.VarintSize(ownerStep) +
        ((has & DeltaFormat.HasOwner) != 0 ? 8 : 0) +
        ((has & DeltaFormat.HasPosition) != 0 ? 12 : 0) +
        RecordBytes.VarintSize(dataSize) + dataSize;

    private void Write(RecordBuffer into, byte[] now, int nowAt, byte has, int dataStep, int ownerStep) {
        into.U8(DeltaFormat.Delta);
        into.Run(now, nowAt, DeltaFormat.DataRevisionAt + 4);  // uid, owner revision, data revision
        // The field order here must match Size and the reader on the peer.
        into.U8(has);
        into.Varint(dataStep);
        into.Varint(ownerStep);
        if ((has & DeltaFormat.HasOwner) != 0) into.Run(now, nowAt + DeltaFormat.OwnerAt, 8);
        if ((has & DeltaFormat.HasPosition) != 0) into.Run(now, nowAt + DeltaFormat.PositionAt, 12);
        into.Varint(_data.Size);
        into.Run(_data.Bytes, 0, _data.Size);
    }
}
