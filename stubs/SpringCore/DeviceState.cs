// Stand-in for the reader itself: the state of one simulated reader, kept as a JSON file in SPRINGCORE_DEVICES.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SpringCard.SpringCore.Direct
{
    class DeviceState
    {
        /// <summary>GET DATA entries by hex id: text below 80, hex from 80 up.</summary>
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        /// <summary>Registers by hex address, values in hex.</summary>
        public Dictionary<string, string> Registers { get; set; } = new Dictionary<string, string>();
        /// <summary>The saved factory defaults of the configuration registers.</summary>
        public Dictionary<string, string> Defaults { get; set; } = new Dictionary<string, string>();
        /// <summary>The AES keys in hex; null is 16 zero bytes.</summary>
        public string UserKey { get; set; }
        public string AdminKey { get; set; }
        public int Fuses { get; set; }
        /// <summary>The seal signature in hex; null when there is none.</summary>
        public string Seal { get; set; }
        /// <summary>The reader's clock minus the PC's, in seconds.</summary>
        public double ClockOffset { get; set; }
        /// <summary>Bootloader flags, 16 bytes in hex: see DirectDevice.BootloaderFlags.</summary>
        public string Bootloader { get; set; }
        public bool InDfu { get; set; }
        /// <summary>The flashed firmware image (hex), which sits at the firmware begin address.</summary>
        public string FirmwareImage { get; set; }
        /// <summary>The secure elements; null when the reader has none.</summary>
        public SamAvState SamAv { get; set; }
        public ChipState AtEcc { get; set; }
        public ChipState AtAes { get; set; }

        /// <summary>A text GET DATA entry; null when the reader does not hold it.</summary>
        public string Text(byte id)
        {
            string value;
            Data.TryGetValue(id.ToString("X02"), out value);
            return value;
        }

        /// <summary>GET DATA 00: vendor, space, product.</summary>
        public string CompleteName()
        {
            return Text(0x01) + " " + Text(0x02);
        }

        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

        public static DeviceState Load(string path)
        {
            try
            {
                return JsonSerializer.Deserialize<DeviceState>(File.ReadAllText(path));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (JsonException) { }
            return null;
        }

        public void Save(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
        }
    }
}
