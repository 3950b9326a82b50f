/*
 * Shared startup and shutdown for the command-line tools. StartupCommon sets logger defaults and
 * calls ParseArgs, then resolves the access mode against any other running instance, publishes
 * this process in SharedStatus for direct access, chooses a device index, and opens and optionally
 * authenticates the device into the device field. ParseArgs handles the common options and passes
 * unknown codes and leftover positional arguments to virtual hooks that a subclass overrides;
 * Banner and Usage are abstract. Fields such as accessMode, listMode, deviceIndex and wildcard are
 * written during parsing and read by the later steps, so StartupCommon must run before anything
 * that uses device. CleanupCommon closes the device, reports the outcome and ends the process
 * through Exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;

namespace SpringCoreDirectCli
{
    abstract class SpringCoreProgram : CLIProgram
    {
        /// <summary>
        /// Chosen by -C, -D, -p and -P; DetectCompanionService later turns DirectOrCompanion into
        /// Companion or Direct.
        /// </summary>
        public enum AccessMode
        {
            Direct = 0,      // Direct access to USB device
            Companion = 1,   // Through VeldaNix Companion service
            DirectOrCompanion = 2, // Decide at runtime, depending if VeldaNix Companion service is running
            PCSC = 3,     // Through (iso7816 over pcsc) driver only
        }

        /// <summary>
        /// These values go to Environment.Exit as the process exit code. On Unix-like systems only
        /// the low eight bits reach the caller, so DeviceExchangeFailed (-8) is seen there as 248.
        /// </summary>
        public enum ExitCode
        {
            Success = 0,
            // Device related: -1 to -19
            BadArguments = -1,
            NotAllowedToRun = -2,
            DeviceNotFound = -3,            // No device are connected
            DeviceRemoved = -4,             // The device has been removed (plugged-out)
            DeviceOpenFailed = -5,          // Failed to open the device
            DeviceStartFailed = -6,         // Failed to start the backend communication
            DeviceStopFailed = -7,          // Failed to stop the backend communication
            DeviceExchangeFailed = -8,      // Error involving data exchange with the device (timeout, etc)
            DeviceSEError = -10,            // The secure element returned an error code
            DeviceSEAuthFailed = -11,       // Authentication with the secure element has failed
            DeviceSEOperationFailed = -12,  // The secure element operation returned false (but no sw1/sw2 nor exception)
                                            // File related: -20 to -29
            FileNotFound = -20,             // The specified file was not found on disk
            FileInvalid = -21,              // Error exists in the file (invalid file format, wrong content, unknown entries, ...)
            // SamAV2 related: -30 to -39
            SamReaderNotFound = -30,        // No PCSC reader for PICC was found on the system
            SamNotFound = -31,              // SAM AV2 was not found on the SAM reader
            SamOperationFailed = -32,       // The SAM operation sequence failed (init/update/finish)
                                            // Generic: -39 to -99
            UnknownError = -40,
        };

        public bool doBenchmark = false;
        /// <summary>
        /// benchT0 is reset just before the device is opened, so the time that --bench prints runs
        /// from device open to CleanupCommon.
        /// </summary>
        DateTime benchT0, benchT1;

        public bool quiet = false;

        public bool listDevices = false;
        /// <summary>
        /// A value of -1 means no -i was given. GetDeviceListAndCheckIndex accepts it only when
        /// exactly one device is listed or a wildcard picks one.
        /// </summary>
        public int deviceIndex = -1;
        public bool showDeviceDetails = false;
        public bool dontDetectCompanion = false, dontDetectDevice = false;
        /// <summary>
        /// A flag set combined with |= and &amp;=; it selects which device sources
        /// DirectDevice.GetList enumerates.
        /// </summary>
        public DirectDevice.ListMode listMode = DirectDevice.ListMode.DirectUsb;

        /// <summary>
        /// authUser and authAdmin share the single authKey, and ParseArgs rejects both being set.
        /// </summary>
        public bool authUser = false, authAdmin = false;
        public bool parse_only = false;
        public byte[] authKey = null;

        public DirectDevice device = null;
        /// <summary>
        /// A name pattern with '*' or '?' taken from a non-option argument; when it is set, the
        /// first device whose product name matches is selected.
        /// </summary>
        public string wildcard = null;
        public AccessMode accessMode = AccessMode.Direct;

        public abstract void Banner();

        public abstract void Usage();

        public void DisplayBanner()
        {
            ConsoleColor(System.ConsoleColor.Cyan);
            Banner();
            ConsoleColor();
            Console.WriteLine();
        }

        public void DisplayVersion()
        {
            ConsoleColor(System.ConsoleColor.White);
            Console.WriteLine(AppInfo.Name + " version " + AppInfo.Version);

            ConsoleColor();
            Console.WriteLine("Build: " + AppInfo.FullVersion + ", using SpringCoreDirect.dll " + Library.ModuleInfo.FullVersion);
            Console.WriteLine(AppInfo.Copyright);

            Console.WriteLine();
        }

        public void DisplayUsage()
        {
            this.ConsoleTitle("Usage:");
            Usage();
            Console.WriteLine();
        }

        public void Help()
        {
            DisplayBanner();
            DisplayVersion();
            DisplayUsage();
        }

        /// <summary>
        /// Subclass Usage methods call this after their own lines; includeAuthOptions controls
        /// whether the two authentication lines appear.
        /// </summary>
        public void Usage_Common(bool includeAuthOptions)
        {
            this.ConsoleTitle("COMMON OPTIONS:");
            Console.WriteLine("  -l --list               List all compliant device(s), then exit");
            Console.WriteLine("  -L --list-details       List all compliant device(s) with details and full path, then exit");
            Console.WriteLine("  -i --index=<INDEX>      Select device by its index (default is 0)");
            Console.WriteLine("  -C --companion[=<URL>]  Connect the devices through VeldaNix Companion");
            Console.WriteLine("  -p --pcsc               Connect the devices through PC/SC only");
            Console.WriteLine("  -P --pcsc-all           Same as PC/SC, but don't limit to devices having name=VeldaNix");
            Console.WriteLine("  -D --direct             Connect the devices using USB Direct (default unless -C, -p or -P is set)");
            if (includeAuthOptions)
            {
                Console.WriteLine("  -U --auth-user=<KEY>    Get authenticated using the supplied user key");
                Console.WriteLine("  -A --auth-admin=<KEY>   Get authenticated using the supplied admin key");
            }
            Console.WriteLine("  -V --version            Show program version, then exit");
            Console.WriteLine("  -B --banner             Show program banner, then exit");
            Console.WriteLine("  -h --help               Show this help screen");
            Console.WriteLine("  -v --verbose [<LEVEL>]  Control the verbosity of the program and libraries");
            Console.WriteLine("     --no-service-detect  Skip verification that SpringCore Companion is not running");
            Console.WriteLine("     --no-color           No color highlights in the console");
            Console.WriteLine("     --quiet              Suppress most feedback messages");
        }

        public bool StartupCommon(string[] args, bool start_without_arguments = false, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            benchT0 = benchT1 = DateTime.Now;

            Logger.ConsoleShowTime = false;
            Logger.ConsoleShowContext = false;

            // Set before ParseArgs so that -v can raise verbosity to Debug or to a given level.
            Logger.ConsoleLevel = Logger.Level.Info;

            if (args.Length != 0)
            {
                if (!ParseArgs(args))
                {
                    return false;
                }
                // With dontDetectDevice a placeholder device is created, and companion detection,
                // index checks and authentication are all skipped.
                if (dontDetectDevice)
                {
                    device = DirectDevice.CreateNoDevice();
                    return true;
                }
            }
            else
            {
                // start_without_arguments lets a tool run with no arguments, in which case it uses
                // device 0.
                if (!start_without_arguments)
                {
                    Console.WriteLine("No action specified");
                    Console.WriteLine("Try " + AppInfo.Name + " --help");
                    return false;
                }
                else
                {
                    deviceIndex = 0;
                }
            }

            // Applied after parsing so that --no-color, which clears UseColors, also affects the
            // logger.
            Logger.ConsoleUseColors = UseColors;

            // Skipped by --no-service-detect or --ignore-companion. Detection may change
            // accessMode and listMode, so it must run before the device list is read.
            if (!dontDetectCompanion && !DetectCompanionService())
            {
                return false;
            }

            // Only a Direct run publishes a JSON object with its process id, user and binary path,
            // with backslashes turned into '/'. DetectCompanionService reads a binary, a user and
            // URIs back from SharedStatus when another instance is reported.
            if (accessMode == AccessMode.Direct)
            {
                string content = "";
                content += "{";
                content += "\"ProcessId\":\"" + Process.GetCurrentProcess().Id + "\",";
                content += "\"ProcessUser\":\"" + Environment.UserDomainName + "/" + Environment.UserName + "\",";
                content += "\"ProcessBinary\":\"" + Assembly.GetEntryAssembly().Location.Replace('\\', '/') + "\"";
                content += "}";
                SharedStatus.Publish(content);
            }

            // This check also returns false after --list or --list-details has printed the
            // devices, which ends the run.
            if (!GetDeviceListAndCheckIndex(ref deviceIndex, listDevices, showDeviceDetails))
            {
                return false;
            }

            // The benchmark clock restarts here, so the reported time excludes parsing, detection
            // and enumeration.
            benchT0 = DateTime.Now;
            // Passing null makes CreateAndOpenDevice enumerate again with the current listMode.
            device = CreateAndOpenDevice(null, deviceIndex, eventQueue);
            if (device == null)
            {
                Console.WriteLine("Try --list-readers option to enumerate all compliant device(s).");
                return false;
            }

            // ParseArgs forbids both flags together, so exactly one AuthenticateAes call runs with
            // authKey, under either the user or the admin key selector.
            if (authUser || authAdmin)
            {
                bool success = false;

                if (authUser)
                {
                    success = device.AuthenticateAes(DirectDevice.KeySelect.UserKey, authKey);
                }
                if (authAdmin)
                {
                    success = device.AuthenticateAes(DirectDevice.KeySelect.AdminKey, authKey);
                }

                if (!success)
                {
                    Console.WriteLine("Authentication failed");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// OnParseArg receives option codes that ParseArgs does not handle, and AfterParseArgs
        /// receives the index of the first leftover positional argument; the two Override methods
        /// below extend the long and short option tables before parsing.
        /// </summary>
        public virtual bool OnParseArg(int c, string arg)
        {
            return false;
        }

        public virtual bool AfterParseArgs(string[] args, int optind)
        {
            return true;
        }

        public virtual void OverrideArgsOptions(ref List<LongOpt> options)
        {
        }

        public virtual void OverrideArgsString(ref string optstring)
        {
        }

        public bool ParseArgs(string[] args)
        {
            int c;

            // In a pre-scan, each non-option argument containing '*' or '?' becomes the wildcard
            // and every copy of it is removed from the array Getopt sees. For example
            // {"-i","1","Dev*"} leaves {"-i","1"} with wildcard "Dev*". When there are several
            // such arguments, the last one is kept.
            for (c = 0; c < args.Length; c++)
            {
                if (!args[c].StartsWith("-"))
                {
                    if (args[c].Contains("*") || args[c].Contains("?"))
                    {
                        wildcard = args[c];
                        // The loop walks the filtered array, so it steps back onto the argument
                        // that moved into this place.
                        args = args.Where(o => o != wildcard).ToArray();
                        c--;
                    }
                }
            }
            // Codes 256 and 257 lie outside the character range, so those options exist only in
            // long form; --ignore-companion and --no-service-detect share code 256.
            List<LongOpt> longopts = new List<LongOpt>();
            longopts.Add(new LongOpt("list", Argument.No, null, 'l'));
            longopts.Add(new LongOpt("list-det", Argument.No, null, 'L'));
            longopts.Add(new LongOpt("list-details", Argument.No, null, 'L'));
            longopts.Add(new LongOpt("list-ext", Argument.No, null, 'L'));
            longopts.Add(new LongOpt("list-extended", Argument.No, null, 'L'));
            longopts.Add(new LongOpt("index", Argument.Required, null, 'i'));
            longopts.Add(new LongOpt("pcsc", Argument.No, null, 'p'));
            longopts.Add(new LongOpt("pcsc-all", Argument.No, null, 'P'));
            longopts.Add(new LongOpt("auth-user", Argument.Required, null, 'U'));
            longopts.Add(new LongOpt("auth-admin", Argument.Required, null, 'A'));
            longopts.Add(new LongOpt("bench", Argument.No, null, 'b'));
            longopts.Add(new LongOpt("quiet", Argument.No, null, 'q'));
            longopts.Add(new LongOpt("companion", Argument.Optional, null, 'C'));
            longopts.Add(new LongOpt("direct", Argument.No, null, 'D'));
            longopts.Add(new LongOpt("ignore-companion", Argument.No, null, 256));
            longopts.Add(new LongOpt("no-service-detect", Argument.No, null, 256));
            longopts.Add(new LongOpt("no-color", Argument.No, null, 257));
            longopts.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
            longopts.Add(new LongOpt("help", Argument.No, null, 'h'));
            longopts.Add(new LongOpt("version", Argument.No, null, 'V'));
            longopts.Add(new LongOpt("banner", Argument.No, null, 'B'));

            OverrideArgsOptions(ref longopts);

            // A single ':' marks a required value and '::' an optional one (-v and -C). Subclasses
            // append their own letters through OverrideArgsString.
            string shortopts = "lLi:pPDU:A:bqv::hVBC::";
            OverrideArgsString(ref shortopts);

            Getopt g = new Getopt(AppInfo.Name, args, shortopts, longopts.ToArray());
            g.Opterr = true;
            while ((c = g.getopt()) != -1)
            {
                string o = g.Optarg;

                // An optional value attached to a short option keeps a leading '='; for example
                // -v=3 yields "=3", which is stripped here to "3".
                if (o != null && o.StartsWith("="))
                {
                    o = o.Substring(1);
                }

                switch (c)
                {
                    case 'l':
                        listDevices = true;
                        break;
                    case 'L':
                        listDevices = true;
                        showDeviceDetails = true;
                        break;
                    case 'i':
                        // Text that is not a number gets the usage message of an unknown argument.
                        if (!int.TryParse(o, out deviceIndex))
                            goto default;
                        break;
                    // -p and -P both select PC/SC and replace listMode with SpringCoreLikePcsc or
                    // AnyPcsc, dropping the DirectUsb default.
                    case 'p':
                        accessMode = AccessMode.PCSC;
                        listMode = DirectDevice.ListMode.SpringCoreLikePcsc;
                        break;
                    case 'P':
                        accessMode = AccessMode.PCSC;
                        listMode = DirectDevice.ListMode.AnyPcsc;
                        break;
                    // The order relative to -D matters. "-C -D" ends as DirectOrCompanion with
                    // listMode Companion|DirectUsb, while "-D -C" ends as Companion with listMode
                    // holding Companion alone.
                    case 'C':
                        accessMode = AccessMode.Companion;
                        if (o != null)
                        {
                            CompanionDirectDevice.UserApiUrl = o;
                        }
                        listMode = DirectDevice.ListMode.Companion;
                        break;
                    case 'D':
                        if (accessMode == AccessMode.Companion)
                        {
                            accessMode = AccessMode.DirectOrCompanion;
                        }
                        listMode |= DirectDevice.ListMode.DirectUsb;
                        break;
                    case 'U':
                        authUser = true;
                        // The two 16 arguments and the message require exactly 16 bytes, that is
                        // 32 hex digits.
                        if (!BinConvert.TryHexToBytes(o, out authKey, 16, 16))
                        {
                            Console.WriteLine("The key shall be a 16-byte value, expressed in hex.");
                            return false;
                        }
                        break;
                    case 'A':
                        authAdmin = true;
                        if (!BinConvert.TryHexToBytes(o, out authKey, 16, 16))
                        {
                            Console.WriteLine("The key shall be a 16-byte value, expressed in hex.");
                            return false;
                        }
                        break;
                    case 'b':
                        doBenchmark = true;
                        break;
                    case 'q':
                        quiet = true;
                        break;
                    case 256:
                        dontDetectCompanion = true;
                        break;
                    case 257:
                        UseColors = false;
                        break;
                    // -v alone gives Debug; a numeric value is mapped through Logger.IntToLevel,
                    // and non-numeric text leaves the level at Debug.
                    case 'v':
                        DirectDevice.UseLogger = true;
                        Logger.ConsoleLevel = Logger.Level.Debug;
                        int verboseLevel;
                        if (o != null && Int32.TryParse(o, out verboseLevel))
                        {
                            Logger.ConsoleLevel = Logger.IntToLevel(verboseLevel);
                        }
                        break;
                    // -h, -V and -B print their text and return false, so StartupCommon stops
                    // before touching any device.
                    case 'h':
                        Help();
                        return false;
                    case 'V':
                        DisplayVersion();
                        return false;
                    case 'B':
                        DisplayBanner();
                        return false;
                    // Letters added by a subclass arrive here, and false from OnParseArg means the
                    // option is unknown.
                    default:
                        if (!OnParseArg(c, o))
                        {
                            Console.WriteLine("Invalid argument on command line");
                            Console.WriteLine("Try " + AppInfo.Name + " --help");
                            return false;
                        }
                        break;
                }
            }

            if (authAdmin && authUser)
            {
                Console.WriteLine("Select auth-user or auth-admin, not both");
                return false;
            }

            // The hook runs only when Getopt left positional arguments; having none is not an
            // error here.
            if (g.Optind < args.Length)
            {
                if (!AfterParseArgs(args, g.Optind))
                {
                    Console.WriteLine("Invalid data on command line");
                    Console.WriteLine("Try " + AppInfo.Name + " --help");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The device is closed if one was opened. Success or Failed is printed unless --quiet is
        /// set, the time is printed with --bench, and then the process ends.
        /// </summary>
        public int CleanupCommon(ExitCode exitCode)
        {
            if (device != null)
            {
                device.Close();
            }

            benchT1 = DateTime.Now;
            if (!quiet)
            {
                if (exitCode == ExitCode.Success)
                {
                    ConsoleColor(ConsoleColorScheme.Success);
                    Console.WriteLine("Success");
                    ConsoleColor();
                }
                else
                {
                    ConsoleColor(ConsoleColorScheme.Error);
                    Console.WriteLine("Failed");
                    ConsoleColor();
                }
            }
            if (doBenchmark)
            {
                TimeSpan elapsed = benchT1 - benchT0;
                // For example 2 s and 45 ms prints "Time elapsed: 2.045s": TotalSeconds is
                // truncated, and the millisecond part is padded to three digits.
                Console.WriteLine("Time elapsed: {0}.{1:D3}s", (int)elapsed.TotalSeconds, elapsed.Milliseconds);
            }

            return Exit(exitCode);
        }

        public static int Exit(ExitCode exitCode)
        {
            // Environment.Exit ends the process, so the return only satisfies the int signature.
            Environment.Exit((int)exitCode);
            return (int)exitCode;
        }

        public bool DetectCompanionService()
        {
            // If another instance is found in Companion or DirectOrCompanion mode, this switches
            // to it and succeeds; if another instance is found in any other mode, it prints a
            // warning and fails; if none is found in DirectOrCompanion mode, it falls back to
            // Direct and removes the Companion flag from listMode.
            if (SharedStatus.AnotherInstanceRunning())
            {
                if ((accessMode == AccessMode.Companion) || (accessMode == AccessMode.DirectOrCompanion))
                {
                    // Stores the REST URI that SharedStatus reports for the running instance.
                    CompanionDirectDevice.DetectedApiUrl = SharedStatus.GetRestUri();

                    Logger.Info("Using Companion with URL={0}", CompanionDirectDevice.ApiUrl());

                    accessMode = AccessMode.Companion;
                    // Operator precedence makes this listMode &= (~DirectUsb | Companion). It
                    // clears the USB direct bits and keeps COMPANION if it is already set, but it
                    // does not add it.
                    listMode &= ~DirectDevice.ListMode.DirectUsb | DirectDevice.ListMode.Companion;
                    return true;
                }

                ConsoleColor(System.ConsoleColor.Red, System.ConsoleColor.White);
                ConsoleWriteLine(@"******************************************************************************");
                ConsoleWriteLine(@"* VeldaNix Companion Service (or an other VeldaNix Direct tool) is       *");
                ConsoleWriteLine(@"* already running.                                                           *");
                ConsoleWriteLine(@"*                                                                            *");
                ConsoleWriteLine(@"* Please stop all instances of the Service before running this tool, and     *");
                ConsoleWriteLine(@"* make sure that no other VeldaNix Direct tool is running.                 *");
                ConsoleWriteLine(@"******************************************************************************");
                ConsoleColor();

                Console.WriteLine();
                ConsoleColor(System.ConsoleColor.Yellow);
                Console.WriteLine("Technical data:");
                Console.WriteLine("\tProcess:   {0}", SharedStatus.GetProcessBinary());
                Console.WriteLine("\tOwner:     {0}", SharedStatus.GetProcessUser());
                Console.WriteLine("\tREST API:  {0}", SharedStatus.GetRestUri());
                Console.WriteLine("\tWebSocket: {0}", SharedStatus.GetWebSocketUri());
                ConsoleColor();

                return false;
            }
            else if (accessMode == AccessMode.Companion)
            {
                ConsoleColor(System.ConsoleColor.Red, System.ConsoleColor.White);
                ConsoleWriteLine(@"******************************************************************************");
                ConsoleWriteLine(@"* VeldaNix Companion Service is NOT running.                               *");
                ConsoleWriteLine(@"******************************************************************************");
                ConsoleColor();
            }
            else if (accessMode == AccessMode.DirectOrCompanion)
            {
                Logger.Info("Using Direct access");
                accessMode = AccessMode.Direct;
                listMode &= ~DirectDevice.ListMode.Companion;
                return true;
            }
            return true;
        }

        /// <summary>
        /// The devices parameter lets callers reuse a list they already fetched, so indices refer
        /// to the same enumeration. On a create or open failure this prints the index and returns
        /// null; callers here Close the returned device when they are done.
        /// </summary>
        public DirectDevice CreateAndOpenDevice(List<string> devices, int deviceIndex = 0, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            if (devices == null)
            {
                devices = DirectDevice.GetList(listMode);
            }

            DirectDevice device = DirectDevice.Create(devices, deviceIndex, eventQueue);
            if (device == null)
            {
                Console.WriteLine(string.Format("No SpringCore Device at index {0}", deviceIndex));
                return null;
            }

            if (!device.Open())
            {
                Console.WriteLine("Failed to open SpringCore device at index {0}", deviceIndex);
                return null;
            }
            return device;
        }

        public static void WriteTextFile(string FileName, string Content)
        {
            // Because the text is split on '\n', WriteAllLines ends every line, including the
            // last, with Environment.NewLine, and any '\r' before a '\n' stays in the text.
            File.WriteAllLines(FileName, Content.Split('\n'));
        }

        public static byte[] ReadPem(string FileName, string pemHeader)
        {
            // CR, LF and tab are removed first so the Base64 body becomes one continuous string.
            // Only the first BEGIN/END pair for pemHeader is used, and null is returned if either
            // marker is missing.
            string Content = File.ReadAllText(FileName);
            Content = Content.Replace("\r", "");
            Content = Content.Replace("\n", "");
            Content = Content.Replace("\t", "");

            string marker = "-----BEGIN " + pemHeader + "-----";
            int index = Content.IndexOf(marker);
            if (index < 0)
            {
                return null;
            }
            Content = Content.Substring(index + marker.Length);

            marker = "-----END " + pemHeader + "-----";
            index = Content.IndexOf(marker);
            if (index < 0)
            {
                return null;
            }
            Content = Content.Substring(0, index);

            return StrUtils.Base64Decode(Content);
        }

        public static byte[] ReadRawFile(string FileName)
        {
            return File.ReadAllBytes(FileName);
        }

        public static void WriteRawFile(string FileName, byte[] buffer)
        {
            File.WriteAllBytes(FileName, buffer);
        }

        private static String WildCardToRegular(String value)
        {
            // Regex.Escape turns '*' into "\*" and '?' into "\?", and those are then replaced, so
            // "Dev*" becomes "^Dev.*$". The anchors force a match on the whole name.
            return "^" + Regex.Escape(value).Replace("\\?", ".").Replace("\\*", ".*") + "$";
        }
        private static bool WildCardMatch(String Wildcard, String lookin)
        {
            // Both sides are lowercased, so the match ignores case.
            return Regex.IsMatch(lookin.ToLower(), WildCardToRegular(Wildcard.ToLower()));
        }

        /// <summary>
        /// Returns true with deviceIndex set when a device can be used, and false after listing or
        /// on any error. The list is fetched with the current listMode.
        /// </summary>
        public bool GetDeviceListAndCheckIndex(ref int deviceIndex, bool listDevices, bool lShowDeviceDetails)
        {
            int n = 0;

            List<string> devices = DirectDevice.GetList(listMode);
            if (devices.Count == 0)
            {
                Console.WriteLine("No SpringCore device found!");
                return false;
            }

            // A wildcard overrides both listing and -i. Each device is opened in turn, its product
            // name is read and the device is closed, and the first match wins. If nothing matches,
            // the checks below run with the index unchanged.
            if (wildcard != null)
            {
                foreach (string devicePath in devices)
                {
                    DirectDevice device = CreateAndOpenDevice(devices, n);
                    if (device != null)
                    {
                        string DeviceName = device.GetProductName();
                        device.Close();
                        if (DeviceName != null && WildCardMatch(wildcard, DeviceName))
                        {
                            Console.WriteLine(string.Format("Matching device {0}: {1}", n, DeviceName));
                            deviceIndex = n;
                            return true;
                        }
                    }
                    n++;
                }
            }
            else if (listDevices)
            {
                if (devices.Count == 0)
                {
                    Console.WriteLine("No SpringCore device found!");
                }
                else
                {
                    Console.WriteLine("Found {0} possibly SpringCore compliant device(s):", devices.Count);
                    foreach (string devicePath in devices)
                    {
                        DirectDevice device = CreateAndOpenDevice(devices, n);
                        if (device != null)
                        {
                            string vendorName = device.GetVendorName();
                            if (vendorName == null)
                                vendorName = "Unknow";
                            string productName = device.GetProductName();
                            if (productName == null)
                                productName = "Unknow";
                            string fullName;
                            // The vendor is prefixed only when it differs from the fixed vendor
                            // string here, compared without regard to case.
                            if (vendorName.ToLower() != "springcard")
                            {
                                fullName = vendorName + " " + productName;
                            }
                            else
                            {
                                fullName = productName;
                            }

                            Console.WriteLine("\t{0}: {1}", n, fullName);
                            if (lShowDeviceDetails)
                            {
                                Console.WriteLine("\t\tSerial Number: {0}", device.GetSerialNumber());
                                Console.WriteLine("\t\tVersion:       {0}", device.GetVersion());
                                Console.WriteLine("\t\tDevice Path:   {0}", devicePath);
                            }
                            device.Close();
                        }
                        n++;
                    }
                }
                // Listing always ends the run, because StartupCommon stops on false.
                return false;
            }

            // A single device is used whatever -i said; for example -i 3 with one device still
            // opens index 0.
            if (devices.Count == 1)
            {
                deviceIndex = 0;
            }
            else if (devices.Count > 1 && deviceIndex == -1)
            {
                Console.WriteLine("Too many devices, please select one device using the --reader-index option!");
                return false;
            }

            // Rejects indices past the end; with two devices only 0 and 1 pass, so -i 2 fails.
            if (deviceIndex > (devices.Count - 1))
            {
                Console.WriteLine("Wrong device index, have you tried the --list-readers option?");
                return false;
            }

            return true;
        }
    }
}
