// Stand-in for the utility library's byte-array helpers (multi-byte numbers MSB first, as in the device protocol).
using System.Linq;

namespace SpringCard.LibCs
{
    public static class BinUtils
    {
        public static byte[] Concat(byte[] a, byte[] b)
        {
            return (a ?? new byte[0]).Concat(b ?? new byte[0]).ToArray();
        }

        public static byte[] Concat(byte[] a, byte b)
        {
            return Concat(a, new byte[] { b });
        }

        public static byte[] Concat(byte a, byte[] b)
        {
            return Concat(new byte[] { a }, b);
        }

        public static byte[] Copy(byte[] buffer, int offset, int length)
        {
            return buffer.Skip(offset).Take(length).ToArray();
        }

        public static ushort BytesToUInt16(byte[] buffer)
        {
            return (ushort)ToNumber(buffer, 2);
        }

        public static uint BytesToUInt32(byte[] buffer)
        {
            return (uint)ToNumber(buffer, 4);
        }

        public static ulong BytesToUInt64(byte[] buffer)
        {
            return ToNumber(buffer, 8);
        }

        public static uint ToDword(byte[] buffer)
        {
            return BytesToUInt32(buffer);
        }

        static ulong ToNumber(byte[] buffer, int length)
        {
            ulong result = 0;
            for (int i = 0; i < length; i++)
                result = (result << 8) | buffer[i];
            return result;
        }
    }
}
