/*
 * Appends little-endian integers, raw float bits, count prefixes and UTF-8 strings to a byte array
 * that grows as needed. Size marks how much of Bytes is in use. The same bytes can then be copied
 * straight into a ZPackage.
 */
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace HighSeat
{
    /// A growing byte buffer that records are written into in the layout of
    /// ZPackage, so they can be copied into a package as they stand.
    internal sealed class RecordBuffer
    {
        /// <summary>
        /// The buffer starts at 64 KiB.
        /// </summary>
        private const int StartSize = 64 * 1024;
        /// <summary>
        /// Room may replace this array with a larger one, so a reference taken before a write can
        /// be stale afterwards.
        /// </summary>
        public byte[] Bytes = new byte[StartSize];
        public int Size;

        public void Clear()
        {
            Size = 0;
        }

        public void U8(byte value)
        {
            Room(1);
            Bytes[Size++] = value;
        }

        public void U16(ushort value)
        {
            Room(2);
            // Low byte first, as in the rest of the buffer.
            Bytes[Size] = (byte)value;
            Bytes[Size + 1] = (byte)(value >> 8);
            Size += 2;
        }

        public void I32(int value)
        {
            Room(4);
            Put(Size, value);
            Size += 4;
        }

        /// <summary>
        /// Put neither checks room nor moves Size. It overwrites four bytes already written, such
        /// as a length slot filled in after its contents.
        /// </summary>
        public void Put(int at, int value)
        {
            Bytes[at] = (byte)value;
            Bytes[at + 1] = (byte)(value >> 8);
            Bytes[at + 2] = (byte)(value >> 16);
            Bytes[at + 3] = (byte)(value >> 24);
        }

        public void I64(long value)
        {
            // Low half then high half, so the eight bytes come out little-endian.
            I32((int)value);
            I32((int)(value >> 32));
        }

        public void F32(float value)
        {
            Bits bits;
            // Int is zeroed only so the struct is definitely assigned; Float then overlays the
            // same four bytes.
            bits.Int = 0;
            bits.Float = value;
            I32(bits.Int);
        }

        public void Vec3(Vector3 value)
        {
            F32(value.x);
            F32(value.y);
            F32(value.z);
        }

        public void Quat(Quaternion value)
        {
            F32(value.x);
            F32(value.y);
            F32(value.z);
            F32(value.w);
        }

        public void Id(ZDOID id)
        {
            I64(id.UserID);
            I32((int)id.ID);
        }

        public void Count(int count)
        {
            // Under 128 takes one byte. Otherwise two bytes: the high byte with bit 7 set, then
            // the low byte, so 300 becomes 0x81, 0x2C.
            if (count < 0x80) U8((byte)count);
            else
            {
                U8((byte)((count >> 8) | 0x80));
                U8((byte)count);
            }
        }

        public void Text(string value)
        {
            // The byte length prefix, not the character count, leads the string.
            int bytes = Utf8.GetByteCount(value);
            Varint(bytes);
            Room(bytes);
            Size += Utf8.GetBytes(value, 0, value.Length, Bytes, Size);
        }

        public void ByteArray(byte[] value)
        {
            I32(value.Length);
            Run(value, 0, value.Length);
        }

        public void Run(byte[] source, int at, int length)
        {
            Room(length);
            System.Buffer.BlockCopy(source, at, Bytes, Size, length);
            Size += length;
        }

        public void Varint(int value)
        {
            uint left = (uint)value;
            // Seven bits per byte, lowest first, with bit 7 set on each byte but the last, so 300
            // becomes 0xAC, 0x02. A negative value is read as unsigned and takes five bytes.
            while (left >= 0x80)
            {
                U8((byte)(left | 0x80));
                left >>= 7;
            }
            U8((byte)left);
        }

        /// <summary>
        /// Built with throwOnInvalid true, so an invalid string throws instead of writing
        /// replacement bytes.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        private void Room(int more)
        {
            if (Size + more <= Bytes.Length) return;
            int to = Bytes.Length;
            while (to < Size + more) to *= 2;
            System.Array.Resize(ref Bytes, to);
        }

        /// A float's bits read as an int.
        [StructLayout(LayoutKind.Explicit)]
        private struct Bits
        {
            [FieldOffset(0)]
            public int Int;

            [FieldOffset(0)]
            public float Float;
        }
    }
}
