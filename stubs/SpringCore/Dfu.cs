// Stand-in for the reader SDK's firmware upgrade (DFU) functions and firmware file format (the README tells the format).
using SpringCard.LibCs;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;

namespace SpringCard.SpringCore.Direct
{
    public partial class DirectDevice
    {
        /// <summary>The bootloader flags, 16 bytes: version, timeout, 2 bytes of flag bits (Present first),
        /// firmware begin, firmware end and RFU (4 bytes each, MSB first).</summary>
        public class BootloaderFlags
        {
            public byte Version, Timeout;
            public bool Present, ColdReset, JustFlashed, HasStorage, HasVegas, HasBattery, HasUsb, HasEthernet, HasAesHW;
            public uint FirmwareBegin, FirmwareEnd, Rfu;

            internal BootloaderFlags(byte[] b)
            {
                Version = b[0];
                Timeout = b[1];
                bool[] bits = Enumerable.Range(0, 9).Select(i => (((b[2] << 8) | b[3]) & (1 << i)) != 0).ToArray();
                Present = bits[0]; ColdReset = bits[1]; JustFlashed = bits[2]; HasStorage = bits[3]; HasVegas = bits[4];
                HasBattery = bits[5]; HasUsb = bits[6]; HasEthernet = bits[7]; HasAesHW = bits[8];
                FirmwareBegin = BinUtils.BytesToUInt32(b.Skip(4).Take(4).ToArray());
                FirmwareEnd = BinUtils.BytesToUInt32(b.Skip(8).Take(4).ToArray());
                Rfu = BinUtils.BytesToUInt32(b.Skip(12).Take(4).ToArray());
            }
        }

        BootloaderFlags Bootloader { get { return new BootloaderFlags(BinConvert.HexToBytes(state.Bootloader)); } }

        public class DFUI
        {
            public enum DfuPart : byte
            {
                Firmware = 0x01
            }

            class Part
            {
                public byte Type;
                public byte[] Meta, Image;
                public uint Crc;
            }

            readonly DirectDevice device;

            internal DFUI(DirectDevice device)
            {
                this.device = device;
            }

            /// <summary>The parts of a firmware file; null when its layout or a CRC is wrong.</summary>
            static List<Part> Parse(byte[] file)
            {
                List<Part> parts = new List<Part>();
                int offset = 0;
                while (offset < file.Length)
                {
                    Part part = new Part { Type = file[offset++] };
                    if ((part.Meta = Take(file, ref offset, 2)) == null || (part.Image = Take(file, ref offset, 4)) == null || (offset + 4 > file.Length))
                        return null;
                    part.Crc = BinUtils.BytesToUInt32(file.Skip(offset).Take(4).ToArray());
                    offset += 4;
                    if (part.Crc != Crc32.HashToUInt32(part.Image))
                        return null;
                    parts.Add(part);
                }
                return (parts.Count > 0) ? parts : null;
            }

            /// <summary>A length (of lengthSize bytes, MSB first) then that many bytes.</summary>
            static byte[] Take(byte[] file, ref int offset, int lengthSize)
            {
                if (offset + lengthSize > file.Length)
                    return null;
                long length = 0;
                for (int i = 0; i < lengthSize; i++)
                    length = (length << 8) | file[offset++];
                if (offset + length > file.Length)
                    return null;
                byte[] result = file.Skip(offset).Take((int)length).ToArray();
                offset += (int)length;
                return result;
            }

            static Part Find(byte[] file, DfuPart type)
            {
                return Parse(file)?.Find(p => p.Type == (byte)type);
            }

            static byte[] Dword(uint value)
            {
                return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
            }

            static string MetaValue(byte[] meta, string key)
            {
                string line = Encoding.UTF8.GetString(meta).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(key + "="));
                return line?.Substring(key.Length + 1);
            }

            public static bool FindDfuPart(byte[] file, DfuPart type, out uint crc, out byte[] meta)
            {
                Part part = Find(file, type);
                crc = (part == null) ? 0 : part.Crc;
                meta = part?.Meta;
                return part != null;
            }

            public static void DumpDfuMeta(byte[] meta)
            {
                foreach (string line in Encoding.UTF8.GetString(meta).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
                    Console.WriteLine(line);
            }

            public static bool DumpDfuDetails(byte[] file)
            {
                List<Part> parts = Parse(file);
                if (parts == null)
                    return false;
                foreach (Part part in parts)
                {
                    Console.WriteLine("Part type {0:X02}{1}", part.Type, (part.Type == (byte)DfuPart.Firmware) ? " (Firmware)" : "");
                    DumpDfuMeta(part.Meta);
                    Console.WriteLine("Size: {0} bytes", part.Image.Length);
                    Console.WriteLine("CRC: {0:X08}", part.Crc);
                }
                return true;
            }

            /// <summary>The context is: mode (00 application, 01 DFU), firmware begin and end (4 bytes each), version text.</summary>
            public static bool DumpContext(byte[] context)
            {
                if ((context == null) || (context.Length < 9))
                    return false;
                Console.WriteLine("Mode: {0}", (context[0] == 0x01) ? "DFU" : "Application");
                Console.WriteLine("Firmware begin: 0x{0:X08}", BinUtils.BytesToUInt32(context.Skip(1).Take(4).ToArray()));
                Console.WriteLine("Firmware end: 0x{0:X08}", BinUtils.BytesToUInt32(context.Skip(5).Take(4).ToArray()));
                Console.WriteLine("Firmware version: {0}", Encoding.UTF8.GetString(context, 9, context.Length - 9));
                return true;
            }

            public bool ReadContext(out byte[] context)
            {
                BootloaderFlags flags = device.Bootloader;
                context = BinUtils.Concat(device.state.InDfu ? (byte)0x01 : (byte)0x00, Dword(flags.FirmwareBegin));
                context = BinUtils.Concat(context, Dword(flags.FirmwareEnd));
                context = BinUtils.Concat(context, Encoding.UTF8.GetBytes(device.GetVersion() ?? ""));
                return true;
            }

            public bool ResetInDFU()
            {
                device.state.InDfu = true;
                return device.Keep();
            }

            public bool Reset()
            {
                return device.Control.Reset();
            }

            public bool Write(byte[] file, bool forceReset, out bool alreadyFlashed)
            {
                alreadyFlashed = false;
                Part firmware = Find(file, DfuPart.Firmware);
                BootloaderFlags flags = device.Bootloader;
                if ((firmware == null) || (flags.FirmwareBegin + firmware.Image.Length > flags.FirmwareEnd))
                    return false;

                alreadyFlashed = BinConvert.ToHex(firmware.Image) == device.state.FirmwareImage;
                if (alreadyFlashed)
                    return !forceReset || Reset();

                device.state.FirmwareImage = BinConvert.ToHex(firmware.Image);
                device.state.Data["05"] = MetaValue(firmware.Meta, "Version") ?? "";
                return Reset();
            }

            /// <summary>The reader's flash from begin up to end (excluded), within the firmware area: FF where nothing was written.</summary>
            public bool ReadBackToFile(string fileName, long begin, long end)
            {
                BootloaderFlags flags = device.Bootloader;
                if ((begin < flags.FirmwareBegin) || (end > flags.FirmwareEnd) || (begin >= end))
                    return false;
                byte[] flash = Enumerable.Repeat((byte)0xFF, (int)(flags.FirmwareEnd - flags.FirmwareBegin)).ToArray();
                byte[] image = BinConvert.HexToBytes(device.state.FirmwareImage) ?? new byte[0];
                image.CopyTo(flash, 0);
                File.WriteAllBytes(fileName, flash.Skip((int)(begin - flags.FirmwareBegin)).Take((int)(end - begin)).ToArray());
                return true;
            }
        }

        public DFUI Dfu { get { return new DFUI(this); } }
    }
}
