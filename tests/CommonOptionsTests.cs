/*
 * Runs the program parts "001" and "002" as command lines against scratch reader files and checks
 * their printed output and exit codes for the options every part shares: help, version and banner,
 * listing, choosing a reader, authentication, access modes, service detection, bench, quiet and
 * verbose. Each test makes its own Scratch and disposes of it with using, so files a test writes
 * or deletes stay with that test. Readers are JSON files in the scratch devices folder, and the
 * stub DirectDevice lists them in ordinal order of file name, so a file's name decides its index.
 * Theories run the same checks against both parts.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The common options of SpringCoreProgram, in 001's copy (shared by 003-005) and in 002's own.</summary>
    public class CommonOptionsTests
    {
        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void HelpVersionAndBanner(string part)
        {
            using var s = new Scratch();
            var help = s.Run(part, "--help");
            Assert.Contains("Usage:", help.Out);
            Assert.Contains("--no-service-detect", help.Out);
            Assert.Contains("SpringCoreDirectCli version", s.Run(part, "-V").Out);
            // The banner is recognised by a piece of its drawing rather than by any text.
            Assert.Contains("|_____|", s.Run(part, "-B").Out);
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void ListsReadersWithAndWithoutDetails(string part)
        {
            using var s = new Scratch();
            var list = s.Run(part, "--list");
            Assert.Contains("\t0: Sample One", list.Out);
            // --list prints only the index and the name; -L adds the serial number, version and
            // device path, which the stub reads from data entries 03 and 05 and from the file
            // path.
            Assert.DoesNotContain("Serial Number", list.Out);
            var details = s.Run(part, "-L");
            Assert.Contains("Serial Number: 1A2B3C4D", details.Out);
            Assert.Contains("Version:       1.0.0", details.Out);
            Assert.Contains("Device Path:   " + s.Reader, details.Out);

            // Once the only reader file is gone the folder lists nothing, and the part must say so
            // rather than fail.
            File.Delete(s.Reader);
            Assert.Contains("No SpringCore device found!", s.Run(part, "-l").Out);
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void ListNumbersMatchTheIndexWhenAReaderFailsToOpen(string part)
        {
            using var s = new Scratch();
            // reader-0.json sorts ahead of the sample reader and takes index 0, and since its text
            // is not a reader, opening it fails; the sample reader must still be shown as 1, not
            // renumbered to 0.
            File.WriteAllText(Path.Combine(s.Devices, "reader-0.json"), "not a reader");
            var list = s.Run(part, "-l");
            Assert.Contains("Failed to open SpringCore device at index 0", list.Out);
            Assert.Contains("\t1: Sample One", list.Out);
        }

        [Fact]
        public void SelectsAReaderByIndexOrPatternAndRefusesAWrongIndex()
        {
            using var s = new Scratch();
            // Sets data entry 02 (the product name) of a new reader whose file sorts after the
            // sample reader, so it becomes index 1.
            s.AddReader("reader-2.json", r => r["Data"]["02"] = "Sample Two");

            Assert.Contains("       Sample Two", s.Run("001", "--index=1", "2002", "-t").Out);
            // "*two" selects "Sample Two", so the match ignores case and the star stands for any
            // leading text.
            var matched = s.Run("001", "*two", "2002", "-t");
            Assert.Contains("Matching device 1: Sample Two", matched.Out);
            Assert.Contains("       Sample Two", matched.Out);

            // With two readers, index 2 is out of range, and 002 given no index refuses with "Too
            // many devices" instead of picking one.
            Assert.Contains("Wrong device index", s.Run("001", "--index=2", "2002").Out);
            Assert.Contains("Too many devices", s.Run("002", "--read", "0100").Out);
        }

        [Fact]
        public void AuthenticatesWithTheStoredKeyOnly()
        {
            using var s = new Scratch();
            // The sample reader has no key set, so the stub compares against 16 zero bytes, and 32
            // zero hex digits authenticate both as user and as admin.
            string zero = new string('0', 32);
            Assert.Equal(0, s.Run("001", "-U", zero, "2002").Code);
            Assert.Equal(0, s.Run("002", "--auth-admin=" + zero, "--read", "0201").Code);

            var wrong = s.Run("001", "-A", new string('1', 32), "2002");
            Assert.Contains("Authentication failed", wrong.Out);
            // No "<<<" line, the mark the stub logs for each command sent, may appear after the
            // failed authentication.
            Assert.DoesNotContain("<<<", wrong.Out);
            // Eight hex digits make only 4 bytes, so the key is refused before use.
            Assert.Contains("The key shall be a 16-byte value", s.Run("001", "-U", "00112233", "2002").Out);
            Assert.Contains("Select auth-user or auth-admin, not both", s.Run("002", "-U", zero, "-A", zero, "--read", "0201").Out);
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void AccessPathsAndCompanionDetection(string part)
        {
            using var s = new Scratch();
            // Adds a second reader whose vendor (data entry 01) is Acme instead of SpringCard.
            s.AddReader("reader-2.json", r => r["Data"]["01"] = "Acme");
            foreach (string mode in new[] { "-D", "-P" })
                Assert.Contains("0: Sample One\n\t1: Acme Sample One", s.Run(part, mode, "-l").Out);
            // -p alone keeps only readers whose vendor entry is SpringCard, so the Acme reader
            // drops out, while -D and -P above list both.
            var springCard = s.Run(part, "-p", "-l");
            Assert.Contains("0: Sample One", springCard.Out);
            Assert.DoesNotContain("Acme", springCard.Out);

            // While no Companion URL is known, -C adds nothing to the list, so no reader is found.
            var absent = s.Run(part, "-C", "-l");
            Assert.Contains("NOT running", absent.Out);
            Assert.Contains("No SpringCore device found!", absent.Out);

            // Another live process (this test) holds the shared status, with a Companion's REST URL.
            File.WriteAllText(Path.Combine(s.Temp, "springcore-shared-status.json"),
                "{\"ProcessId\":\"" + Environment.ProcessId + "\",\"ProcessBinary\":\"/opt/companion\",\"RestUri\":\"http://localhost:3999/api\"}");
            // The shared status names a live process other than the part's own, so the part stops,
            // shows that process's binary and REST URL, and lists no reader.
            var refused = s.Run(part, "-l");
            Assert.Contains("already running", refused.Out);
            Assert.Contains("Process:   /opt/companion", refused.Out);
            Assert.Contains("REST API:  http://localhost:3999/api", refused.Out);
            Assert.DoesNotContain("Sample One", refused.Out);

            // With -C the REST URL from the shared status becomes the Companion URL and the
            // readers are listed.
            var companion = s.Run(part, "-C", "-l");
            Assert.Contains("Using Companion with URL=http://localhost:3999/api", companion.Out);
            Assert.Contains("0: Sample One", companion.Out);

            // Both options skip the check of the shared status, so the readers are listed as
            // usual.
            Assert.Contains("0: Sample One", s.Run(part, "--ignore-companion", "-l").Out);
            Assert.Contains("0: Sample One", s.Run(part, "--no-service-detect", "-l").Out);
        }

        [Fact]
        public void BenchQuietAndVerbose()
        {
            using var s = new Scratch();
            // --bench adds the elapsed time to an ordinary run.
            Assert.Contains("Time elapsed: ", s.Run("001", "--bench", "2002").Out);
            var quiet = s.Run("002", "--quiet", "--read", "0202");
            // --quiet keeps the register's value, 0202=0A0B in the sample reader, but drops the
            // "Success" line.
            Assert.Contains("0202=0A0B", quiet.Out);
            Assert.DoesNotContain("Success", quiet.Out);
            var verbose = s.Run("002", "--verbose", "--read", "0202");
            // --verbose turns on the stub's logging: CLA 58 with INS 81 and address 0202 goes out,
            // and status 00 with the value 0A0B comes back.
            Assert.Contains("<<< 58 810202", verbose.Out);
            Assert.Contains(">>> 000A0B", verbose.Out);
            // -v alone takes no level from the option after it.
            Assert.Contains("\t0: Sample One", s.Run("001", "-v", "-l").Out);
            // Given before a command, -v also turns the logging on.
            Assert.Contains("<<< 58 810202", s.Run("002", "-v", "--read", "0202").Out);
        }
    }
}
