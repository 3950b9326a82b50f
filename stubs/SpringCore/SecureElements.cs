// Stand-in for the reader's secure elements (a SAM AV and the ATECC/ATAES chips) and the SDK's access to them.
using SpringCard.LibCs;
using SpringCard.LibCs.Crypto;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SpringCard.SpringCore.Direct
{
    /// <summary>The SAM AV: its mode, and per PKI key index (0 or 1) an RSA key (PKCS#1, hex) and a certificate (hex).
    /// The PKI and RSA commands need AV2 mode.</summary>
    class SamAvState
    {
        /// <summary>The SAM's code for SHA-256.</summary>
        public const byte Sha256 = 3;

        public bool Av2 { get; set; }
        public Dictionary<string, string> PkiKeys { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Certificates { get; set; } = new Dictionary<string, string>();

        public RSA Key(byte index)
        {
            string hex;
            if (!Av2 || (index > 1) || !PkiKeys.TryGetValue(index.ToString(), out hex))
                return null;
            RSA key = RSA.Create();
            key.ImportRSAPrivateKey(BinConvert.HexToBytes(hex), out _);
            return key;
        }

        public bool Hash(byte algorithm, byte[] data, out byte[] hash)
        {
            hash = (Av2 && (algorithm == Sha256)) ? System.Security.Cryptography.SHA256.HashData(data) : null;
            return hash != null;
        }

        /// <summary>RSASSA-PSS (PKCS#1 v2.1) over a SHA-256 hash.</summary>
        public bool Sign(byte index, byte algorithm, byte[] hash, out byte[] signature)
        {
            signature = null;
            using (RSA key = Key(index))
                if ((key != null) && (algorithm == Sha256) && (hash.Length == 32))
                    signature = key.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            return signature != null;
        }

        public bool Verify(byte index, byte algorithm, byte[] hash, byte[] signature)
        {
            using (RSA key = Key(index))
                return (key != null) && (algorithm == Sha256) && (signature != null) && key.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
    }

    /// <summary>An ATECC or ATAES chip: initialised or blank, and the ECC private keys by slot (hex).</summary>
    class ChipState
    {
        public bool Initialized { get; set; }
        public Dictionary<string, string> Keys { get; set; } = new Dictionary<string, string>();
    }

    public partial class DirectDevice
    {
        /// <summary>The reader's X509 subject, which is also the subject of its seal.</summary>
        byte[] Subject
        {
            get { return System.Text.Encoding.UTF8.GetBytes(string.Format("CN={0},O={1},SERIALNUMBER={2}", state.Text(0x02), state.Text(0x01), state.Text(0x03))); }
        }

        public SamAvI SamAv { get { return new SamAvI(this); } }
        public AtCryptoI AtCrypto { get { return new AtCryptoI(this); } }

        public class SamAvI
        {
            readonly DirectDevice device;
            SamAvState Sam { get { return device.state.SamAv; } }
            /// <summary>A SAM in AV2 mode, which the PKI and RSA commands need.</summary>
            bool Av2 { get { return (Sam != null) && Sam.Av2; } }

            internal SamAvI(DirectDevice device)
            {
                this.device = device;
            }

            /// <summary>
            /// These three only check that the reader's state has a SAM, and nothing is exchanged;
            /// the SDK's class talks to the SAM through the reader.
            /// </summary>
            public bool Open() { return Sam != null; }
            public bool HostAuth() { return Sam != null; }
            public bool Close() { return Sam != null; }

            public bool FormatAv2()
            {
                if (Sam == null)
                    return false;
                Sam.Av2 = true;
                return device.Keep();
            }

            /// <summary>Clears the keys and certificates and leaves AV2 mode.</summary>
            public bool RestoreFactoryDefaults()
            {
                if (Sam == null)
                    return false;
                device.state.SamAv = new SamAvState();
                return device.Keep();
            }

            public bool PkiGenerateHash(byte algorithm, byte[] data, out byte[] hash)
            {
                hash = null;
                return (Sam != null) && Sam.Hash(algorithm, data, out hash);
            }

            public bool PkiGetCertificateSubject(out byte[] subject)
            {
                subject = device.Subject;
                return true;
            }

            public bool PkiGenRsa(byte index)
            {
                if (!Av2 || (index > 1))
                    return false;
                // The key pair is made on the host and its private key is kept as hex in the
                // reader's file, whereas a SAM AV2 creates the pair inside the SAM.
                using (RSA key = RSA.Create(2048))
                    Sam.PkiKeys[index.ToString()] = BinConvert.ToHex(key.ExportRSAPrivateKey());
                return device.Keep();
            }

            public bool PkiSetPrivateKey(byte index, RSAPrivateKey key)
            {
                if (!Av2 || (index > 1))
                    return false;
                Sam.PkiKeys[index.ToString()] = BinConvert.ToHex(key.Pkcs1);
                return device.Keep();
            }

            public bool PkiGetPrivateKey(byte index, out byte[] key)
            {
                using (RSA rsa = Sam?.Key(index))
                    key = rsa?.ExportRSAPrivateKey();
                return key != null;
            }

            public bool PkiGetPublicKey(byte index, out byte[] key)
            {
                using (RSA rsa = Sam?.Key(index))
                    key = rsa?.ExportSubjectPublicKeyInfo();
                return key != null;
            }

            public bool PkiGetX509Csr(byte index, out byte[] csr)
            {
                csr = null;
                using (RSA rsa = Sam?.Key(index))
                {
                    if (rsa == null)
                        return false;
                    X500DistinguishedName subject = new X500DistinguishedName(System.Text.Encoding.UTF8.GetString(device.Subject));
                    csr = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequest();
                }
                return true;
            }

            public bool PkiSetCertificate(byte index, byte[] certificate)
            {
                if (!Av2 || (index > 1))
                    return false;
                Sam.Certificates[index.ToString()] = BinConvert.ToHex(certificate);
                return device.Keep();
            }

            public bool PkiGetCertificate(byte index, out byte[] certificate)
            {
                string hex = null;
                certificate = (Av2 && (index <= 1) && Sam.Certificates.TryGetValue(index.ToString(), out hex)) ? BinConvert.HexToBytes(hex) : null;
                return Av2 && (index <= 1);
            }

            public bool PkiGenerateSignature(byte index, byte algorithm, byte[] hash, out byte[] signature)
            {
                signature = null;
                return (Sam != null) && Sam.Sign(index, algorithm, hash, out signature);
            }

            public bool PkiVerifySignature(byte index, byte algorithm, byte[] hash, byte[] signature)
            {
                return (Sam != null) && Sam.Verify(index, algorithm, hash, signature);
            }
        }

        public class AtCryptoI
        {
            public enum Chip
            {
                ATECC608A,
                ATAES132A
            }

            readonly DirectDevice device;

            internal AtCryptoI(DirectDevice device)
            {
                this.device = device;
            }

            ChipState State(Chip chip)
            {
                return (chip == Chip.ATECC608A) ? device.state.AtEcc : device.state.AtAes;
            }

            public bool Init(Chip chip)
            {
                if (State(chip) == null)
                    return false;
                State(chip).Initialized = true;
                return device.Keep();
            }

            public bool Blank(Chip chip)
            {
                if (State(chip) == null)
                    return false;
                State(chip).Initialized = false;
                State(chip).Keys.Clear();
                return device.Keep();
            }

            /// <summary>The key slots 0 to 13 of an initialised ATECC.</summary>
            bool SlotUsable(byte index)
            {
                ChipState chip = State(Chip.ATECC608A);
                return (chip != null) && chip.Initialized && (index <= 13);
            }

            public bool SetEccPrivateKey(byte index, byte[] key, bool encrypted)
            {
                if (!SlotUsable(index) || (key.Length != 32))
                    return false;
                State(Chip.ATECC608A).Keys[index.ToString()] = BinConvert.ToHex(key);
                return device.Keep();
            }

            public bool GenerateEccPrivateKey(byte index)
            {
                // The P-256 key is made on the host and its private scalar is stored as given,
                // whereas an ATECC608A generates private keys inside the chip.
                using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                    return SetEccPrivateKey(index, key.ExportParameters(true).D, true);
            }

            public bool GetEccPublicKey(byte index, out byte[] key)
            {
                key = null;
                string hex;
                if (!SlotUsable(index) || !State(Chip.ATECC608A).Keys.TryGetValue(index.ToString(), out hex))
                    return false;
                ECParameters parameters = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = BinConvert.HexToBytes(hex) };
                using (ECDsa ecc = ECDsa.Create(parameters))
                {
                    ECPoint q = ecc.ExportParameters(false).Q;
                    key = q.X.Concat(q.Y).ToArray();
                }
                return true;
            }
        }
    }
}
