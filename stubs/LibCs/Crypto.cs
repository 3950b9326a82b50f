// Stand-in for the utility library's cryptography helpers: SHA-256, ECC (P-256), PEM and RSA private keys.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SpringCard.LibCs
{
    public static class SHA256
    {
        public static byte[] Hash(string text)
        {
            return System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text));
        }

        public static byte[] HMAC(byte[] key, byte[] data)
        {
            return HMACSHA256.HashData(key, data);
        }
    }

    public static class PEM
    {
        public static string Create(string label, byte[] der)
        {
            return new string(PemEncoding.Write(label, der));
        }
    }

    public static class ECC
    {
        static ECCurve Curve(string name)
        {
            return ECCurve.CreateFromFriendlyName(name == "P-256" ? "nistP256" : name);
        }

        /// <summary>The private scalar of a PEM EC key; empty when the file holds none.</summary>
        public static byte[] GetPrivateKeyFromPemFile(string fileName, string curveName)
        {
            try
            {
                using (ECDsa key = ECDsa.Create())
                {
                    key.ImportFromPem(File.ReadAllText(fileName));
                    return key.ExportParameters(true).D;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is CryptographicException || e is IOException)
            {
                return new byte[0];
            }
        }

        /// <summary>A PEM public key from an uncompressed point (04, X, Y).</summary>
        public static string PublicKeyPem(string curveName, byte[] point, bool compressed)
        {
            int size = (point.Length - 1) / 2;
            ECParameters parameters = new ECParameters
            {
                Curve = Curve(curveName),
                Q = new ECPoint { X = point[1..(1 + size)], Y = point[(1 + size)..] }
            };
            using (ECDsa key = ECDsa.Create(parameters))
                return key.ExportSubjectPublicKeyInfoPem();
        }
    }
}

namespace SpringCard.LibCs.Crypto
{
    public class RSAPrivateKey
    {
        /// <summary>The key, PKCS#1 DER.</summary>
        internal readonly byte[] Pkcs1;

        RSAPrivateKey(byte[] pkcs1)
        {
            Pkcs1 = pkcs1;
        }

        public static RSAPrivateKey LoadFromPem(string fileName)
        {
            try
            {
                using (RSA key = RSA.Create())
                {
                    key.ImportFromPem(File.ReadAllText(fileName));
                    return new RSAPrivateKey(key.ExportRSAPrivateKey());
                }
            }
            catch (Exception e) when (e is ArgumentException || e is CryptographicException || e is IOException)
            {
                return null;
            }
        }
    }
}
