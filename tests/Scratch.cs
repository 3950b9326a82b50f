/*
 * Gives each test a private folder under the system temp path, holding a devices folder and a temp
 * folder, and runs the built console programs as child processes pointed at them. The constructor
 * can copy the sample reader file in. The programs read and rewrite that file, and State and
 * AddReader read it back, so state carries from one Run to the next within one Scratch. Dispose
 * removes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace Tests
{
    /// <summary>
    /// A scratch folder for one test: a copy of the sample reader (SPRINGCORE_DEVICES) and a TMPDIR of its own.
    /// </summary>
    public sealed class Scratch : IDisposable
    {
        /// <summary>
        /// Computed once: the nearest ancestor of the test binary's folder that contains the
        /// solution file.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A fresh GUID in N format, 32 hex digits, keeps tests running in parallel apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "springcore-test-" + Guid.NewGuid().ToString("N"));
        public string Devices => Path.Combine(Folder, "devices");
        public string Temp => Path.Combine(Folder, "tmp");
        public string Reader => Path.Combine(Devices, "reader-1.json");

        public Scratch(bool withReader = true)
        {
            // CreateDirectory also creates Folder itself on the way.
            Directory.CreateDirectory(Devices);
            Directory.CreateDirectory(Temp);
            // Without a reader the devices folder stays empty, for commands that only read files.
            if (withReader)
                File.Copy(Path.Combine(Root, "stubs", "devices", "reader-1.json"), Reader);
        }

        public string In(string name) => Path.Combine(Folder, name);

        /// <summary>Another reader: a copy of the sample under another name, with its state changed.</summary>
        public void AddReader(string name, Action<JsonNode> change)
        {
            // Starts from the current reader-1 state rather than the sample, so earlier changes
            // carry over; reader-1 itself is left unchanged.
            JsonNode state = JsonNode.Parse(File.ReadAllText(Reader));
            change(state);
            string path = Path.Combine(Devices, name);
            File.WriteAllText(path, state.ToJsonString());
        }

        /// <summary>
        /// Parses the file on each call, so it shows whatever the last Run wrote.
        /// </summary>
        public JsonNode State() => JsonNode.Parse(File.ReadAllText(Reader));

        /// <summary>Runs a built part, e.g. "001", and returns its exit code (as the program gave it) and its output.</summary>
        public (int Code, string Out) Run(string part, params string[] args)
        {
            // Takes the first folder named like 001_Name under the root. Substring(4) drops the
            // three digits and the underscore, leaving Name as the assembly name.
            string folder = Directory.GetDirectories(Root, part + "_*")[0];
            string assembly = Path.GetFileName(folder).Substring(4);
            // The test binary sits in bin/CONFIG/net10.0/, so the parent folder's name is the
            // build configuration, and the programs are looked for under the same configuration.
            string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Folder,
            };
            start.ArgumentList.Add(Path.Combine(folder, "bin", config, "net10.0", assembly + ".dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            // The programs find their readers through this variable, and TMPDIR makes their temp
            // files land inside Folder.
            start.Environment["SPRINGCORE_DEVICES"] = Devices;
            start.Environment["TMPDIR"] = Temp;
            using (Process process = Process.Start(start))
            {
                // stderr is drained asynchronously while stdout is read to the end, so neither
                // pipe can fill up and block the child.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // On Unix, exit codes arrive as 0..255, and the sbyte cast turns 248 back into -8.
                // stderr is appended after stdout so that assertions see both.
                return ((sbyte)process.ExitCode, output + error.Result);
            }
        }

        public void Dispose()
        {
            // An IOException from a file still in use is swallowed, so cleanup never fails a test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SpringCoreCli.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
