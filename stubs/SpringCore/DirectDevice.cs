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
        const byte StaOk = 0x00, StaUnknownInstruction = 0x01, StaWrongParameters = 0x02;

        public static bool UseLogger = false;

        readonly string path;
        DeviceState state;
        KeySelect? authenticated = null;

        DirectDevice(string path)
        {
            this.path = path;
        }

        public static List<string> GetList(ListMode mode)
        {
            List<string> result = new List<string>();
            string folder = Environment.GetEnvironmentVariable("SPRINGCORE_DEVICES");
            bool listed = (mode & (ListMode.DirectUsb | ListMode.SpringCoreLikePcsc | ListMode.AnyPcsc)) != 0;
            if (((mode & ListMode.Companion) != 0) && (CompanionDirectDevice.DetectedApiUrl != null))
                listed = true;
            if (listed && !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                result.AddRange(Directory.GetFiles(folder, "*.json"));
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
            authenticated = null;
        }

        public bool Exchange(CLA cla, byte ins, byte[] data, int timeout)
        {
            byte[] answer;
            return Exchange(cla, new byte[] { ins }.Concat(data ?? new byte[0]).ToArray(), out answer, timeout) && (answer[0] == StaOk);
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
                    state.Registers[BinConvert.ToHex(data, 0, 2)] = BinConvert.ToHex(data, 2, data.Length - 2);
                    return Answer(null);

                case 0x22:
                case 0xA0:
                    return Answer(null);

                case 0x8E:
                    authenticated = null;
                    state.InDfu = false;
                    return Answer(null);

                default:
                    return new byte[] { StaUnknownInstruction };
            }
        }

        static byte[] Answer(byte[] data)
        {
            return new byte[] { StaOk }.Concat(data ?? new byte[0]).ToArray();
        }

        byte[] ReadData(byte id)
        {
            if (id == 0x00)
                return Encoding.UTF8.GetBytes(ReadText(0x01) + " " + ReadText(0x02));
            string value;
            if (!state.Data.TryGetValue(BinConvert.ToHex(id), out value))
                return null;
            return (id < 0x80) ? Encoding.UTF8.GetBytes(value) : BinConvert.HexToBytes(value);
        }

        string ReadText(byte id)
        {
            string value;
            state.Data.TryGetValue(BinConvert.ToHex(id), out value);
            return value;
        }

        bool Execute(byte ins, byte[] data, out byte[] answerData)
        {
            answerData = null;
            byte[] command = new byte[] { ins }.Concat(data ?? new byte[0]).ToArray();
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

        public bool AuthenticateAes(KeySelect key, byte[] value)
        {
            if ((state == null) || (value == null) || !value.SequenceEqual(StoredKey(key)))
                return false;
            authenticated = key;
            return true;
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
                byte[] data = new byte[] { (byte)(address >> 8), (byte)address }.Concat(value ?? new byte[0]).ToArray();
                byte[] answer;
                return device.Execute(0x82, data, out answer);
            }

            public bool Reset()
            {
                byte[] answer;
                return device.Execute(0x8E, null, out answer);
            }
        }
    }
}
