// Stand-in for the reader SDK's shared status: a JSON file in the temp folder naming the process that holds the readers.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace SpringCard.SpringCore.Direct
{
    public static class SharedStatus
    {
        static string FileName { get { return Path.Combine(Path.GetTempPath(), "springcore-shared-status.json"); } }

        public static void Publish(string content)
        {
            File.WriteAllText(FileName, content);
        }

        public static bool AnotherInstanceRunning()
        {
            int id;
            if (!int.TryParse(Get("ProcessId"), out id) || (id == Environment.ProcessId))
                return false;
            try
            {
                return !Process.GetProcessById(id).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public static string GetProcessBinary() { return Get("ProcessBinary"); }
        public static string GetProcessUser() { return Get("ProcessUser"); }
        public static string GetRestUri() { return Get("RestUri"); }
        public static string GetWebSocketUri() { return Get("WebSocketUri"); }

        static string Get(string name)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(FileName)))
                {
                    JsonElement value;
                    if (document.RootElement.TryGetProperty(name, out value))
                        return value.ToString();
                }
            }
            catch (IOException) { }
            catch (JsonException) { }
            return null;
        }
    }
}
