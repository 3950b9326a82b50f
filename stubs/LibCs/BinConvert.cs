// Stand-in for the utility library's hex and binary conversions.
using System;

namespace SpringCard.LibCs
{
    public static class BinConvert
    {
        public static string ToHex(byte value)
        {
            return value.ToString("X02");
        }

        public static string ToHex(byte[] buffer)
        {
            return (buffer == null) ? "" : Convert.ToHexString(buffer);
        }

        public static string tohex(byte[] buffer)
        {
            return ToHex(buffer).ToLowerInvariant();
        }

        public static string ToHex(byte[] buffer, int offset, int length)
        {
            return Convert.ToHexString(buffer, offset, length);
        }

        public static bool IsHex(string text)
        {
            return HexToBytes(text) != null;
        }

        /// <summary>Null when the text is not an even number of hex digits.</summary>
        public static byte[] HexToBytes(string text)
        {
            if (text == null || (text.Length % 2) != 0)
                return null;
            try
            {
                return Convert.FromHexString(text);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public static bool TryHexToBytes(string text, out byte[] bytes, int minLength = 0, int maxLength = int.MaxValue)
        {
            bytes = HexToBytes(text);
            return (bytes != null) && (bytes.Length >= minLength) && (bytes.Length <= maxLength);
        }

        public static byte HexToByte(string text)
        {
            return Convert.ToByte(text, 16);
        }

        public static ushort HexToWord(string text)
        {
            return Convert.ToUInt16(text, 16);
        }

        public static int ParseHexInt32(string text)
        {
            return Convert.ToInt32(text, 16);
        }
    }
}
