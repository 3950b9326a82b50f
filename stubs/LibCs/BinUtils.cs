// Stand-in for the utility library's byte-array helpers (multi-byte numbers MSB first, as in the device protocol).
using System;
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

        public static uint BytesToUInt32(byte[] buffer)
        {
            return (uint)ToNumber(buffer, 4);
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
