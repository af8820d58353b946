namespace HighSeat;

// Little-endian reads and the varint decoding a saved object record needs.
internal static class RecordBytes
{
	public const int Types = 7;
	private const int Strings = 5;
	private const int ByteArrays = 6;

	public static ushort U16(byte[] b, int p) => (ushort)(b[p] | (b[p + 1] << 8));
	/// <summary>
	/// The top byte shifted by 24 can set the sign bit, so the result may be negative.
	/// </summary>
	public static int I32(byte[] b, int p)
		=> b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24);
	public static uint U32(byte[] b, int p) => (uint)I32(b, p);
	public static long I64(byte[] b, int p)
		=> ((uint)I32(b, p)) | ((long)I32(b, p + 4) << 32);

	/// <summary>Whether two byte ranges hold the same bytes.</summary>
	public static bool Same(byte[] a, int at, byte[] b, int bt, int length)
	{
		for (int k = 0; k < length; k++) if (a[at + k] != b[bt + k]) return false;
		return true;
	}

	/// <summary>
	/// A varint: seven bits per byte, low group first, at most five bytes.
	/// <c>-1</c> means the bytes end inside the value or the value is negative.
	/// </summary>
	public static int Varint(byte[] b, ref int p, int end)
	{
		int value = 0;
		// Five groups of seven bits. For example, 0xAC 0x02 gives 44 | 2 << 7 = 300.
		for (int shift = 0; shift < 35; shift += 7)
		{
			if (p >= end) return -1;
			byte got = b[p++];
			value |= (got & 0x7f) << shift;
			// A fifth byte that sets bit 31 yields a negative value, reported as -1.
			if ((got & 0x80) == 0) return value >= 0 ? value : -1;
		}
		return -1;
	}

	// A section's item count: one byte below 128, else two bytes with the high bit
	// of the first set, so 32767 at most.
	public static int NumItems(byte[] b, ref int p, int end)
	{
		if (p >= end) return -1;
		int first = b[p++];
		if ((first & 0x80) == 0) return first;
		if (p >= end) return -1;
		// For example, 0x81 0x02 gives 1 << 8 | 2 = 258.
		return ((first & 0x7f) << 8) | b[p++];
	}

	// -1 when the record does not fit before end, else its whole size: a 4-byte key,
	// then the type's fixed width, or for strings a varint length and its bytes, or
	// for byte arrays an Int32 length and its bytes.
	public static int EntrySize(int type, byte[] b, int p, int end)
	{
		int q = p + 4;
		if (q > end) return -1;
		// The type must be 0 to 6, or the table index fails.
		long size = FixedSize[type];
		if (type == Strings)
		{
			int at = q;
			int n = Varint(b, ref at, end);
			// The size is the length prefix's bytes plus the string's bytes.
			size = n < 0 ? -1 : (at - q) + n;
		}
		else if (type == ByteArrays)
		{
			int n = q + 4 > end ? -1 : I32(b, q);
			size = n < 0 ? -1 : 4L + n;
		}
		// The size is a long, so a huge declared length cannot overflow the bound check.
		return size >= 0 && q + size <= end ? 4 + (int)size : -1;
	}

	/// <summary>
	/// The whole width of a record of a fixed-size type - key and value -
	/// or 0 for a type whose size varies per record.
	/// </summary>
	public static int Stride(int type) => FixedSize[type] <= 0 ? 0 : 4 + FixedSize[type];

	/// <summary>The bytes <see cref="Varint"/> takes to hold a value.</summary>
	public static int VarintSize(int value)
	{
		int size = 1;
		// The cast to uint makes a negative value count as five bytes. 300 takes two.
		for (uint rest = (uint)value; rest >= 0x80; rest >>= 7) size++;
		return size;
	}

	// Value widths per type; strings and byte arrays vary per record.
	private static readonly int[] FixedSize = { 4, 12, 16, 4, 8, 0, 0 };
}
