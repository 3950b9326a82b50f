/*
 * Exercises the 005 program's maintenance actions on the scratch reader. These cover reading data,
 * counters, battery and bootloader values, setting the clock, saving and restoring defaults,
 * blanking, locks, key authentication and key changes, and creating and checking the seal. Several
 * tests mix in 002 and 004 runs to set up registers or a SAM key pair. Most tests check the effect
 * through Scratch.State as well as through the output. Diversified reproduces the key derivation
 * so that stored keys can be compared exactly.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>005: the reader's data, clock, factory configuration, fuses, keys and seal.</summary>
    public class ToolTests
    {
        /// <summary>
        /// An RSA private key file kept next to the sample reader. seal-create and auth-factory
        /// accept it, while a freshly made key is refused.
        /// </summary>
        static readonly string FactoryKey = Path.Combine(Scratch.Root, "stubs", "factory-key.pem");

        /// <summary>The key as 005 diversifies it: HMAC-SHA256 over 01, the serial number and the key type, 16 bytes.</summary>
        static string Diversified(byte[] key, byte keyType) =>
            Convert.ToHexString(HMACSHA256.HashData(key, new byte[] { 0x01, 0x1A, 0x2B, 0x3C, 0x4D, keyType }), 0, 16);

        [Fact]
        public void ShowsTheReaderData()
        {
            using var s = new Scratch();
            var infos = s.Run("005", "infos");
            // infos prints name=value lines and, unlike the actions that change state, ends
            // without a Success line.
            Assert.Contains("CompleteName=SpringCard Sample One\nVendorName=SpringCard\nProductName=Sample One\nSerialNumber=1A2B3C4D\nVersion=1.0.0\nBatteryRaw=5A01F40A2807D0FF9C\n", infos.Out);
            Assert.DoesNotContain("Success", infos.Out);
            // --no-names keys each value by its two-digit index. --json prints an object with tab
            // indentation and = between key and value.
            Assert.Contains("{\n\t\"00\"=\"SpringCard Sample One\",\n", s.Run("005", "infos", "--no-names", "--json").Out);
            Assert.Contains("Counter00=16\nCounter01=2\n", s.Run("005", "stats").Out);
            // battery prints the voltage with two decimals and the temperature with one.
            Assert.Contains("Level=90\nAccumulator=2000\nCurrent=-100\nVoltage=5.00\nTemperature=26.0", s.Run("005", "battery").Out);
            var flags = s.Run("005", "bootloader-flags").Out;
            Assert.Contains("Version=2\nTimeout=5\nPresent=1\nColdReset=0", flags);
            Assert.Contains("HasAesHW=1\nFirmwareBegin=0x08010000\nFirmwareEnd=0x08040000", flags);
            Assert.Contains("00=0001", s.Run("005", "dump-consts").Out);
            // With -n -j the keys carry names such as Config02, and the object closes with a
            // brace.
            Assert.Contains("\"Config02\"=\"0A0B\"\n}", s.Run("005", "dump-config", "-n", "-j").Out);
            // dump-templates takes --names and --ignore-errors together.
            Assert.Contains("Template00=00", s.Run("005", "dump-templates", "--names", "--ignore-errors").Out);
        }

        [Fact]
        public void GetsAndSetsTheClock()
        {
            using var s = new Scratch();
            // The date and time are given in UTC with --utc and are read back the same way.
            Assert.Equal(0, s.Run("005", "datetime-set", "--date", "2030-01-02", "--time", "03:04:05", "--utc").Code);
            var get = s.Run("005", "datetime-get", "--utc");
            // Only the tens digit of the seconds is checked, so up to four seconds may pass
            // between the set (05) and the get.
            Assert.StartsWith("datetime=2030-01-02 03:04:0", get.Out);
            Assert.DoesNotContain("Success", get.Out);
            // A time on its own keeps the stored date, and single-digit fields such as 9:5 are
            // accepted.
            s.Run("005", "datetime-set", "--time", "9:5", "--utc");
            Assert.StartsWith("datetime=2030-01-02 09:05:0", s.Run("005", "datetime-get", "-u").Out);
            // A date on its own keeps the stored time of day.
            s.Run("005", "datetime-set", "--date", "2031-02-03", "--utc");
            Assert.StartsWith("datetime=2031-02-03 09:05:0", s.Run("005", "datetime-get", "-u").Out);
            // With no date or time the clock follows the host clock, so the stored offset stays
            // below 5 in absolute value.
            s.Run("005", "datetime-set");
            Assert.True(Math.Abs((double)s.State()["ClockOffset"]) < 5);

            // Month 13 and hour 25 are each rejected.
            Assert.Contains("The specified date is invalid", s.Run("005", "datetime-set", "--date", "2030-13-01").Out);
            Assert.Contains("The specified time is invalid", s.Run("005", "datetime-set", "--time", "25:00").Out);
        }

        [Fact]
        public void SavesLoadsAndBlanksTheFactoryConfiguration()
        {
            using var s = new Scratch();
            // 0202 is changed so that load-defaults has something to undo; the sample's default is
            // 0A0B.
            s.Run("002", "--write", "0202=FF");
            Assert.Equal(0, s.Run("005", "load-defaults").Code);
            Assert.Equal("0A0B", (string)s.State()["Registers"]["0202"]);
            s.Run("002", "--write", "0202=FF");
            // save-defaults stores the current registers as the new defaults, so the next
            // load-defaults restores FF instead of 0A0B.
            s.Run("005", "save-defaults");
            s.Run("002", "--write", "0202=01");
            s.Run("005", "load-defaults");
            Assert.Equal("FF", (string)s.State()["Registers"]["0202"]);
            // Each of these actions only has to report Success!.
            foreach (string action in new[] { "apply", "reset", "shutdown", "wink" })
                Assert.Contains("Success!", s.Run("005", action).Out);

            // blank-stats removes every counter from the stats output.
            s.Run("005", "blank-stats");
            Assert.DoesNotContain("Counter", s.Run("005", "stats").Out);
            s.Run("005", "change-key", "user", "BLANK");
            // blank clears the user key, which then reads as null, but keeps the serial number;
            // blank-serno removes the serial number separately.
            s.Run("005", "blank");
            Assert.Null((string)s.State()["UserKey"]);
            Assert.Contains("SerialNumber=1A2B3C4D", s.Run("005", "infos").Out);
            s.Run("005", "blank-serno");
            Assert.DoesNotContain("SerialNumber", s.Run("005", "infos").Out);

            // A second scratch reader, so that blank-all starts from the sample plus a seal; it
            // drops the seal, data item 03 and register 0400.
            using var all = new Scratch();
            all.Run("005", "seal-create", "--key-file=" + FactoryKey);
            all.Run("005", "blank-all");
            var state = all.State();
            Assert.Null((string)state["Seal"]);
            Assert.Null(state["Data"]["03"]);
            Assert.Null(state["Registers"]["0400"]);
        }

        [Fact]
        public void LockedAreasRefuseWritesUntilUnlocked()
        {
            using var s = new Scratch();
            // lock-consts guards register 0100 but not 0201.
            s.Run("005", "lock-consts");
            Assert.Contains("Failed", s.Run("002", "--write", "0100=02").Out);
            Assert.Equal(0, s.Run("002", "--write", "0201=02").Code);
            s.Run("005", "lock-defaults");
            // After lock-defaults, save-defaults fails.
            Assert.Contains("Failed!", s.Run("005", "save-defaults").Out);
            s.Run("005", "seal-create", "--key-file=" + FactoryKey);
            s.Run("005", "seal-lock");
            // A locked seal cannot be erased, and blank leaves it in place, so it still verifies.
            Assert.Contains("Failed to erase the Seal", s.Run("005", "seal-erase").Out);
            s.Run("005", "blank");
            Assert.Contains("Seal OK", s.Run("005", "seal-verify").Out);
            // After the three locks, the state's Fuses value is 11.
            Assert.Equal(11, (int)s.State()["Fuses"]);

            // unlock lifts all three locks at once.
            s.Run("005", "unlock");
            Assert.Equal(0, s.Run("002", "--write", "0100=02").Code);
            Assert.Equal(0, s.Run("005", "save-defaults").Code);
            Assert.Equal(0, s.Run("005", "seal-erase").Code);
        }

        [Fact]
        public void AuthenticatesAndChangesDiversifiedKeys()
        {
            using var s = new Scratch();
            // The blank user key works only undiversified; without --no-div, BLANK is diversified
            // first and the check fails.
            Assert.Contains("Authenticated OK", s.Run("005", "auth-key", "user", "BLANK", "--no-div").Out);
            Assert.Contains("Authentication failed", s.Run("005", "auth-key", "user", "BLANK").Out);

            byte[] key = Convert.FromHexString("00112233445566778899AABBCCDDEEFF");
            // change-key stores the diversified key, not the one given, and prints no Success
            // line.
            var changed = s.Run("005", "change-key", "admin", "00112233445566778899AABBCCDDEEFF");
            Assert.Contains("Change key OK", changed.Out);
            Assert.DoesNotContain("Success", changed.Out);
            // Admin uses key type 02: HMAC-SHA256 under the key over 01 1A 2B 3C 4D 02, keeping
            // the first 16 of 32 bytes as 32 uppercase hex digits.
            Assert.Equal(Diversified(key, 0x02), (string)s.State()["AdminKey"]);
            // Both the key type name and the hex key are accepted in either case.
            Assert.Contains("Authenticated OK", s.Run("005", "auth-key", "ADMIN", "00112233445566778899aabbccddeeff").Out);

            // A passphrase becomes the first 16 bytes of the SHA-256 of its UTF-8 bytes; -N stores
            // that value without diversification.
            byte[] pass = SHA256.HashData(Encoding.UTF8.GetBytes("open sesame")).Take(16).ToArray();
            s.Run("005", "change-pass", "user", "open sesame", "-N");
            Assert.Equal(Convert.ToHexString(pass), (string)s.State()["UserKey"]);
            Assert.Contains("Authenticated OK", s.Run("005", "auth-pass", "user", "open sesame", "-N").Out);

            // pass-to-key prints only the diversified user key (type 01) and a newline.
            var derived = s.Run("005", "pass-to-key", "user", "open sesame");
            Assert.Equal(Diversified(pass, 0x01) + "\n", derived.Out);
            Assert.Equal(0, derived.Code);
            Assert.Contains("Success!", s.Run("005", "auth-reset").Out);

            // Only user and admin are key types, and a key must be exactly 16 bytes, which is 32
            // hex digits.
            Assert.Contains("Please specify either user or admin", s.Run("005", "auth-key", "root", "BLANK").Out);
            Assert.Contains("The key shall be a 16-byte value", s.Run("005", "change-key", "user", "0011").Out);
        }

        [Fact]
        public void AuthenticatesTheFactoryWithItsKeyOnly()
        {
            using var s = new Scratch();
            // Authentication succeeds with the factory key file and fails with a freshly made
            // 2048-bit RSA key.
            Assert.Contains("Authenticated OK", s.Run("005", "auth-factory", "--key-file=" + FactoryKey).Out);
            using RSA other = RSA.Create(2048);
            File.WriteAllText(s.In("other.pem"), other.ExportRSAPrivateKeyPem());
            Assert.Contains("Authentication failed", s.Run("005", "auth-factory", "--key-file=" + s.In("other.pem")).Out);
        }

        [Fact]
        public void CreatesReadsWritesAndVerifiesTheSeal()
        {
            using var s = new Scratch();
            // A fresh reader has no seal, so verification fails with -12.
            var missing = s.Run("005", "seal-verify");
            Assert.Contains("Seal missing -- the device is not genuine", missing.Out);
            Assert.Equal(-12, missing.Code);

            using RSA other = RSA.Create(2048);
            File.WriteAllText(s.In("other.pem"), other.ExportRSAPrivateKeyPem());
            // auth-create with a key other than the factory key reports the computed seal as
            // invalid.
            Assert.Contains("The computed Seal is invalid", s.Run("005", "auth-create", "--key-file=" + s.In("other.pem")).Out);
            Assert.Equal(0, s.Run("005", "seal-create", "--key-file=" + FactoryKey).Code);
            Assert.Contains("Seal OK -- The device is genuine", s.Run("005", "seal-verify").Out);

            // seal-subject writes the same compact form as 004, and unlike 004 its --dump output
            // stays compact too.
            s.Run("005", "seal-subject", s.In("subject.bin"));
            Assert.Equal("CN=Sample One,O=SpringCard,SERIALNUMBER=1A2B3C4D", File.ReadAllText(s.In("subject.bin")));
            Assert.Contains("subject=CN=Sample One,O=SpringCard,SERIALNUMBER=1A2B3C4D", s.Run("005", "seal-subject", "--dump").Out);
            s.Run("005", "seal-get", s.In("seal.bin"));
            // seal-get -d prints the same bytes as uppercase hex after seal=.
            Assert.Contains("seal=" + Convert.ToHexString(File.ReadAllBytes(s.In("seal.bin"))), s.Run("005", "seal-get", "-d").Out);
            // An existing file is not overwritten, and writes into a folder that does not exist
            // report failure for both the subject and the seal.
            Assert.Contains("already exists", s.Run("005", "seal-get", s.In("seal.bin")).Out);
            Assert.Contains("Failed to write the subject", s.Run("005", "seal-subject", s.In("missing/subject.bin")).Out);
            Assert.Contains("Failed to write the Seal", s.Run("005", "seal-get", s.In("missing/seal.bin")).Out);

            Assert.Equal(0, s.Run("005", "seal-erase").Code);
            Assert.Contains("Seal missing", s.Run("005", "seal-verify").Out);
            // seal-set restores the saved seal bytes, which then verify again.
            s.Run("005", "seal-set", s.In("seal.bin"));
            Assert.Contains("Seal OK", s.Run("005", "seal-verify").Out);
            byte[] seal = File.ReadAllBytes(s.In("seal.bin"));
            // Flipping one bit in byte 3 makes the stored seal fail verification.
            seal[3] ^= 1;
            File.WriteAllBytes(s.In("bad.bin"), seal);
            s.Run("005", "seal-set", s.In("bad.bin"));
            Assert.Contains("Seal is invalid -- the device is not genuine", s.Run("005", "seal-verify").Out);
        }

        [Fact]
        public void SealsWithTheSamKeyThroughPcsc()
        {
            using var s = new Scratch();
            // SAM key slot 1 gets a pair, and its public part is saved for the file-based check
            // below.
            s.Run("004", "samav-pki", "1", "genkey");
            s.Run("004", "samav-pki", "1", "getpub", s.In("sam.pem"));
            // Before seal-create-with-sam is run, verification against SAM key 1 fails.
            Assert.Contains("The Seal is invalid", s.Run("005", "seal-verify-with-sam", "--key-index=1").Out);
            Assert.Equal(0, s.Run("005", "seal-create-with-sam").Code);
            Assert.Contains("Seal OK -- The device is genuine", s.Run("005", "seal-verify-with-sam", "--key-index=1").Out);
            // The seal made with the SAM verifies with slot 1's public key given as a file. It
            // does not verify with the default key, nor with SAM slot 0.
            Assert.Contains("Seal OK", s.Run("005", "seal-verify", "--key-file=" + s.In("sam.pem")).Out);
            Assert.Contains("Seal is invalid", s.Run("005", "seal-verify").Out);
            Assert.Contains("Failed to verify the Seal using the SAM", s.Run("005", "seal-verify-with-sam", "--key-index=0").Out);
            // Only the indexes 0 and 1 are accepted.
            Assert.Contains("Key index shall be either 0 or 1", s.Run("005", "seal-verify-with-sam", "--key-index=2").Out);

            // --reader picks a PC/SC reader by name. A pattern that matches nothing exits with
            // -30, and an exact unknown name is reported in quotes.
            Assert.Equal(-30, s.Run("005", "seal-verify-with-sam", "--reader=Other*").Code);
            Assert.Contains("PC/SC reader \"Other\" not found", s.Run("005", "seal-verify-with-sam", "--reader=Other").Out);
            // The second reader has a different data item 02 and no SAM. Its PC/SC name carries
            // that value, and selecting it reports no SAM and exits with -31.
            s.AddReader("reader-2.json", r => { r["Data"]["02"] = "Sample Bare"; r["SamAv"] = null; });
            var noSam = s.Run("005", "--index=0", "seal-verify-with-sam", "--reader=SpringCard Sample Bare Contact 0");
            Assert.Contains("No SAM in reader \"SpringCard Sample Bare Contact 0\"", noSam.Out);
            Assert.Equal(-31, noSam.Code);
        }

        [Fact]
        public void RunsTheLibrarySelfTest()
        {
            using var s = new Scratch();
            // self-test needs no setup and must report Success! with code 0.
            var test = s.Run("005", "self-test");
            Assert.Contains("Success!", test.Out);
            Assert.Equal(0, test.Code);
        }
    }
}
