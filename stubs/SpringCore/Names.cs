// Stand-in for the reader SDK's names of GET DATA entries and registers, and its battery state.
using SpringCard.LibCs;
using System.Collections.Generic;

namespace SpringCard.SpringCore.Direct
{
    public partial class DirectDevice
    {
        public static class GetData
        {
            public class BatteryState
            {
                public byte Level;
                public double Voltage, Temperature;
                public ushort Accumulator;
                public short Current;
            }

            static readonly Dictionary<byte, string> Names = new Dictionary<byte, string>
            {
                { 0x00, "CompleteName" }, { 0x01, "VendorName" }, { 0x02, "ProductName" },
                { 0x03, "SerialNumber" }, { 0x05, "Version" }, { 0xBC, "BatteryRaw" }
            };

            public static string GetEntryName(byte id)
            {
                string name;
                return Names.TryGetValue(id, out name) ? name : "Data" + BinConvert.ToHex(id);
            }
        }

        // The register names: the area's name and the register's number within it.
        public static class Constants { public static string GetRegisterName(ushort r) { return "Constant" + BinConvert.ToHex((byte)r); } }
        public static class Configuration { public static string GetRegisterName(ushort r) { return "Config" + BinConvert.ToHex((byte)r); } }
        public static class Templates { public static string GetRegisterName(ushort r) { return "Template" + BinConvert.ToHex((byte)r); } }
        public static class Statistics { public static string GetRegisterName(ushort r) { return "Counter" + BinConvert.ToHex((byte)r); } }
    }
}
