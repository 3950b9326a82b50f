/*
 * Drives the 001 and 002 programs end to end through Scratch.Run. Each test gets its own scratch
 * folder, and the reader state kept there persists between runs, so a register written by one run
 * is seen by the next. 001 sends a hex buffer and echoes the request and the reply; 002 reads and
 * writes registers and applies multiconf files. The tests cross-check 002's writes through 001's
 * reply and through Scratch.State. Exit codes are compared as signed values because Run narrows
 * them to sbyte.
 */
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>001 sends one CONTROL buffer; 002 reads and writes registers and applies .multiconf files.</summary>
    public class ControlAndConfigTests
    {
        [Fact]
        public void SendsABufferAndPrintsTheReply()
        {
            using var s = new Scratch();
            // The default class is prefixed to the echoed request, as "<<< 58 2002" shows, and the
            // reply is printed as hex after ">>>". Only --text adds the indented text form of the
            // reply, so the plain run must not contain it.
            var hex = s.Run("001", "2002");
            Assert.Contains("<<< 58 2002", hex.Out);
            Assert.Contains(">>>    0053616D706C65204F6E65", hex.Out);
            Assert.DoesNotContain("       Sample One", hex.Out);
            Assert.Contains("       Sample One", s.Run("001", "--text", "2002").Out);
        }

        [Fact]
        public void RefusesANonHexBufferAndAClassTheReaderDoesNotAnswer()
        {
            using var s = new Scratch();
            // A buffer with non-hex digits is refused with a format message.
            Assert.Contains("Wrong format!", s.Run("001", "20XY").Out);
            // --class replaces the prefixed class byte. With 59 the run reports a class error and
            // exits with -8.
            var other = s.Run("001", "--class", "59", "2002");
            Assert.Contains("<<< 59 2002", other.Out);
            Assert.Contains("Wrong CLAss", other.Out);
            Assert.Equal(-8, other.Code);
        }

        [Fact]
        public void WritesARegisterThatLaterRunsReadBack()
        {
            using var s = new Scratch();
            // Writes go into the scratch reader's state file, so later runs, each a separate
            // process, read the value back.
            Assert.Equal(0, s.Run("002", "--write", "0201=0A0B0C").Code);
            Assert.Contains("0201=0A0B0C", s.Run("002", "--read", "0201").Out);
            // Buffer 81 followed by the register number returns that register through the raw
            // path: the reply is 00 followed by the stored bytes.
            Assert.Contains(">>>    000A0B0C", s.Run("001", "810201").Out);

            // An entry without '=' and one whose register number is not hex are both refused with
            // -1.
            foreach (string bad in new[] { "0201", "ZZ=01" })
            {
                var refused = s.Run("002", "--write", bad);
                Assert.Contains("Invalid argument", refused.Out);
                Assert.Equal(-1, refused.Code);
            }
            // --read also requires a hex register number.
            Assert.Equal(-1, s.Run("002", "--read", "XYZW").Code);
        }

        [Fact]
        public void AppliesAMulticonfFile()
        {
            using var s = new Scratch();
            // Lines starting with # and blank lines are accepted without error. Entries before any
            // section header count as registers, and [samav], [atecc] and [registers] route the
            // entries below them.
            File.WriteAllText(s.In("a.multiconf"), "# comment\n0202=01\n\n[samav]\n00=00112233\n[atecc]\n01=AABB\n[registers]\n0203=CAFE\n");
            // A file path given as the only argument is applied directly; each group is written
            // under its own heading, with its entries tab-indented.
            var applied = s.Run("002", s.In("a.multiconf"));
            Assert.Equal(0, applied.Code);
            Assert.Contains("Writing keys in the SAM AV...\n\t00=00112233", applied.Out);
            Assert.Contains("Writing keys in the ATECC...\n\t01=AABB", applied.Out);
            // Both register entries land in one configuration group, in file order, even though
            // one of them came before any section.
            Assert.Contains("Writing configuration...\n\t0202=01\n\t0203=CAFE", applied.Out);
            // The [registers] entry is really written, as a raw read of 0203 through 001 shows.
            Assert.Contains(">>>    00CAFE", s.Run("001", "810203").Out);
            // --file is an option form of the same path; even with --quiet the written entry still
            // appears in the output.
            Assert.Contains("0202=01", s.Run("002", "--file", s.In("a.multiconf"), "--quiet").Out);

            // A refused write stops the run; the registers written before it stay written.
            s.Run("005", "lock-consts");
            // After lock-consts, 0100 is refused while 0202 stays writable, so this file fails on
            // its second entry.
            File.WriteAllText(s.In("b.multiconf"), "0202=05\n0100=02\n");
            Assert.Contains("Failed to write register 0100", s.Run("002", s.In("b.multiconf")).Out);
            // State reads the reader file directly and confirms that 0202 kept the value written
            // in this run.
            Assert.Equal("05", (string)s.State()["Registers"]["0202"]);
        }

        [Fact]
        public void ReportsAMissingOrMalformedMulticonfFile()
        {
            using var s = new Scratch();
            // -f names the file; a path that was never created yields "not found" and -20.
            var missing = s.Run("002", "-f", s.In("none.multiconf"));
            Assert.Contains("not found", missing.Out);
            Assert.Equal(-20, missing.Code);

            File.WriteAllText(s.In("bad.multiconf"), "0202=01\n[samav]\n0202=01\n");
            var malformed = s.Run("002", "--config", s.In("bad.multiconf"));
            Assert.Contains("line 3", malformed.Out);
            Assert.Equal(-20, malformed.Code);
        }
    }
}
