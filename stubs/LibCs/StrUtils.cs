// Stand-in for the utility library's string helpers.
using System;
using System.Text;

namespace SpringCard.LibCs
{
    public static class StrUtils
    {
        public static string ToStr_UTF8(this byte[] buffer, int offset = 0)
        {
            return Encoding.UTF8.GetString(buffer, offset, buffer.Length - offset);
        }

        public static byte[] Base64Decode(string text)
        {
            return Convert.FromBase64String(text);
        }
    }
}
