/*
 * Read walks the block in a fixed order: a 16-bit flag word, a 4-byte prefab field, then rotation
 * and connection when flagged, then one section per list type. Every step returns the next offset
 * or -1. A -1 carries through, so the sections after it are skipped.
 */
namespace HighSeat;

// Locates the sections of a zdo's data block: flags, prefab, rotation, connection and the
// seven lists. Read fails when the sections do not fill the block exactly.
internal sealed class DataSections {
    public const ushort ConnectionFlag = 1;
    public const ushort LowBits = 255;
    public const ushort KeptFlags = 3840;
    public const ushort RotationFlag = 4096;
    public const int RotationSize = 12;
    public const int ConnectionSize = 13;

    public byte[] Bytes;
    public int End;
    public ushort Flags;
    public int PrefabAt;
    public int RotationAt;
    public int ConnectionAt;
    public readonly int[] ListAt = new int[RecordBytes.Types];
    public readonly int[] ListCount = new int[RecordBytes.Types];
    public readonly int[] ListEnd = new int[RecordBytes.Types];

    /// <summary>
    /// List type t uses bit t+1: type 0 gives 2 and type 1 gives 4, which leaves bit 0 for the
    /// connection.
    /// </summary>
    public static ushort ListFlag(int type) => (ushort)(2 << type);

    public bool Read(byte[] bytes, int at, int length) {
        Bytes = bytes;
        int end = at + length;
        End = end;
        // Six bytes is the least that holds the flag word and the prefab field.
        if (length < 6) return false;
        Flags = RecordBytes.U16(bytes, at);
        PrefabAt = at + 2;
        int p = at + 6;
        RotationAt = Take(ref p, RotationFlag, RotationSize, end);
        ConnectionAt = (Flags & LowBits) != 0 ? Take(ref p, ConnectionFlag, ConnectionSize, end) : -1;
        for (int type = 0; type < RecordBytes.Types && p >= 0; type++) {
            p = (Flags & LowBits) != 0 && (Flags & ListFlag(type)) != 0 ? List(type, p, end) : Empty(type, p);
            ListEnd[type] = p;
        }
        // The end must match exactly, so trailing bytes fail just as an overrun does.
        return p == end;
    }

    private int Take(ref int p, ushort flag, int size, int end) {
        if (p < 0 || (Flags & flag) == 0) return -1;
        int at = p;
        // The start is returned even on overrun, but p becomes -1, so Read then fails.
        p = p + size <= end ? p + size : -1;
        return at;
    }

    private int Empty(int type, int p) {
        ListAt[type] = p;
        ListCount[type] = 0;
        return p;
    }

    private int List(int type, int p, int end) {
        int count = RecordBytes.NumItems(Bytes, ref p, end);
        ListAt[type] = p;
        ListCount[type] = count;
        int stride = RecordBytes.Stride(type);
        if (stride > 0) {
            // Done in long so a huge count cannot wrap; count 3 with stride 8 from offset 100 ends
            // at 124.
            long last = p + (long)count * stride;
            return count >= 0 && last <= end ? (int)last : -1;
        }
        for (int i = 0; i < count && p >= 0; i++) {
            int size = RecordBytes.EntrySize(type, Bytes, p, end);
            p = size < 0 ? -1 : p + size;
        }
        return count >= 0 ? p : -1;
    }
}
