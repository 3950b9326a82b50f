// Stand-in for the configuration library's .multiconf reader: registers, SAM AV and ATECC entries.
using SpringCard.LibCs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SpringCard.SmartReader.Config
{
    public class Interaction
    {
        readonly string message;

        public Interaction(string message)
        {
            this.message = message;
        }

        public void WriteToConsole()
        {
            Console.WriteLine(message);
        }
    }

    public class ConfigData
    {
        readonly Dictionary<ushort, byte[]> registers = new Dictionary<ushort, byte[]>();
        readonly Dictionary<byte, byte[]> samAvEntries = new Dictionary<byte, byte[]>();
        readonly Dictionary<byte, byte[]> atEccEntries = new Dictionary<byte, byte[]>();

        public Dictionary<ushort, byte[]> GetRegisters2() { return registers; }
        public Dictionary<byte, byte[]> GetSamAvEntries() { return samAvEntries; }
        public Dictionary<byte, byte[]> GetAtEccEntries() { return atEccEntries; }

        public static ConfigData LoadFromFile(string fileName, out Interaction interaction)
        {
            interaction = null;
            if ((fileName == null) || !File.Exists(fileName))
            {
                interaction = new Interaction(string.Format("Config file {0} not found", fileName ?? "(none)"));
                return null;
            }

            ConfigData result = new ConfigData();
            string section = "registers";
            string[] lines = File.ReadAllLines(fileName);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int comment = line.IndexOf('#');
                if (comment >= 0)
                    line = line.Substring(0, comment);
                line = line.Trim();
                if (line.Length == 0)
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                    if ((section == "registers") || (section == "samav") || (section == "atecc"))
                        continue;
                }
                else if (result.AddEntry(section, line))
                {
                    continue;
                }

                interaction = new Interaction(string.Format("{0}, line {1}: invalid entry \"{2}\"", fileName, i + 1, lines[i]));
                return null;
            }
            return result;
        }

        bool AddEntry(string section, string line)
        {
            string[] parts = line.Split('=');
            byte[] value;
            if ((parts.Length != 2) || !BinConvert.TryHexToBytes(parts[1].Trim(), out value, 1))
                return false;
            string key = parts[0].Trim();
            int keyLength = (section == "registers") ? 4 : 2;
            int number;
            if ((key.Length != keyLength) || !int.TryParse(key, NumberStyles.HexNumber, null, out number))
                return false;

            if (section == "registers")
                registers[(ushort)number] = value;
            else if (section == "samav")
                samAvEntries[(byte)number] = value;
            else
                atEccEntries[(byte)number] = value;
            return true;
        }

        public void Dump(int indent)
        {
            string margin = new string(' ', indent);
            Dump(margin, "registers", "{0:X04}", registers);
            Dump(margin, "samav", "{0:X02}", samAvEntries);
            Dump(margin, "atecc", "{0:X02}", atEccEntries);
        }

        static void Dump<T>(string margin, string section, string keyFormat, Dictionary<T, byte[]> entries)
        {
            if (entries.Count == 0)
                return;
            Console.WriteLine("{0}[{1}]", margin, section);
            foreach (KeyValuePair<T, byte[]> entry in entries)
                Console.WriteLine("{0}{1}={2}", margin, string.Format(keyFormat, entry.Key), BinConvert.ToHex(entry.Value));
        }
    }
}
