/*
 * Runs the 004 program's samav, samav-pki, samav-rsa, atecc and ataes actions against the scratch
 * reader and checks the results with .NET cryptography. Keys exported by the program are imported
 * with RSA and ECDsa, and the CSR is parsed with CertificateRequest. Hashes are recomputed with
 * SHA256, and a self-signed certificate is round-tripped through the reader. The blank and init
 * actions are checked for the state they leave behind, and the last test pins the messages for
 * malformed command lines.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Tests
{
    /// <summary>004: the reader's SAM AV (hash, PKI, RSA) and its ATECC/ATAES chips.</summary>
    public class SecureElementTests
    {
        [Fact]
        public void BlankSamRefusesPkiCommandsUntilInit()
        {
            using var s = new Scratch();
            // blank leaves the module unable to make RSA keys; genkey then fails with -12 until
            // init is run.
            Assert.Equal(0, s.Run("004", "samav", "blank").Code);
            var refused = s.Run("004", "samav-pki", "1", "genkey");
            Assert.Contains("RSA key generation failed", refused.Out);
            Assert.Equal(-12, refused.Code);
            var init = s.Run("004", "samav", "init");
            Assert.Equal(0, init.Code);
            // init reports OK and then resets the module.
            Assert.Contains("OK\nResetting SAM AV", init.Out);
            Assert.Equal(0, s.Run("004", "samav-pki", "1", "genkey").Code);
        }

        [Fact]
        public void HashesAFile()
        {
            using var s = new Scratch();
            File.WriteAllText(s.In("data.txt"), "hello");
            var hash = s.Run("004", "samav", "hash", s.In("data.txt"));
            // The output has the form SHA256(path)= followed by the lowercase hex digest of the
            // file's bytes.
            Assert.Contains("SHA256(" + s.In("data.txt") + ")= " + Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(s.In("data.txt")))), hash.Out);
        }

        [Fact]
        public void ReadsTheSubjectIntoAFileOrOntoTheConsole()
        {
            using var s = new Scratch();
            Assert.Equal(0, s.Run("004", "samav-pki", "subject", s.In("subject.bin")).Code);
            // The file holds the name without spaces around = or after the commas and with no
            // trailing newline, because ReadAllText is compared exactly.
            Assert.Equal("CN=Sample One,O=SpringCard,SERIALNUMBER=1A2B3C4D", File.ReadAllText(s.In("subject.bin")));
            // --dump prints to the console in a spaced form instead, here with x in the file
            // position.
            Assert.Contains("subject=CN = Sample One, O = SpringCard, SERIALNUMBER = 1A2B3C4D", s.Run("004", "samav-pki", "subject", "x", "--dump").Out);
            // A path whose folder does not exist makes the write fail with a message.
            Assert.Contains("Failed to write the subject", s.Run("004", "samav-pki", "subject", s.In("missing/subject.bin")).Out);
        }

        [Fact]
        public void ManagesTheRsaKeysTheirCsrAndCertificate()
        {
            using var s = new Scratch();
            // Key slot 0 gets a new pair, and getpri and getpub export it as PEM.
            Assert.Equal(0, s.Run("004", "samav-pki", "0", "genkey").Code);
            s.Run("004", "samav-pki", "0", "getpri", s.In("pri.pem"));
            s.Run("004", "samav-pki", "0", "getpub", s.In("pub.pem"));
            using RSA key = RSA.Create();
            key.ImportFromPem(File.ReadAllText(s.In("pri.pem")));
            // The public PEM must match what .NET derives from the private key; Trim drops a
            // trailing newline from the file.
            Assert.Equal(key.ExportSubjectPublicKeyInfoPem(), File.ReadAllText(s.In("pub.pem")).Trim());
            // An existing output file is not overwritten unless -y is given.
            Assert.Contains("already exists", s.Run("004", "samav-pki", "0", "getpub", s.In("pub.pem")).Out);
            Assert.Equal(0, s.Run("004", "samav-pki", "0", "getpub", s.In("pub.pem"), "-y").Code);
            Assert.StartsWith("-----BEGIN PUBLIC KEY-----", s.Run("004", "samav-pki", "0", "getpub", "--dump").Out);

            s.Run("004", "samav-pki", "0", "getcsr", s.In("csr.pem"));
            // The CSR carries the same subject, which .NET prints with spaces, and the slot 0
            // public key.
            var csr = CertificateRequest.LoadSigningRequestPem(File.ReadAllText(s.In("csr.pem")), HashAlgorithmName.SHA256);
            Assert.Equal("CN=Sample One, O=SpringCard, SERIALNUMBER=1A2B3C4D", csr.SubjectName.Name);
            Assert.Equal(key.ExportSubjectPublicKeyInfo(), csr.PublicKey.ExportSubjectPublicKeyInfo());

            // -d is the short form of --dump. Before setcrt there is no certificate to show.
            Assert.Contains("The device does not have a certificate", s.Run("004", "samav-pki", "0", "getcrt", "-d").Out);
            using X509Certificate2 certificate = new CertificateRequest(csr.SubjectName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            File.WriteAllText(s.In("crt.pem"), certificate.ExportCertificatePem());
            // The self-signed certificate, valid for one day, is stored and then read back as
            // identical PEM.
            Assert.Equal(0, s.Run("004", "samav-pki", "0", "setcrt", s.In("crt.pem")).Code);
            s.Run("004", "samav-pki", "0", "getcrt", s.In("crt2.pem"));
            Assert.Equal(certificate.ExportCertificatePem(), File.ReadAllText(s.In("crt2.pem")).Trim());

            using RSA other = RSA.Create(2048);
            File.WriteAllText(s.In("other.pem"), other.ExportRSAPrivateKeyPem());
            // setpri accepts a PKCS#1 RSA private key PEM and replaces the slot's pair, as the
            // next getpub shows.
            Assert.Equal(0, s.Run("004", "samav-pki", "0", "setpri", s.In("other.pem")).Code);
            Assert.Contains(other.ExportSubjectPublicKeyInfoPem(), s.Run("004", "samav-pki", "0", "getpub", "-d").Out);

            // This second reader has no SAM state; --index=1 picks it, and reading the certificate
            // fails there.
            s.AddReader("reader-2.json", r => r["SamAv"] = null);
            Assert.Contains("Failed to read the certificate", s.Run("004", "--index=1", "samav-pki", "0", "getcrt", s.In("crt3.pem")).Out);
        }

        [Fact]
        public void SignsAndVerifiesAHash()
        {
            using var s = new Scratch();
            s.Run("004", "samav-pki", "1", "genkey");
            // The input is a 32-byte SHA-256 digest, not the data itself.
            File.WriteAllBytes(s.In("hash.bin"), SHA256.HashData(new byte[] { 1, 2, 3 }));
            // sign writes the signature to the second file, and verify reads both files back.
            Assert.Equal(0, s.Run("004", "samav-rsa", "1", "sign", s.In("hash.bin"), s.In("sig.bin")).Code);
            Assert.Contains("Verification OK", s.Run("004", "samav-rsa", "1", "verify", s.In("hash.bin"), s.In("sig.bin")).Out);
            // --dump prints the signature instead of writing a file.
            var dumped = s.Run("004", "samav-rsa", "1", "sign", "--dump", s.In("hash.bin"));
            // The dumped signature is a hex line; decoded to bytes, it must verify just as the
            // file does.
            File.WriteAllBytes(s.In("dumped.bin"), Convert.FromHexString(dumped.Out.Trim()));
            Assert.Contains("Verification OK", s.Run("004", "samav-rsa", "1", "verify", s.In("hash.bin"), s.In("dumped.bin")).Out);

            File.WriteAllBytes(s.In("other.bin"), SHA256.HashData(new byte[] { 4 }));
            // A signature over a different digest fails verification.
            Assert.Contains("Failed to verify RSA signature", s.Run("004", "samav-rsa", "1", "verify", s.In("other.bin"), s.In("sig.bin")).Out);
            byte[] signature = File.ReadAllBytes(s.In("sig.bin"));
            // Flipping one bit in byte 10 is enough for verify to fail with -12.
            signature[10] ^= 1;
            File.WriteAllBytes(s.In("sig.bin"), signature);
            Assert.Equal(-12, s.Run("004", "samav-rsa", "1", "verify", s.In("hash.bin"), s.In("sig.bin")).Code);
        }

        [Fact]
        public void ManagesTheAteccKeys()
        {
            using var s = new Scratch();
            Assert.Equal(0, s.Run("004", "atecc", "blank").Code);
            // After blank, key generation at slot 2 fails until init is run.
            Assert.Contains("Failed to generate ECC private key at index 2", s.Run("004", "atecc", "2", "genkey").Out);
            Assert.Equal(0, s.Run("004", "atecc", "init").Code);
            Assert.Equal(0, s.Run("004", "atecc", "2", "genkey").Code);

            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            File.WriteAllText(s.In("ec.pem"), key.ExportECPrivateKeyPem());
            // setpri takes a P-256 EC private key PEM; slot 13 then returns its public key as
            // SubjectPublicKeyInfo PEM.
            Assert.Equal(0, s.Run("004", "atecc", "13", "setpri", s.In("ec.pem")).Code);
            s.Run("004", "atecc", "13", "getpub", s.In("ecpub.pem"));
            Assert.Equal(key.ExportSubjectPublicKeyInfoPem(), File.ReadAllText(s.In("ecpub.pem")).Trim());

            ECParameters p = key.ExportParameters(true);
            // --raw= gives the private scalar as hex, 32 bytes for P-256. getpub --raw prints the
            // public point as X= and Y= lines in uppercase hex.
            Assert.Equal(0, s.Run("004", "atecc", "1", "setpri", "--raw=" + Convert.ToHexString(p.D)).Code);
            var raw = s.Run("004", "atecc", "1", "getpub", "--raw");
            Assert.Contains("X=" + Convert.ToHexString(p.Q.X) + "\nY=" + Convert.ToHexString(p.Q.Y), raw.Out);
            // Two bytes are rejected because a raw key must be 256 bits.
            Assert.Contains("shall be a 256-bit", s.Run("004", "atecc", "1", "setpri", "--raw=0102").Out);
        }

        [Fact]
        public void InitialisesAndBlanksTheAtaes()
        {
            using var s = new Scratch();
            Assert.Equal(0, s.Run("004", "ataes", "blank").Code);
            // blank clears the Initialized flag in the reader state, and init sets it again.
            Assert.False((bool)s.State()["AtAes"]["Initialized"]);
            Assert.Equal(0, s.Run("004", "ataes", "init").Code);
            Assert.True((bool)s.State()["AtAes"]["Initialized"]);
        }

        [Fact]
        public void RefusesBadCommandLines()
        {
            using var s = new Scratch();
            // An unknown target and an unknown sub-action both report an unknown action.
            Assert.Contains("Unknown action", s.Run("004", "tpm", "init").Out);
            Assert.Contains("Unknown action", s.Run("004", "samav-pki", "0", "frobnicate").Out);
            // Export actions need a file name unless --dump is given.
            Assert.Contains("Missing output file name", s.Run("004", "samav-pki", "0", "getpub").Out);
            // verify needs both the digest file and the signature file.
            Assert.Contains("Missing input file name", s.Run("004", "samav-rsa", "0", "verify", s.In("a")).Out);
            Assert.Contains("does not exists", s.Run("004", "samav", "hash", s.In("none")).Out);
            // The key index must be numeric.
            Assert.Contains("A valid key index must be specified", s.Run("004", "atecc", "x", "genkey").Out);
            // protect is recognised, but samav-pki does not support it.
            Assert.Contains("Unsupported action for SamAv", s.Run("004", "samav-pki", "0", "protect").Out);

            // genkey resets the module by default; --keep skips the reset.
            Assert.Contains("Resetting SAM AV", s.Run("004", "samav-pki", "0", "genkey").Out);
            Assert.DoesNotContain("Resetting SAM AV", s.Run("004", "samav-pki", "0", "genkey", "--keep").Out);
        }
    }
}
