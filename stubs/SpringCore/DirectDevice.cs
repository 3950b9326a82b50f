// Stand-in for the reader SDK's device class; the simulated reader behind it answers the Direct protocol (CONTROL class only).
using SpringCard.LibCs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SpringCard.SpringCore.Direct
{
    public partial class DirectDevice
    {
        public enum CLA : byte
        {
            CONTROL = 0x58
        }

        [Flags]
        public enum ListMode
        {
            DirectUsb = 0x01,
            SpringCoreLikePcsc = 0x02,
            AnyPcsc = 0x04,
            Companion = 0x08
        }

        public enum KeySelect : byte
        {
            UserKey = 0x01,
            AdminKey = 0x02
        }

        public class IncomingEvent
        {
        }

        // The status byte that starts every answer.
        const byte StaOk = 0x00, StaUnknownInstruction = 0x01, StaWrongParameters = 0x02, StaLocked = 0x03;

        // The fuse bits (LockFuses) and what they lock.
        const int FuseConstants = 0x01, FuseDefaults = 0x02, FuseSeal = 0x08;

        public static bool UseLogger = false;

        readonly string path;
        DeviceState state;

        DirectDevice(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Each .json file in the folder named by SPRINGCORE_DEVICES stands for one reader, and the
        /// list is sorted by ordinal file name; the SDK's class enumerates the readers that are
        /// actually attached instead.
        /// </summary>
        public static List<string> GetList(ListMode mode)
        {
            List<string> result = new List<string>();
            string folder = Environment.GetEnvironmentVariable("SPRINGCORE_DEVICES");
            bool all = (mode & (ListMode.DirectUsb | ListMode.AnyPcsc)) != 0;
            if (((mode & ListMode.Companion) != 0) && (CompanionDirectDevice.DetectedApiUrl != null))
                all = true;
            // The SpringCore-like PC/SC mode alone lists only the readers whose vendor is SpringCard.
            bool listed = all || ((mode & ListMode.SpringCoreLikePcsc) != 0);
            if (listed && !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                result.AddRange(Directory.GetFiles(folder, "*.json").Where(file => all || string.Equals(DeviceState.Load(file)?.Text(0x01), "SpringCard", StringComparison.OrdinalIgnoreCase)));
                result.Sort(StringComparer.Ordinal);
            }
            return result;
        }

        public static DirectDevice Create(List<string> devices, int index, BlockingCollection<IncomingEvent> eventQueue = null)
        {
            if ((devices == null) || (index < 0) || (index >= devices.Count))
                return null;
            return new DirectDevice(devices[index]);
        }

        public static DirectDevice CreateNoDevice()
        {
            return new DirectDevice(null);
        }

        /// <summary>
        /// Opening only loads the reader's JSON file, and fails on a null path or a file that does
        /// not load; the SDK's class opens a connection to a physical reader instead.
        /// </summary>
        public bool Open()
        {
            state = (path == null) ? null : DeviceState.Load(path);
            return state != null;
        }

        public void Close()
        {
            if (state != null)
                state.Save(path);
            state = null;
        }

        /// <summary>Writes the reader's file back at once, as a device keeps each change.</summary>
        bool Keep()
        {
            state.Save(path);
            return true;
        }

        public bool Exchange(CLA cla, byte ins, byte[] data, int timeout)
        {
            byte[] answer;
            return Exchange(cla, BinUtils.Concat(ins, data), out answer, timeout) && (answer[0] == StaOk);
        }

        public bool Exchange(CLA cla, byte[] command, out byte[] answer, int timeout)
        {
            answer = null;
            if (UseLogger)
                Logger.Debug("<<< {0:X02} {1}", (byte)cla, BinConvert.ToHex(command));
            if (cla != CLA.CONTROL)
            {
                Logger.Error("Wrong CLAss");
                return false;
            }
            if ((state == null) || (command == null) || (command.Length == 0))
                return false;

            answer = Reader(command[0], command.Skip(1).ToArray());
            if (UseLogger)
                Logger.Debug(">>> {0}", BinConvert.ToHex(answer));
            return true;
        }

        /// <summary>The simulated reader's CONTROL instructions: INS and data in, STA and data out.</summary>
        byte[] Reader(byte ins, byte[] data)
        {
            switch (ins)
            {
                case 0x20:
                    if (data.Length != 1)
                        return new byte[] { StaWrongParameters };
                    return Answer(ReadData(data[0]));

                case 0x81:
                    if (data.Length != 2)
                        return new byte[] { StaWrongParameters };
                    string value;
                    state.Registers.TryGetValue(BinConvert.ToHex(data), out value);
                    return Answer(BinConvert.HexToBytes(value));

                case 0x82:
                    if (data.Length < 3)
                        return new byte[] { StaWrongParameters };
                    if ((data[0] == 0x01) && ((state.Fuses & FuseConstants) != 0))
                        return new byte[] { StaLocked };
                    state.Registers[BinConvert.ToHex(data, 0, 2)] = BinConvert.ToHex(data, 2, data.Length - 2);
                    Keep();
                    return Answer(null);

                case 0x22:
                case 0xA0:
                    return Answer(null);

                case 0x83:
                    if ((data.Length != 0) && (data.Length != 2))
                        return new byte[] { StaWrongParameters };
                    LoadFactoryConfig((data.Length == 0) ? 0x0002 : ((data[0] << 8) | data[1]));
                    Keep();
                    return Answer(null);

                case 0x84:
                    if ((state.Fuses & FuseDefaults) != 0)
                        return new byte[] { StaLocked };
                    state.Defaults = Area(0x02);
                    Keep();
                    return Answer(null);

                case 0x85:
                    DateTime now = DateTime.UtcNow.AddSeconds(state.ClockOffset);
                    return Answer(new byte[] { (byte)(now.Year >> 8), (byte)now.Year, (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second });

                case 0x86:
                    if (data.Length != 7)
                        return new byte[] { StaWrongParameters };
                    DateTime set = new DateTime((data[0] << 8) | data[1], data[2], data[3], data[4], data[5], data[6], DateTimeKind.Utc);
                    state.ClockOffset = (set - DateTime.UtcNow).TotalSeconds;
                    Keep();
                    return Answer(null);

                case 0x8E:
                    state.InDfu = false;
                    Keep();
                    return Answer(null);

                case 0x8F:
                case 0x9F:
                    return Answer(null);

                default:
                    return new byte[] { StaUnknownInstruction };
            }
        }

        /// <summary>The registers of one area (0x01 constants, 0x02 configuration, 0x03 templates, 0x04 statistics).</summary>
        Dictionary<string, string> Area(byte area)
        {
            return state.Registers.Where(r => r.Key.StartsWith(BinConvert.ToHex(area))).ToDictionary(r => r.Key, r => r.Value);
        }

        /// <summary>Blanks what the mask names: 0001 statistics, 0002 configuration (back to the saved
        /// defaults), 0004 templates, 0008 the seal (unless it is locked), 0010 the AES keys, 0020 the serial number.</summary>
        void LoadFactoryConfig(int mask)
        {
            foreach (var area in new[] { (0x0001, (byte)0x04), (0x0002, (byte)0x02), (0x0004, (byte)0x03) })
                if ((mask & area.Item1) != 0)
                    foreach (string address in Area(area.Item2).Keys)
                        state.Registers.Remove(address);
            if ((mask & 0x0002) != 0)
                foreach (var register in state.Defaults)
                    state.Registers[register.Key] = register.Value;
            if (((mask & 0x0008) != 0) && ((state.Fuses & FuseSeal) == 0))
                state.Seal = null;
            if ((mask & 0x0010) != 0)
                state.UserKey = state.AdminKey = null;
            if ((mask & 0x0020) != 0)
                state.Data.Remove("03");
        }

        static byte[] Answer(byte[] data)
        {
            return BinUtils.Concat(StaOk, data);
        }

        byte[] ReadData(byte id)
        {
            if (id == 0x00)
                return Encoding.UTF8.GetBytes(state.CompleteName());
            string value;
            if (!state.Data.TryGetValue(BinConvert.ToHex(id), out value))
                return null;
            return (id < 0x80) ? Encoding.UTF8.GetBytes(value) : BinConvert.HexToBytes(value);
        }

        bool Execute(byte ins, byte[] data, out byte[] answerData)
        {
            answerData = null;
            byte[] command = BinUtils.Concat(ins, data);
            byte[] answer;
            if (!Exchange(CLA.CONTROL, command, out answer, 1000) || (answer[0] != StaOk))
                return false;
            answerData = answer.Skip(1).ToArray();
            return true;
        }

        string GetDataText(byte id)
        {
            byte[] data;
            if (!Execute(0x20, new byte[] { id }, out data) || (data.Length == 0))
                return null;
            return Encoding.UTF8.GetString(data);
        }

        public string GetVendorName() { return GetDataText(0x01); }
        public string GetProductName() { return GetDataText(0x02); }
        public string GetSerialNumber() { return GetDataText(0x03); }
        public string GetVersion() { return GetDataText(0x05); }

        /// <summary>
        /// Compares the given key with the stored one on the host, with no exchange with the
        /// reader, and a key that was never set counts as 16 zero bytes; the SDK's class
        /// authenticates by an exchange with the reader.
        /// </summary>
        public bool AuthenticateAes(KeySelect key, byte[] value)
        {
            return (state != null) && (value != null) && value.SequenceEqual(StoredKey(key));
        }

        public bool ChangeKeyAes(KeySelect key, byte[] value)
        {
            if ((state == null) || (value == null) || (value.Length != 16))
                return false;
            if (key == KeySelect.AdminKey)
                state.AdminKey = BinConvert.ToHex(value);
            else
                state.UserKey = BinConvert.ToHex(value);
            return Keep();
        }

        public bool ResetAuthentication()
        {
            return state != null;
        }

        byte[] StoredKey(KeySelect key)
        {
            string hex = (key == KeySelect.AdminKey) ? state.AdminKey : state.UserKey;
            return BinConvert.HexToBytes(hex) ?? new byte[16];
        }

        public ControlI Control { get { return new ControlI(this); } }

        /// <summary>The Control commands, each sent through Exchange.</summary>
        public class ControlI
        {
            readonly DirectDevice device;

            internal ControlI(DirectDevice device)
            {
                this.device = device;
            }

            public bool ReadRegister(ushort address, out byte[] value)
            {
                return device.Execute(0x81, new byte[] { (byte)(address >> 8), (byte)address }, out value);
            }

            public bool WriteRegister(ushort address, byte[] value)
            {
                return Execute(0x82, BinUtils.Concat(new byte[] { (byte)(address >> 8), (byte)address }, value));
            }

            bool Execute(byte ins, byte[] data = null)
            {
                byte[] answer;
                return device.Execute(ins, data, out answer);
            }

            public bool Reset() { return Execute(0x8E); }
            public bool LoadFactoryConfig() { return Execute(0x83); }
            public bool LoadFactoryConfigEx(ushort mask) { return Execute(0x83, new byte[] { (byte)(mask >> 8), (byte)mask }); }
            public bool SaveFactoryConfig() { return Execute(0x84); }
            public bool ReloadConfig() { return Execute(0x8F); }
            public bool Wink() { return Execute(0x9F); }
            public bool Shutdown() { return device.state != null; }

            public bool GetData(byte id, out byte[] data)
            {
                return device.Execute(0x20, new byte[] { id }, out data);
            }

            public GetData.BatteryState GetBatteryState()
            {
                byte[] b;
                if (!GetData(0xBC, out b) || (b.Length < 9))
                    return null;
                return new GetData.BatteryState
                {
                    Level = b[0],
                    Voltage = ((b[1] << 8) | b[2]) / 100.0,
                    Temperature = (short)((b[3] << 8) | b[4]) / 100.0,
                    Accumulator = (ushort)((b[5] << 8) | b[6]),
                    Current = (short)((b[7] << 8) | b[8])
                };
            }

            public BootloaderFlags GetBootloaderFlags()
            {
                return (device.state?.Bootloader == null) ? null : device.Bootloader;
            }

            public bool GetDateTime(out DateTime utc)
            {
                byte[] b;
                utc = DateTime.MinValue;
                if (!device.Execute(0x85, null, out b) || (b.Length != 7))
                    return false;
                utc = new DateTime((b[0] << 8) | b[1], b[2], b[3], b[4], b[5], b[6], DateTimeKind.Utc);
                return true;
            }

            public bool SetDateTime(DateTime utc)
            {
                return Execute(0x86, new byte[] { (byte)(utc.Year >> 8), (byte)utc.Year, (byte)utc.Month, (byte)utc.Day, (byte)utc.Hour, (byte)utc.Minute, (byte)utc.Second });
            }

            public bool LockFuses(byte fuses)
            {
                device.state.Fuses |= fuses;
                return device.Keep();
            }

            public bool UnlockFuses(byte fuses)
            {
                device.state.Fuses &= ~fuses;
                return device.Keep();
            }

            public bool GetSealSubject(out byte[] subject)
            {
                subject = device.Subject;
                return true;
            }

            public bool GetSealSignature(out byte[] signature)
            {
                signature = BinConvert.HexToBytes(device.state.Seal);
                return true;
            }

            /// <summary>Null erases the seal.</summary>
            public bool SetSealSignature(byte[] signature)
            {
                if ((device.state.Fuses & FuseSeal) != 0)
                    return false;
                device.state.Seal = (signature == null) ? null : BinConvert.ToHex(signature);
                return device.Keep();
            }
        }
    }
}
