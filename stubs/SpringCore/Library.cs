// Stand-in for the reader SDK's module information and self-test.
using SpringCard.LibCs;
using System.IO.Hashing;
using System.Text;

namespace SpringCard.SpringCore.Direct
{
    public static class Library
    {
        public static class ModuleInfo
        {
            public static string FullVersion { get { return typeof(Library).Assembly.GetName().Version.ToString(); } }
        }

        /// <summary>Checks the library's hash functions against known answers (FIPS 180-2, RFC 4231, CRC-32 check value).</summary>
        public static bool SelfTest()
        {
            return (BinConvert.ToHex(SHA256.Hash("abc")) == "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD")
                && (BinConvert.ToHex(SHA256.HMAC(Encoding.ASCII.GetBytes("Jefe"), Encoding.ASCII.GetBytes("what do ya want for nothing?")))
                    == "5BDCC146BF60754E6A042426089575C75A003F089D2739839DEC58B964EC3843")
                && (Crc32.HashToUInt32(Encoding.ASCII.GetBytes("123456789")) == 0xCBF43926);
        }
    }
}
