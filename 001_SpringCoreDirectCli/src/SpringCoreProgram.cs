/*
 * Shared base for the SpringCore console tools: parses common and tool-specific options, finds the
 * device, opens it and optionally authenticates, then closes it and exits the process with a coded
 * status. StartupCommon sets the order: configure the logger, run ParseArgs (which calls the
 * virtual hooks so a subclass can add options and handle positional data), check for a running
 * Companion service, enumerate and pick a device index, open it, and run AES authentication. The
 * chosen access mode and list mode, the device and the timing stamps are fields shared between
 * these steps and CleanupCommon. File and PEM helpers and a case-insensitive wildcard match on
 * product names complete it.
 */
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Linq;

namespace SpringCoreDirectCli
{
    /// <summary>
    /// Subclasses must supply Banner and Usage, and may override the four argument hooks to add
    /// their own options and handle positional data.
    /// </summary>
    abstract class SpringCoreProgram : CLIProgram
    {
        // ------
        public enum AccessMode
        {
            Direct, //!< Detect direct-USB reader(s) only
            Companion, //!< Use SpringCard Companion service to access the readers
            DirectOrCompanion, //!< Use SpringCard Companion service if it is running, otherwise direct-USB reader(s)
            PCSC //!< Use PC/SC to access the readers
        }
        /// <summary>
        /// The value is handed to Environment.Exit as the process exit code; Success is 0 and every
        /// failure is negative.
        /// </summary>
        public enum ExitCode
        {
            Success,
            BadArguments = -1,
            NotAllowedToRun = -2,
            DeviceNotFound = -3,
            DeviceRemoved = -4,
            DeviceOpenFailed = -5,
            DeviceStartFailed = -6,
            DeviceStopFailed = -7,
            DeviceExchangeFailed = -8,
            DeviceSEError = -10,
            DeviceSEAuthFailed = -11,
            DeviceSEOperationFailed = -12,
            FileNotFound = -20,
            FileInvalid = -21,
            SamReaderNotFound = -30,
            SamNotFound = -31,
            SamOperationFailed = -32,
            UnknownError = -40
        }
        // ------
        // Common arguments
        public bool doBenchmark = false;
        /// <summary>
        /// Both stamps are set at startup; benchT0 is reset just before the device is opened and
        /// benchT1 is set in CleanupCommon, so the reported time leaves out enumeration.
        /// </summary>
        DateTime benchT0, benchT1;
        public bool quiet = false;
        public bool listDevices = false;
        /// <summary>
        /// Set by -i; GetDeviceListAndCheckIndex can overwrite it, for example with 0 when exactly
        /// one device is found or with the index of a wildcard match.
        /// </summary>
        public int deviceIndex = 0;
        public bool showDeviceDetails = false;
        public bool dontDetectCompanion = false;
        public bool dontDetectDevice = false;
        public bool authUser = false;
        public bool authAdmin = false;
        public bool parse_only = false;
        /// <summary>
        /// One field serves both -U and -A; ParseArgs rejects giving both, so the key always
        /// belongs to the flag that was set.
        /// </summary>
        public byte[] authKey = null;
        /// <summary>
        /// Opened by StartupCommon and closed by CleanupCommon.
        /// </summary>
        public DirectDevice device = null;
        /// <summary>
        /// Taken from a non-option argument containing '*' or '?'; when several are present, the
        /// last one found remains.
        /// </summary>
        public string wildcard = null;
        /// <summary>
        /// Treated as a set of flags: -D ORs DirectUsb in, and DetectCompanionService masks
        /// DirectUsb or Companion out.
        /// </summary>
        public DirectDevice.ListMode listMode = DirectDevice.ListMode.DirectUsb;
        public AccessMode accessMode = AccessMode.Direct;


        //
        // Banner / Version / Usage messages
        //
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
            ConsoleTitle("Usage:");
            Usage();
            Console.WriteLine();
        }

        /// <summary>
        /// Banner, then version, then usage, always in this order.
        /// </summary>
        public void Help()
        {
            DisplayBanner();
            DisplayVersion();
            DisplayUsage();
        }

        /// <summary>
        /// The flag only decides whether -U and -A are printed; ParseArgs accepts them either way.
        /// </summary>
        public void Usage_Common(bool includeAuthOptions)
        {
            ConsoleTitle("COMMON OPTIONS:");
            Console.WriteLine("  -l --list               List all compliant device(s), then exit");
            Console.WriteLine("  -L --list-details       List all compliant device(s) with details and full path, then exit");
            Console.WriteLine("  -i --index=<INDEX>      Select device by its index (default is 0)");
            Console.WriteLine("  -C --companion[=<URL>]  Connect the devices through SpringCard Companion");
            Console.WriteLine("  -p --pcsc               Connect the devices through PC/SC only");
            Console.WriteLine("  -P --pcsc-all           Same as PC/SC, but don't limit to devices having name=SpringCard");
            Console.WriteLine("  -D --direct             Connect the devices using USB Direct (default unless -C, -p or -P is set)");
            if (includeAuthOptions) {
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

        /// <summary>
        /// Returns false whenever the caller should stop, including after help, version, banner or
        /// a device listing; on true, device is open and authenticated if asked. Parsing must come
        /// before Companion detection, and detection before enumeration, because each step narrows
        /// accessMode and listMode for the next.
        /// </summary>
        public bool StartupCommon(string[] args, bool start_without_arguments = false, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            // Both stamps start equal, so a benchmark printed before the device is opened still
            // measures from here.
            benchT0 = benchT1 = DateTime.Now;

            // Pre-configure the Logger to display informations in the console
            Logger.ConsoleShowTime = false;
            Logger.ConsoleShowContext = false;
            // Info is the default; -v in ParseArgs raises it, so this has to come before parsing.
            Logger.ConsoleLevel = Logger.Level.Info;

            if (args.Length!=0)
            {
                if (!ParseArgs(args))
                    return false;
                // With dontDetectDevice, a device from CreateNoDevice is used, and Companion
                // detection, enumeration and authentication are all skipped.
                if (dontDetectDevice)
                {
                    device = DirectDevice.CreateNoDevice();
                    return true;
                }
            }
            else
            {
                // Without arguments, only a caller that allows it continues, with default options
                // and device index 0.
                if (!start_without_arguments)
                {
                    Console.WriteLine("No action specified");
                    Console.WriteLine("Try " + AppInfo.Name + " --help");
                    return false;
                }
                deviceIndex = 0;
            }

            // Applied after parsing so that --no-color reaches the logger.
            Logger.ConsoleUseColors = UseColors;

            // A false result means another instance blocks direct access, and startup stops.
            if (!dontDetectCompanion)
                if (!DetectCompanionService())
                    return false;

            if (accessMode == AccessMode.Direct)
            {
                // Builds a JSON object by hand from the process id, user and entry assembly path;
                // backslashes in the path become '/' so they cannot act as JSON escapes. It is
                // published only in Direct mode.
                string hello = "";
                hello += "{";
                hello += "\"ProcessId\":\"" + Process.GetCurrentProcess().Id + "\",";
                hello += "\"ProcessUser\":\"" + Environment.UserDomainName + "/" + Environment.UserName + "\",";
                hello += "\"ProcessBinary\":\"" + System.Reflection.Assembly.GetEntryAssembly().Location.Replace('\\', '/') + "\"";
                hello += "}";
                SharedStatus.Publish(hello);
            }

            // Also returns false after a --list run, so listing ends the program here.
            if (!GetDeviceListAndCheckIndex(ref deviceIndex, listDevices, showDeviceDetails))
                return false;

            // Reset so the benchmark covers opening, authentication and the tool's own work, but
            // not enumeration or wildcard probing.
            benchT0 = DateTime.Now;

            // Passing null makes CreateAndOpenDevice enumerate again with the current listMode.
            device = CreateAndOpenDevice(null, deviceIndex, eventQueue);
            if (device == null)
            {
                Console.WriteLine("Try --list-readers option to enumerate all compliant device(s).");
                return false;
            }

            // ParseArgs rejects both flags together, so at most one AuthenticateAes call runs and
            // ok reflects it.
            if (authUser || authAdmin)
            {
                bool ok = false;
                if (authUser)
                    ok = device.AuthenticateAes(DirectDevice.KeySelect.UserKey, authKey);
                if (authAdmin)
                    ok = device.AuthenticateAes(DirectDevice.KeySelect.AdminKey, authKey);
                if (!ok)
                {
                    Console.WriteLine("Authentication failed");
                    return false;
                }
            }

            return true;
        }

        public virtual bool OnParseArg(int c, string arg)
        {
            // Default rejects every extra option code, which ParseArgs turns into the
            // invalid-argument message.
            return false;
        }

        public virtual bool AfterParseArgs(string[] args, int optind)
        {
            // Default accepts leftover positional arguments and ignores them.
            return true;
        }

        public virtual void OverrideArgsOptions(ref List<LongOpt> options)
        { }

        public virtual void OverrideArgsString(ref string optstring)
        { }

        /// <summary>
        /// Returns false both on errors and after help, version or banner output; in both cases the
        /// caller stops.
        /// </summary>
        public bool ParseArgs(string[] args)
        {
            // **** WILDCARD SEARCH cleaning ****
            for (int i = 0; i < args.Length; i++)
            {
                // Pulls out a wildcard argument before Getopt sees it. For args ["-l", "Sp*",
                // "x"], wildcard becomes "Sp*", args becomes ["-l", "x"], and i-- makes the loop
                // check the element that moved into the freed slot. Where removes every copy of
                // that value.
                if (!args[i].StartsWith("-"))
                {
                    if (args[i].Contains("*")||args[i].Contains("?"))
                    {
                        wildcard = args[i];
                        args = args.Where(o => o != wildcard).ToArray();
                        i--;
                    }
                }
            }
            // **** END OF WILDCARD SEARCH CLEANING ****

            List<LongOpt> lo = new List<LongOpt>();
            // Several long names ("list-det", "list-details", "list-ext", "list-extended") all map
            // to 'L'.
            lo.Add(new LongOpt("list", Argument.No, null, 'l'));
            lo.Add(new LongOpt("list-det", Argument.No, null, 'L'));
            lo.Add(new LongOpt("list-details", Argument.No, null, 'L'));
            lo.Add(new LongOpt("list-ext", Argument.No, null, 'L'));
            lo.Add(new LongOpt("list-extended", Argument.No, null, 'L'));
            lo.Add(new LongOpt("index", Argument.Required, null, 'i'));
            lo.Add(new LongOpt("pcsc", Argument.No, null, 'p'));
            lo.Add(new LongOpt("pcsc-all", Argument.No, null, 'P'));
            lo.Add(new LongOpt("auth-user", Argument.Required, null, 'U'));
            lo.Add(new LongOpt("auth-admin", Argument.Required, null, 'A'));
            lo.Add(new LongOpt("bench", Argument.No, null, 'b'));
            lo.Add(new LongOpt("quiet", Argument.No, null, 'q'));
            lo.Add(new LongOpt("companion", Argument.Optional, null, 'C'));
            lo.Add(new LongOpt("direct", Argument.No, null, 'D'));
            // Codes 256 and 257 do not appear in optstring, so these options exist only in long
            // form; two long names share 256.
            lo.Add(new LongOpt("ignore-companion", Argument.No, null, 256));
            lo.Add(new LongOpt("no-service-detect", Argument.No, null, 256));
            lo.Add(new LongOpt("no-color", Argument.No, null, 257));
            lo.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
            lo.Add(new LongOpt("help", Argument.No, null, 'h'));
            lo.Add(new LongOpt("version", Argument.No, null, 'V'));
            lo.Add(new LongOpt("banner", Argument.No, null, 'B'));

            OverrideArgsOptions(ref lo);

            // Getopt syntax: one colon means a required value and two colons an optional one, so
            // -v and -C may appear with or without a value.
            string optstring = "lLi:pPDU:A:bqv::hVBC::";
            OverrideArgsString(ref optstring);

            Getopt g = new Getopt(AppInfo.Name, args, optstring, lo.ToArray());
            // Lets Getopt print its own messages for malformed options.
            g.Opterr = true;

            int c;
            while ((c = g.getopt()) != -1)
            {
                // A leading '=' is stripped from option values; for example "-v=3" yields Optarg
                // "=3", which becomes "3".
                string v = g.Optarg;
                if (v != null && v.StartsWith("="))
                    v = v.Substring(1);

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
                        // A non-numeric index gets the usage error of an unknown argument.
                        if (!int.TryParse(v, out deviceIndex))
                            goto default;
                        break;

                    // -p keeps only SpringCore-like PC/SC readers; -P, below, lists any PC/SC
                    // reader.
                    case 'p':
                        accessMode = AccessMode.PCSC;
                        listMode = DirectDevice.ListMode.SpringCoreLikePcsc;
                        break;

                    case 'P':
                        accessMode = AccessMode.PCSC;
                        listMode = DirectDevice.ListMode.AnyPcsc;
                        break;

                    // A value given to -C replaces the Companion URL used for access.
                    case 'C':
                        accessMode = AccessMode.Companion;
                        if (v != null)
                            SpringCard.SpringCore.Direct.CompanionDirectDevice.UserApiUrl = v;
                        listMode = DirectDevice.ListMode.Companion;
                        break;

                    // Order matters: "-C -D" gives DirectOrCompanion with both Companion and
                    // DirectUsb in listMode, while "-D -C" ends as Companion only, because -C
                    // assigns listMode outright.
                    case 'D':
                        if (accessMode == AccessMode.Companion)
                            accessMode = AccessMode.DirectOrCompanion;
                        listMode |= DirectDevice.ListMode.DirectUsb;
                        break;

                    case 'U':
                        authUser = true;
                        // A key that TryHexToBytes rejects ends parsing; the message asks for a
                        // 16-byte hex value.
                        if (!BinConvert.TryHexToBytes(v, out authKey, 16, 16))
                        {
                            Console.WriteLine("The key shall be a 16-byte value, expressed in hex.");
                            return false;
                        }
                        break;

                    case 'A':
                        authAdmin = true;
                        if (!BinConvert.TryHexToBytes(v, out authKey, 16, 16))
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

                    // Reached from both --ignore-companion and --no-service-detect.
                    case 256:
                        dontDetectCompanion = true;
                        break;

                    case 257:
                        UseColors = false;
                        break;

                    // -v alone enables library logging at Debug; a numeric value is mapped through
                    // Logger.IntToLevel, and a non-numeric one leaves Debug in place.
                    case 'v':
                        DirectDevice.UseLogger = true;
                        Logger.ConsoleLevel = Logger.Level.Debug;
                        int t;
                        if (v != null && int.TryParse(v, out t))
                        {
                            Logger.ConsoleLevel = Logger.IntToLevel(t);
                        }
                        break;

                    // Help, version and banner return false so that no device is touched.
                    case 'h':
                        Help();
                        return false;

                    case 'V':
                        DisplayVersion();
                        return false;

                    case 'B':
                        DisplayBanner();
                        return false;

                    // Also reached from a non-numeric -i and from any code the base switch does
                    // not handle, such as letters a subclass added.
                    default:
                        if (!OnParseArg(c, v))
                        {
                            Console.WriteLine("Invalid argument on command line");
                            Console.WriteLine("Try " + AppInfo.Name + " --help");
                            return false;
                        }
                        break;

                }
            }

            // Checked after the loop, so -U and -A are refused together whatever their order.
            if (authAdmin && authUser)
            {
                Console.WriteLine("Select auth-user or auth-admin, not both");
                return false;
            }

            // Optind is the first argument left after the options; the hook runs only when at
            // least one remains.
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
        /// Closes the device, prints Success or Failed unless --quiet, then the benchmark if asked,
        /// and ends the process. Timing example: a span of 2.05 s gives TotalSeconds 2 and
        /// Milliseconds 50, printed "Time elapsed: 2.050s".
        /// </summary>
        public int CleanupCommon(ExitCode exitCode)
        {
            if (device != null) device.Close();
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
                TimeSpan duration = benchT1 - benchT0;
                Console.WriteLine("Time elapsed: {0}.{1:D3}s", (int)duration.TotalSeconds, duration.Milliseconds);
            }

            return Exit(exitCode);
        }

        public static int Exit(ExitCode exitCode)
        {
            // Environment.Exit ends the process, so the following return is there only for the
            // method's signature.
            Environment.Exit((int)exitCode);
            return (int)exitCode;
        }


        //
        // Device detection and initialization
        //
        public bool DetectCompanionService()
        {
            // Four cases. If another instance is running, Companion or DirectOrCompanion switches
            // to Companion using the URL that instance published and drops DirectUsb from
            // listMode, while Direct or PCSC prints a warning and fails. If none is running,
            // Companion prints a warning and startup still continues, and DirectOrCompanion falls
            // back to Direct and drops Companion from listMode.
            if (SharedStatus.AnotherInstanceRunning())
            {
                if (accessMode == AccessMode.Companion || accessMode == AccessMode.DirectOrCompanion)
                {
                    CompanionDirectDevice.DetectedApiUrl = SharedStatus.GetRestUri();
                    Logger.Info("Using Companion with URL={0}", CompanionDirectDevice.ApiUrl());
                    accessMode = AccessMode.Companion;
                    listMode &= ~DirectDevice.ListMode.DirectUsb;
                    return true;
                }
                else
                {
                    ConsoleColor(System.ConsoleColor.Red, System.ConsoleColor.White);
                    ConsoleWriteLine("******************************************************************************");
                    ConsoleWriteLine("* SpringCard Companion Service (or an other SpringCard Direct tool) is       *");
                    ConsoleWriteLine("* already running.                                                           *");
                    ConsoleWriteLine("*                                                                            *");
                    ConsoleWriteLine("* Please stop all instances of the Service before running this tool, and     *");
                    ConsoleWriteLine("* make sure that no other SpringCard Direct tool is running.                 *");
                    ConsoleWriteLine("******************************************************************************");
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
            }
            else
            {
                if (accessMode == AccessMode.Companion)
                {
                    ConsoleColor(System.ConsoleColor.Red, System.ConsoleColor.White);
                    ConsoleWriteLine("******************************************************************************");
                    ConsoleWriteLine("* SpringCard Companion Service is NOT running.                               *");
                    ConsoleWriteLine("******************************************************************************");
                    ConsoleColor();
                }
                else if (accessMode == AccessMode.DirectOrCompanion)
                {
                    Logger.Info("Using Direct access");
                    accessMode = AccessMode.Direct;
                    listMode &= ~DirectDevice.ListMode.Companion;
                    return true;
                }
            }
            return true;
        }


        /// <summary>
        /// A null list means enumerate with listMode. Returns null after printing a message if no
        /// device exists at the index or it does not open; an opened device must be closed by the
        /// caller.
        /// </summary>
        public DirectDevice CreateAndOpenDevice(List<string> devices, int deviceIndex = 0, BlockingCollection<DirectDevice.IncomingEvent> eventQueue = null)
        {
            if (devices == null)
                devices = DirectDevice.GetList(listMode);

            DirectDevice device = DirectDevice.Create(devices, deviceIndex, eventQueue);
            if (device == null)
            {
                Console.WriteLine(String.Format("No SpringCore Device at index {0}", deviceIndex));
                return null;
            }
            if (!device.Open())
            {
                Console.WriteLine("Failed to open SpringCore device at index {0}", deviceIndex);
                return null;
            }

            return device;
        }

        //
        // Various helpers related to file manipulation
        //
        public static void WriteTextFile(string FileName, string Content)
        {
            // WriteAllLines adds a newline after each piece, so the file always ends with one, and
            // any '\r' before a '\n' in the content stays in the line.
            File.WriteAllLines(FileName, Content.Split('\n'));
        }

        /// <summary>
        /// Removes CR, LF and tabs, then decodes the Base64 text between "-----BEGIN
        /// &lt;header&gt;-----" and "-----END &lt;header&gt;-----", for example with header
        /// "CERTIFICATE". The END marker is searched only after BEGIN. Returns null if either
        /// marker is missing; spaces are not removed, and a missing file makes File.ReadAllText
        /// throw.
        /// </summary>
        public static byte[] ReadPem(string FileName, string pemHeader)
        {
            string pem = File.ReadAllText(FileName);
            pem = pem.Replace("\r", "");
            pem = pem.Replace("\n", "");
            pem = pem.Replace("\t", "");

            string BEGIN = "-----BEGIN " + pemHeader + "-----";
            int i = pem.IndexOf(BEGIN);
            if (i < 0)
                return null;
            pem = pem.Substring(i + BEGIN.Length);

            string END = "-----END " + pemHeader + "-----";
            int j = pem.IndexOf(END);
            if (j < 0)
                return null;
            pem = pem.Substring(0, j);
            return StrUtils.Base64Decode(pem);
        }

        public static byte[] ReadRawFile(string FileName)
        {
            return File.ReadAllBytes(FileName);
        }

        public static void WriteRawFile(string FileName, byte[] buffer)
        {
            File.WriteAllBytes(FileName, buffer);
        }


        //
        // Handling the -search option
        //
        static string WildCardToRegular(string value)
        {
            // Escapes the pattern and then turns the escaped '?' and '*' back into "." and ".*",
            // anchored at both ends: "Sp*?" becomes "^Sp.*.$", so the whole name must match.
            return "^" + Regex.Escape(value).Replace("\\?", ".").Replace("\\*", ".*") + "$";
        }

        static bool WildCardMatch(string Wildcard, string lookin)
        {
            // Both sides are lowercased, so the match ignores case.
            return Regex.IsMatch(lookin.ToLower(), WildCardToRegular(Wildcard.ToLower()));
        }
        /// <summary>
        /// Returns true with deviceIndex settled, or false to stop startup. With a wildcard,
        /// devices are opened in list order and the first whose product name matches gives the
        /// index; devices that fail to open are skipped but still counted, and with no match the
        /// index check below uses the index from the arguments. A listing always returns false.
        /// </summary>
        public bool GetDeviceListAndCheckIndex(ref int deviceIndex, bool listDevices, bool lShowDeviceDetails)
        {
            int i = 0;
            List<string> devices = DirectDevice.GetList(listMode);
            if (devices.Count == 0)
            {
                Console.WriteLine("No SpringCore device found!");
                return false;
            }

            if (wildcard != null)
            {
                foreach (string devicePath in devices)
                {
                    DirectDevice device = CreateAndOpenDevice(devices, i);
                    if (device != null)
                    {
                        string p = device.GetProductName();
                        device.Close();
                        if (p != null && WildCardMatch(wildcard, p))
                        {
                            Console.WriteLine(String.Format("Matching device {0}: {1}", i, p));
                            deviceIndex = i;
                            return true;
                        }
                    }
                    i++;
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
                        // The counter i advances for every device, opened or not, so the numbers
                        // printed are the indexes that --index uses.
                        DirectDevice device = CreateAndOpenDevice(devices, i);
                        if (device != null)
                        {
                            string v = device.GetVendorName();
                            if (v == null) v = "Unknow";
                            string p = device.GetProductName();
                            if (p == null) p = "Unknow";
                            string n;
                            // The vendor is dropped for SpringCard devices, in any letter case;
                            // vendor "Acme" and product "X" print as "Acme X".
                            if (v.ToLower() != "springcard")
                                n = v + " " + p;
                            else
                                n = p;

                            Console.WriteLine("\t{0}: {1}", i, n);

                            if (lShowDeviceDetails)
                            {
                                Console.WriteLine("\t\tSerial Number: {0}", device.GetSerialNumber());
                                Console.WriteLine("\t\tVersion:       {0}", device.GetVersion());
                                Console.WriteLine("\t\tDevice Path:   {0}", devicePath);
                            }
                            device.Close();
                        }
                        i++;
                    }
                }
                return false;
            }

            // With exactly one device, its index 0 replaces whatever -i gave.
            if (devices.Count == 1)
            {
                deviceIndex = 0;
            }
            else if (devices.Count > 1 && deviceIndex == -1)
            {
                Console.WriteLine("Too many devices, please select one device using the --reader-index option!");
                return false;
            }

            // Indexes run from 0 to Count-1; with 2 devices, index 2 is refused because 2 > 1.
            if (deviceIndex > devices.Count - 1)
            {
                Console.WriteLine("Wrong device index, have you tried the --list-readers option?");
                return false;
            }

            return true;
        }
    }
}
