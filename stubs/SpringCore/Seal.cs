// Stand-in for the reader SDK's seal and factory authentication: RSASSA-PSS SHA-256 over the seal subject.
using System;
using System.IO;
using System.Security.Cryptography;

namespace SpringCard.SpringCore.Direct
{
    public partial class DirectDevice
    {
        /// <summary>The simulation's factory public key; stubs/factory-key.pem is its private half.</summary>
        const string FactoryPublicKey =
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEArxGrZqP2eJ/2ZrgvxY9MwSw/UUGVShwN0V7ztnD9N0Yv8ilwrTP5yFzs" +
            "sSs0Bg9e5ik4gEhD/n0vJ6ZXrWil6c/NkhMQWtcGNxKejKVd1ggtXkwSH5AyIuhUBKw06krNsAM/RitVixSVGU4L3W2YcZEzz0U7" +
            "M32rWyk3C4xppOtOAcvxmo6Y3KeFZNvi42rRn9uG8H/d0+UInO42fAw9G1Tw7+tYpV2I0t8a7L3o+Oj6I0OMSTBN94SxqdjRX+Fp" +
            "FSTnxap+W1EG65xZ/VAQ3lohVqFkVbPCbfIiIbzxVRhWjpyuVQTvB5kkOFb4VB+XRbmlPOrn4nFjoEYGKhls/wIDAQAB";

        /// <summary>The key in a PEM file (private or public); the factory public key when the file is null.</summary>
        static RSA LoadKey(string keyFileName)
        {
            RSA key = RSA.Create();
            try
            {
                if (keyFileName == null)
                    key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(FactoryPublicKey), out _);
                else
                    key.ImportFromPem(File.ReadAllText(keyFileName));
                return key;
            }
            catch (Exception e) when (e is ArgumentException || e is CryptographicException || e is IOException)
            {
                key.Dispose();
                return null;
            }
        }

        public static byte[] CreateSeal(string keyFileName, byte[] subject)
        {
            using (RSA key = (keyFileName == null) ? null : LoadKey(keyFileName))
            {
                try
                {
                    return key?.SignData(subject, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                }
                catch (CryptographicException)
                {
                    return null;
                }
            }
        }

        public static bool IsSealValid(byte[] subject, byte[] signature)
        {
            return IsSealValid(null, subject, signature);
        }

        public static bool IsSealValid(string keyFileName, byte[] subject, byte[] signature)
        {
            using (RSA key = LoadKey(keyFileName))
                return (key != null) && key.VerifyData(subject, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }

        /// <summary>Succeeds when the key file holds the factory private key: it signs a challenge that the factory public key verifies.</summary>
        public bool AuthenticateFactory(string keyFileName)
        {
            byte[] challenge = RandomNumberGenerator.GetBytes(16);
            byte[] response = (state == null) ? null : CreateSeal(keyFileName, challenge);
            return (response != null) && IsSealValid(challenge, response);
        }
    }
}
