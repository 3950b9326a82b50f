/*
 * Builds firmware files byte by byte with Part and Be, writes them into the scratch folder and
 * runs 003 against them. Part lays out one part as a type byte, big-endian lengths, the payload
 * and a CRC-32 of the image. Firmware concatenates a type 01 part carrying product and version
 * meta with a type 07 part. The tests check the meta and detail listings, which need no reader,
 * then flashing and the version the reader reports afterwards. They also check the mode shown by
 * --context across resets and flashes, and a flash readback compared against the known image.
 */
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>003: firmware files in the stand-in's format, flashing, the DFU context and readback.</summary>
    public class FlashTests
    {
        /// <summary>
        /// 600 bytes of i*7 truncated to a byte; for example, index 37 gives 259 &amp; 0xFF = 3.
        /// The length exceeds 0x100, which the readback test relies on.
        /// </summary>
        static readonly byte[] Image = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>One part: type, meta length, meta, image length, image, CRC-32 of the image (numbers MSB first).</summary>
        static byte[] Part(byte type, string meta, byte[] image)
        {
            // Meta is encoded as UTF-8, and its byte count goes into the 2-byte length field.
            byte[] m = Encoding.UTF8.GetBytes(meta);
            // The CRC covers only the image, not the type, the lengths or the meta.
            return new[] { type }.Concat(Be(m.Length, 2)).Concat(m).Concat(Be(image.Length, 4)).Concat(image)
                .Concat(Be((long)Crc32.HashToUInt32(image), 4)).ToArray();
        }

        /// <summary>
        /// Big-endian encoding of the low size bytes: Be(600, 4) shifts by 24, 16, 8 and 0 and
        /// yields 00 00 02 58. Bits above size bytes are dropped.
        /// </summary>
        static byte[] Be(long value, int size) => Enumerable.Range(0, size).Select(i => (byte)(value >> (8 * (size - 1 - i)))).ToArray();

        static string Firmware(Scratch s)
        {
            string path = s.In("fw.bin");
            // The type 01 part comes first. Its meta is 33 bytes, so its image starts at offset 1
            // + 2 + 33 + 4 = 40.
            File.WriteAllBytes(path, Part(0x01, "Product=Sample One\nVersion=2.1.0\n", Image).Concat(Part(0x07, "Name=Fonts\n", new byte[] { 1, 2, 3 })).ToArray());
            return path;
        }

        [Fact]
        public void ShowsTheFirmwareMetaWithoutAReader()
        {
            using var s = new Scratch(withReader: false);
            // --file-meta prints only the type 01 part's meta, so the second part's Name line must
            // not show.
            var meta = s.Run("003", "--file-meta", Firmware(s));
            Assert.Equal(0, meta.Code);
            Assert.Contains("Product=Sample One\nVersion=2.1.0", meta.Out);
            Assert.DoesNotContain("Name=Fonts", meta.Out);

            File.WriteAllBytes(s.In("other.bin"), Part(0x07, "Name=Fonts\n", new byte[] { 1 }));
            // A file whose only part is type 07 exits with -21. This is distinct from the -20
            // returned for a path that was never written.
            Assert.Equal(-21, s.Run("003", "--file-meta", s.In("other.bin")).Code);
            Assert.Equal(-20, s.Run("003", "--file-meta", s.In("none.bin")).Code);
        }

        [Fact]
        public void ShowsEveryPartAndRefusesACorruptFile()
        {
            using var s = new Scratch(withReader: false);
            string file = Firmware(s);
            var details = s.Run("003", "--file-details", file);
            // Type 01 is labelled Firmware. Size is the image length, and the CRC is printed as
            // eight uppercase hex digits.
            Assert.Contains("Part type 01 (Firmware)\nProduct=Sample One\nVersion=2.1.0\nSize: 600 bytes\nCRC: " + Crc32.HashToUInt32(Image).ToString("X08"), details.Out);
            Assert.Contains("Part type 07\nName=Fonts\nSize: 3 bytes", details.Out);

            byte[] corrupt = File.ReadAllBytes(file);
            // Offset 40 is the first image byte of the first part, so the stored CRC no longer
            // matches and the file is refused with -21.
            corrupt[40] ^= 0xFF;
            File.WriteAllBytes(file, corrupt);
            Assert.Equal(-21, s.Run("003", "--file-details", file).Code);
        }

        [Fact]
        public void FlashesTheFirmwareOnceAndTheReaderTakesItsVersion()
        {
            using var s = new Scratch();
            string file = Firmware(s);
            // --verbose echoes the exchanges; the flash sends a buffer starting with A0 under the
            // default class.
            var flashed = s.Run("003", "--verbose", "--firmware", file);
            Assert.Contains("<<< 58 A0", flashed.Out);
            Assert.Contains("Firmware written into the device", flashed.Out);
            // After flashing, the reader reports the file's Version meta, both in the -L listing
            // and in a text read of buffer 2005.
            Assert.Contains("Version:       2.1.0", s.Run("001", "-L").Out);
            Assert.Contains("       2.1.0", s.Run("001", "-t", "2005").Out);

            // --pcsc and --file are accepted here. Flashing the same file again goes through a
            // different exchange (22), is reported as already present, and still exits with 0.
            var again = s.Run("003", "--pcsc", "--verbose", "--file", file);
            Assert.Contains("<<< 58 22", again.Out);
            Assert.Contains("The device already has this firmware", again.Out);
            Assert.Equal(0, again.Code);
        }

        [Fact]
        public void DfuModeShowsInTheContextUntilAResetOrAFlash()
        {
            using var s = new Scratch();
            string file = Firmware(s);
            // A fresh reader is in application mode.
            Assert.Contains("Mode: Application", s.Run("003", "--context").Out);
            Assert.Equal(0, s.Run("003", "--reset-dfu").Code);
            var context = s.Run("003", "--context");
            // In DFU mode the context lists the firmware range and the version, followed by a hex
            // line.
            Assert.Contains("Mode: DFU\nFirmware begin: 0x08010000\nFirmware end: 0x08040000\nFirmware version: 1.0.0\n010801000008040000312E302E30", context.Out);

            // Flashing a newer version leaves DFU mode.
            Assert.Contains("Firmware written", s.Run("003", "--file", file).Out);
            Assert.Contains("Mode: Application", s.Run("003", "--context").Out);

            s.Run("003", "--reset-dfu");
            // The file is now already on the reader, so this run leaves the mode at DFU. Only
            // adding --force-reset brings the reader back to application mode.
            s.Run("003", "--file", file);
            Assert.Contains("Mode: DFU", s.Run("003", "--context").Out);
            s.Run("003", "--file", file, "--force-reset");
            Assert.Contains("Mode: Application", s.Run("003", "--context").Out);
        }

        [Fact]
        public void ReadsTheFlashBack()
        {
            using var s = new Scratch();
            s.Run("003", "--file", Firmware(s));
            // Addresses are hex, with or without 0x, and --begin/--begin-addr and --end/--end-addr
            // are aliases. The range 0x08010100..0x08010300 covers 0x200 bytes starting 0x100 into
            // the firmware at 0x08010000.
            Assert.Equal(0, s.Run("003", "--readback", s.In("out.bin"), "--begin", "8010100", "--end-addr", "0x08010300").Code);
            // The expected bytes are image bytes 0x100..599, which is 344 bytes, followed by 0x200
            // - 344 = 168 bytes of 0xFF for the flash beyond the image end.
            Assert.Equal(Image.Skip(0x100).Concat(Enumerable.Repeat((byte)0xFF, 0x200 - (600 - 0x100))), File.ReadAllBytes(s.In("out.bin")));

            // A begin equal to the end is refused before any exchange, even with -v 9, so no "<<<"
            // line appears and the code is -1.
            var refused = s.Run("003", "-v", "9", "--readback", s.In("bad.bin"), "--begin-addr", "8010100", "--end", "8010100");
            Assert.Contains("Please check your [begin] and [end] parameters!", refused.Out);
            Assert.DoesNotContain("<<<", refused.Out);
            Assert.Equal(-1, refused.Code);
        }
    }
}
