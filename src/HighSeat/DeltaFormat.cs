/*
 * Names the delta RPCs, the per-record tags and field-mask bits, and the offsets of fields in a
 * full record that DeltaRecord reads in place.
 */
namespace HighSeat;

// Packages stay bounded while many new zdos stream at a player at once.
internal static class DeltaFormat {
    public const int Version = 1;
    public const string HelloRpc = "HighSeatPlus_Deltas";
    public const string DataRpc = "HighSeat_ZDODeltas";
    /// <summary>
    /// A stable hash, so every machine computes the same id for the data RPC.
    /// </summary>
    public static readonly int DataHash = StringExtensionMethods.GetStableHashCode(DataRpc);

    public const byte End = 0;
    public const byte Full = 1;

    public const byte Delta = 2;
    public const string FullCopyRpc = "HighSeatPlus_FullCopy";

    public const byte HasOwner = 0x01;
    public const byte HasPosition = 0x02;
    public const int MaxAskedIds = 4096;

    public const int OwnerRevisionAt = 12;
    public const int DataRevisionAt = 14;
    public const int OwnerAt = 18;
    public const int PositionAt = 26;
    public const int DataLengthAt = 38;
    public const int DataAt = 42;
}
