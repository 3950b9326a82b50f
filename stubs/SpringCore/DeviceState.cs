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
        public string UserKey { get; set; }
        public string AdminKey { get; set; }
        /// <summary>Bootloader flags, 16 bytes in hex: see DirectDevice.BootloaderFlags.</summary>
        public string Bootloader { get; set; }
        public bool InDfu { get; set; }
        /// <summary>The flashed firmware: its meta lines and its image (hex), which sits at the firmware begin address.</summary>
        public string FirmwareMeta { get; set; }
        public string FirmwareImage { get; set; }
        /// <summary>The secure elements; null when the reader has none.</summary>
        public SamAvState SamAv { get; set; }
        public ChipState AtEcc { get; set; }
        public ChipState AtAes { get; set; }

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
