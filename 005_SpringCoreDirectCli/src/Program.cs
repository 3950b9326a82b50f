/*
 * Runs one maintenance action on a SpringCore device from the command line, and turns its outcome
 * into an exit code. OnParseArg stores option values in instance fields. AfterParseArgs turns the
 * action word and its operands into the action, key type, secret, passphrase and file-name fields.
 * main reads those fields. Before it dispatches, it can open a SAM through PC/SC, derive a 16-byte
 * key from a passphrase, and diversify that key with the device serial number. Each read action
 * builds key=value lines for DumpOutput, which prints them as plain text or as a JSON object. The
 * other actions report a message, then close the device and call CleanupCommon.
 */
using SpringCard.LibCs;
using SpringCard.PCSC;
using SpringCard.PCSC.CardHelpers;
using SpringCard.SpringCore;
using SpringCard.SpringCore.Direct;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SpringCoreDirectCli
{
    /// <summary>
    /// Specialises SpringCoreProgram by overriding its banner, usage, option-table and argument
    /// hooks. The static Main runs the instance method main, so the state that parsing leaves in
    /// the fields is the state main acts on.
    /// </summary>
    class Program : SpringCoreProgram
    {
        /// <summary>
        /// Every command word that AfterParseArgs accepts maps to one of these values, and several
        /// words can share a value. main has one switch case per value, except Unknown.
        /// </summary>
        public enum Action
        {
            /// <summary>
            /// Default before parsing. AfterParseArgs rejects unrecognised words before it could
            /// leave this value set.
            /// </summary>
            Unknown,
            SelfTest,

            Informations,
            Statistics,
            BatteryState,
            BootloaderFlags,
            DumpConsts,
            DumpConfig,
            DumpTemplates,

            /// <summary>
            /// Seal actions read or write the device's signature over its seal subject. A key file
            /// supplies the signing key, or the SAM variants use a SAM for hashing, signing and
            /// verifying.
            /// </summary>
            SealCreate, SealVerify, SealSubject, SealSet, SealGet, SealErase,
            SealCreateWithSam, SealVerifyWithSam,

            DateTimeGet, DateTimeSet,

            AuthenticateFactory,
            /// <summary>
            /// AuthenticateAes and ChangeKeyAes both use secretKey after main has derived it and,
            /// unless disabled, diversified it. ResetAuthentication takes no key.
            /// </summary>
            AuthenticateAes, ChangeKeyAes, PassToKeyAes, ResetAuthentication,

            LoadDefaults, SaveDefaults, LockFuses, UnlockFuses,
            /// <summary>
            /// Each of these maps to LoadFactoryConfigEx with its own mask value in main.
            /// </summary>
            BlankStats, Blank, BlankSerno, BlankAll,
            Wink, Apply, Reset, Shutdown
        }

        /// <summary>
        /// Set once by AfterParseArgs and read by main's switch to choose the one operation of this
        /// run.
        /// </summary>
        Action action = Action.Unknown;

        /// <summary>
        /// Set only by -F/--factory. Usage reads it to decide whether to list the factory-only
        /// actions.
        /// </summary>
        bool weAreInFactory = false;

        /// <summary>
        /// When true, main uses secretKey as given or as derived from the passphrase, and skips the
        /// HMAC diversification with the serial number. Set by any of the three --no-div spellings.
        /// </summary>
        bool dontDiversicateSecrets = false;

        /// <summary>
        /// Lets AfterParseArgs accept output file names that already exist. Without it, an existing
        /// file makes parsing fail.
        /// </summary>
        bool forceFileOverWrite = false;

        /// <summary>
        /// Makes quoteForJson quote keys and string values, and makes DumpOutput wrap the lines in
        /// braces with separating commas.
        /// </summary>
        bool jsonOutput = false;
        /// <summary>
        /// With --dump, AfterParseArgs never fills outputFiles. seal-subject and seal-get then
        /// print to the console instead of writing a file.
        /// </summary>
        bool dumpOutput = false;

        /// <summary>
        /// In the read loops, a failed read no longer stops the loop.
        /// </summary>
        bool ignoreErrors = false;

        /// <summary>
        /// Bit mask passed to LockFuses. Each lock word ORs in its own bit, and only one action
        /// word is parsed per run, so one bit is set.
        /// </summary>
        byte lockFusesParameter = 0;
        /// <summary>
        /// Path given by -K/--key-file. main passes it to CreateSeal, IsSealValid and
        /// AuthenticateFactory, and it may still be null when none was given.
        /// </summary>
        string keyFileName = null;
        /// <summary>
        /// PC/SC reader name for the SAM, from -r/--reader. A '*' in it makes main resolve it as a
        /// pattern.
        /// </summary>
        string samReaderName = null;
        /// <summary>
        /// Key index sent to the SAM for signing and verifying. OnParseArg accepts only 0 or 1, and
        /// it stays 1 when -k is not given.
        /// </summary>
        int samKeyIndex = 1;

        /// <summary>
        /// Key slot used by the AES actions and folded into the diversification input.
        /// AfterParseArgs sets it from "user" or "admin".
        /// </summary>
        DirectDevice.KeySelect secretKeyType = DirectDevice.KeySelect.UserKey;
        /// <summary>
        /// Either 16 bytes parsed from hex in AfterParseArgs, or filled by main from the
        /// passphrase. main may then replace it with its diversified form.
        /// </summary>
        byte[] secretKey = null;
        /// <summary>
        /// Cleared by main once it has been hashed into secretKey, so only the derived key stays in
        /// use.
        /// </summary>
        string secretPassPhrase = null;

        /// <summary>
        /// File names read after the action word, one slot per expected input. AfterParseArgs
        /// checks each one exists before main runs.
        /// </summary>
        string[] inputFiles = null;
        /// <summary>
        /// Stays null when no output name is expected or when --dump was given. The seal read
        /// actions use null to mean "print to console".
        /// </summary>
        string[] outputFiles = null;

        /// <summary>
        /// Printed in the success colour when an action succeeds and quiet is not set. Actions may
        /// replace it with their own text, or with null to print nothing.
        /// </summary>
        string successMessage = "Success!";

        /// <summary>
        /// showNames is opt-in for the register dumps, while hideNames is opt-out for the
        /// information and statistics listings. So the default naming differs between these two
        /// groups of actions.
        /// </summary>
        bool showNames = false;
        bool hideNames = false;

        /// <summary>
        /// When set, dates and times are shown and entered in UTC instead of being converted to or
        /// from local time.
        /// </summary>
        bool useUtcNotLocal = false;
        /// <summary>
        /// Year, month and day from --date, and hour, minute and second from --time. Each stays
        /// null when its option is absent, and the null tells DateTimeSet which parts to keep from
        /// the device clock.
        /// </summary>
        int[] inputDate = null;
        int[] inputTime = null;

        /// <summary>
        /// Static entry point. All parsing and action state lives on the Program instance created
        /// here.
        /// </summary>
        public static void Main(string[] args)
        {
            Program main = new Program();
            main.main(args);
        }

        /// <summary>
        /// Wraps n in double quotes when JSON output is on, otherwise returns it unchanged. Numeric
        /// values are passed without it so they stay bare numbers in JSON.
        /// </summary>
        private string quoteForJson(string n)
        {
            if (jsonOutput)
                return string.Format("\"{0}\"", n);
            else
                return n;
        }

        /// <summary>
        /// Works in three steps: it prepares any SAM and the secret key, runs the switch for the
        /// parsed action, then closes the device and maps success to ExitCode.Success or
        /// ExitCode.DeviceSEOperationFailed. Each early SAM failure calls CleanupCommon with its
        /// own exit code and returns without reaching the switch.
        /// </summary>
        public void main(string[] args)
        {
            // A false result ends the run at once, before any SAM or key handling.
            if (!StartupCommon(args, false, null))
                return;

            bool success = false;

            // Stays null except for the two SAM actions. Only their cases in the switch
            // dereference it.
            SamAV samAV = null;

            // The SAM has to be found, connected and checked before the switch, because both SAM
            // seal actions rely on samAV being ready.
            if ((action == Action.SealCreateWithSam) ||
                (action == Action.SealVerifyWithSam))
            {
                // Without --reader, the SAM is searched with a wildcard pattern, so the first
                // matching contact reader is used.
                if (samReaderName == null)
                    samReaderName = "SpringCard*Contact *";
                if (samReaderName.Contains("*"))
                {
                    // Wildcard
                    String readerName = SCARD.ReaderLike(samReaderName);
                    // ReaderLike found no reader matching the pattern. Otherwise samReaderName is
                    // replaced by the concrete name it returned.
                    if (readerName == null)
                    {
                        Console.WriteLine("No PC/SC reader matching \"{0}\"", samReaderName);
                        CleanupCommon(ExitCode.SamReaderNotFound);
                        return;
                    }
                    samReaderName = readerName;
                }
                else
                {
                    // A name with no '*' must match an existing reader exactly.
                    if (!SCARD.ReaderExists(samReaderName))
                    {
                        Console.WriteLine("PC/SC reader \"{0}\" not found", samReaderName);
                        CleanupCommon(ExitCode.SamReaderNotFound);
                        return;
                    }
                }

                Logger.Trace("Opening PC/SC reader \"{0}\" for SAM", samReaderName);
                // A card must be present in the reader before connecting.
                SCardChannel samChannel = new SCardChannel(samReaderName);
                if (!samChannel.CardPresent)
                {
                    Console.WriteLine("No SAM in reader \"{0}\"", samReaderName);
                    CleanupCommon(ExitCode.SamNotFound);
                    return;
                }
                // The SAM is taken in exclusive mode, and failure is reported with the same
                // SamNotFound code as an absent card.
                if (!samChannel.ConnectExclusive())
                {
                    Console.WriteLine("Failed to connect to the SAM");
                    CleanupCommon(ExitCode.SamNotFound);
                    return;
                }

                samAV = new SamAV(samChannel);

                Logger.Debug("Reading SAM version");
                // ReadVersion is used as a check that the card really is a SAM that answers. A
                // card that fails it is rejected before any seal work.
                if (!samAV.ReadVersion())
                {
                    Console.WriteLine("The card in the reader \"{0}\" does not appear to be a compliant SAM", samReaderName);
                    CleanupCommon(ExitCode.SamNotFound);
                    return;
                }
            }

            // A passphrase turns into a key only when no hex key was given. The SHA-256 digest is
            // cut to its first 16 bytes, the AES key length required elsewhere.
            if ((secretKey == null) && (secretPassPhrase != null))
            {
                secretKey = BinUtils.Copy(SHA256.Hash(secretPassPhrase), 0, 16);
                secretPassPhrase = null;
                Logger.Debug("PassPhrase->SecretKey computed");
            }

            // Runs after the passphrase step, so passphrase-derived keys are diversified too,
            // unless --no-div was given. The device serial number is read here, so the device must
            // already be usable.
            if ((secretKey != null) && (!dontDiversicateSecrets))
            {
                string serial_number = device.GetSerialNumber();

                // Input bytes are 0x01, then the serial number decoded from hex, then the key-type
                // byte. For serial "A1B2C3D4" the input is 01 A1 B2 C3 D4 followed by that byte, 6
                // bytes in all.
                byte[] diversification = new byte[0];
                diversification = BinUtils.Concat(diversification, 0x01);
                diversification = BinUtils.Concat(diversification, BinConvert.HexToBytes(serial_number));
                diversification = BinUtils.Concat(diversification, (byte)secretKeyType);
                Logger.Debug("Diversification input={0}", BinConvert.ToHex(diversification));

                // HMAC-SHA256 keyed with the undiversified secret gives 32 bytes, and the first 16
                // become the key. The same secret therefore yields a different key per device and
                // per key type.
                secretKey = BinUtils.Copy(SHA256.HMAC(secretKey, diversification), 0, 16);
                Logger.Debug("Diversified SecretKey computed");
            }

            // Each case sets success only on full success and prints its own failure message
            // otherwise. The read-only listings also set quiet so that only their data is printed.
            switch (action)
            {
                // Runs the library's own self test. It needs no device access beyond what
                // StartupCommon already did.
                case Action.SelfTest:
                    {
                        if (Library.SelfTest())
                        {
                            success = true;
                        }
                        else
                        {
                            Console.WriteLine("Failed!");
                        }
                    }
                    break;
                case Action.Informations:
                    {
                        Logger.Trace("Reading informations...");

                        List<string> lines = new List<string>();

                        // d is 16-bit so the test d <= 0xFF can become false. A byte counter would
                        // wrap from 0xFF back to 0 and never leave the loop. Every identifier from
                        // 0x00 to 0xFF is queried.
                        for (UInt16 d = 0x00; d <= 0xFF; d++)
                        {
                            byte[] data;
                            // When ignoreErrors is set, a failed identifier is skipped silently.
                            if (!device.Control.GetData((byte)d, out data))
                            {
                                if (ignoreErrors)
                                    continue;

                                Console.WriteLine("Get data {0:X02} failed", d);

                                // A failure at identifier 0x00 is printed and skipped. A failure
                                // at any later identifier is printed and ends the scan, keeping
                                // what was already collected.
                                if (d <= 0x00)
                                    continue;
                                else
                                    break;
                            }

                            // Identifiers that answer with no data are left out of the listing.
                            if ((data != null) && (data.Length > 0))
                            {
                                // The hex of the low byte is the default key, for example "8A".
                                // With --no-names this key is what gets printed.
                                string key = BinConvert.ToHex((byte)(d & 0xFF));
                                if (!hideNames)
                                    key = DirectDevice.GetData.GetEntryName((byte)(d & 0xFF));

                                string value;
                                // Below 0x80 the bytes are read as UTF-8 text with trailing
                                // whitespace removed. From 0x80 upward they start as a quoted hex
                                // string.
                                if (d < 0x80)
                                {
                                    string str = Encoding.UTF8.GetString(data);
                                    str = str.TrimEnd();
                                    value = quoteForJson(str);
                                }
                                else
                                {
                                    value = quoteForJson(BinConvert.ToHex(data));

                                    // Probably not Raw data
                                    if (!key.EndsWith("Raw"))
                                    {
                                        // Sizes 1, 2, 4 and 8 are printed as unsigned decimals and
                                        // not quoted. For example, data of length 1 holding 0x2A
                                        // prints 42. Other lengths stay as quoted hex.
                                        switch (data.Length)
                                        {
                                            case 1:
                                                value = data[0].ToString();
                                                break;
                                            case 2:
                                                UInt16 u16 = BinUtils.BytesToUInt16(data);
                                                value = u16.ToString();
                                                break;
                                            case 4:
                                                UInt32 u32 = BinUtils.BytesToUInt32(data);
                                                value = u32.ToString();
                                                break;
                                            case 8:
                                                UInt64 u64 = BinUtils.BytesToUInt64(data);
                                                value = u64.ToString();
                                                break;
                                        }
                                    }
                                }

                                // Keys are quoted in JSON mode. The value already carries quotes
                                // or not, depending on the branch above.
                                lines.Add(string.Format("{0}={1}", quoteForJson(key), value));
                            }
                        }

                        DumpOutput(lines);
                        // quiet suppresses the success banner, so the output is only the listing.
                        // That keeps it usable as JSON.
                        success = quiet = true;
                    }
                    break;
                case Action.Statistics:
                    {
                        Logger.Trace("Reading statistics...");

                        List<string> lines = new List<string>();

                        // Statistics registers run from 0x0400 to 0x04FF. Unlike the information
                        // scan, any failure that is not ignored ends the loop at once.
                        for (UInt16 r = 0x0400; r <= 0x04FF; r++)
                        {
                            byte[] data;
                            if (!device.Control.ReadRegister(r, out data))
                            {
                                if (ignoreErrors)
                                    continue;

                                Console.WriteLine("Read register {0:X04} failed", r);
                                break;
                            }

                            // Only 4-byte answers are listed. Registers that return another length
                            // are left out.
                            if ((data != null) && (data.Length == 4))
                            {
                                string key = BinConvert.ToHex((byte)(r & 0xFF));
                                if (!hideNames)
                                    key = DirectDevice.Statistics.GetRegisterName(r);

                                // ToDword turns the 4 bytes into an unsigned number printed in
                                // decimal. Register 0x0412 appears under key "12" when names are
                                // hidden.
                                UInt64 value = BinUtils.ToDword(data);

                                lines.Add(string.Format("{0}={1}", quoteForJson(key), value));
                            }
                        }

                        DumpOutput(lines);
                        success = quiet = true;
                    }
                    break;

                case Action.BatteryState:
                    {
                        Logger.Trace("Reading battery state...");

                        List<string> lines = new List<string>();

                        // A null result means the read failed. Nothing is printed and success
                        // stays false.
                        DirectDevice.GetData.BatteryState batt = device.Control.GetBatteryState();
                        if (batt == null)
                        {
                            Console.WriteLine("Get battery state failed");
                        }
                        else
                        {
                            lines.Add(string.Format("{0}={1}", quoteForJson("Level"), batt.Level));
                            lines.Add(string.Format("{0}={1}", quoteForJson("Accumulator"), batt.Accumulator));
                            lines.Add(string.Format("{0}={1}", quoteForJson("Current"), batt.Current));
                            // The en-US culture keeps '.' as the decimal separator whatever the PC
                            // locale, so values stay valid numbers in JSON. 3.7 becomes "3.70" and
                            // 25 becomes "25.0" on the next line.
                            lines.Add(string.Format(new CultureInfo("en-US"), "{0}={1:##0.00}", quoteForJson("Voltage"), batt.Voltage));
                            lines.Add(string.Format(new CultureInfo("en-US"), "{0}={1:##0.0}", quoteForJson("Temperature"), batt.Temperature));

                            DumpOutput(lines);
                            success = quiet = true;
                        }
                    }
                    break;

                case Action.BootloaderFlags:
                    {
                        Logger.Trace("Reading bootloader flags...");

                        List<string> lines = new List<string>();

                        // A null result is the failure signal here, as with the battery state.
                        var bootflags = device.Control.GetBootloaderFlags();
                        if (bootflags == null)
                        {
                            Console.WriteLine("Get bootloader flags failed");
                        }
                        else
                        {
                            lines.Add(string.Format("{0}={1}", quoteForJson("Version"), bootflags.Version));
                            lines.Add(string.Format("{0}={1}", quoteForJson("Timeout"), bootflags.Timeout));
                            // Booleans are written as 1 or 0 so they read as plain numbers in both
                            // output modes.
                            lines.Add(string.Format("{0}={1}", quoteForJson("Present"), bootflags.Present ? 1 : 0));
                            lines.Add(string.Format("{0}={1}", quoteForJson("ColdReset"), bootflags.ColdReset ? 1 : 0));
                            lines.Add(string.Format("{0}={1}", quoteForJson("JustFlashed"), bootflags.JustFlashed ? 1 : 0));
                            lines.Add(string.Format("{0}={1}", quoteForJson("HasStorage"), bootflags.HasStorage ? 1 : 0));
                            lines.Add(string.Format("{0}={1}", quoteForJson("HasVegas"), bootflags.HasVegas ? 1 : 0));
                            lines.Add(string.Format("{0}={1}", quoteForJson("HasBattery"), bootflags.HasBattery ? 1 : 0));
                            lines.Add(string.Format("{0}={1}", quoteForJson("HasUsb"), bootflags.HasUsb ? 1 : 0));
                            lines.Add(string.Format("{0}={1}", quoteForJson("HasEthernet"), bootflags.HasEthernet ? 1 : 0));
                            lines.Add(string.Format("{0}={1}", quoteForJson("HasAesHW"), bootflags.HasAesHW ? 1 : 0));
                            // Addresses are printed as 0x plus eight hex digits, for example 4096
                            // as 0x00001000.
                            lines.Add(string.Format("{0}=0x{1:X08}", quoteForJson("FirmwareBegin"), bootflags.FirmwareBegin));
                            lines.Add(string.Format("{0}=0x{1:X08}", quoteForJson("FirmwareEnd"), bootflags.FirmwareEnd));
                            lines.Add(string.Format("{0}=0x{1:X08}", quoteForJson("RFU"), bootflags.Rfu));

                            DumpOutput(lines);
                            success = quiet = true;
                        }
                    }
                    break;

                case Action.DumpConsts:
                    {
                        Logger.Trace("Reading constants...");

                        List<string> lines = new List<string>();

                        // ri counts 0 to 0xFF and is added to 0x0100, so constants 0x0100 to
                        // 0x01FF are read. The counter is 16-bit for the same reason as in the
                        // information scan.
                        for (ushort ri = 0x0000; ri <= 0xFF; ri++)
                        {
                            UInt16 r = (UInt16)(0x0100 + ri);

                            byte[] data;
                            // Unless ignoreErrors is set, a failed read is printed and ends the
                            // loop. When errors are ignored, the empty-data check below skips the
                            // entry.
                            if (!device.Control.ReadRegister(r, out data))
                            {
                                if (!ignoreErrors)
                                {
                                    Console.WriteLine("Read register {0:X04} failed", r);
                                    break;
                                }
                            }

                            if ((data != null) && (data.Length > 0))
                            {
                                string key = BinConvert.ToHex((byte)(r & 0xFF));
                                // Register names appear only with --names. The default key is the
                                // low byte in hex, for example "05" for 0x0105.
                                if (showNames)
                                    key = DirectDevice.Constants.GetRegisterName(r);

                                // Values are always printed as quoted hex, whatever their length.
                                string value = BinConvert.ToHex(data);

                                lines.Add(string.Format("{0}={1}", quoteForJson(key), quoteForJson(value)));
                            }
                        }

                        DumpOutput(lines);
                        success = quiet = true;
                    }
                    break;

                case Action.DumpConfig:
                    {
                        Logger.Trace("Reading configuration...");

                        List<string> lines = new List<string>();

                        // Same scan as the constants dump, over configuration registers 0x0200 to
                        // 0x02FF.
                        for (ushort ri = 0x0000; ri <= 0xFF; ri++)
                        {
                            UInt16 r = (UInt16)(0x0200 + ri);

                            byte[] data;
                            if (!device.Control.ReadRegister(r, out data))
                            {
                                if (!ignoreErrors)
                                {
                                    Console.WriteLine("Read register {0:X04} failed", r);
                                    break;
                                }
                            }

                            if ((data != null) && (data.Length > 0))
                            {
                                string key = BinConvert.ToHex((byte)(r & 0xFF));
                                if (showNames)
                                    key = DirectDevice.Configuration.GetRegisterName(r);

                                string value = BinConvert.ToHex(data);

                                lines.Add(string.Format("{0}={1}", quoteForJson(key), quoteForJson(value)));
                            }
                        }

                        DumpOutput(lines);
                        success = quiet = true;
                    }
                    break;

                case Action.DumpTemplates:
                    {
                        Logger.Trace("Reading templates...");

                        List<string> lines = new List<string>();

                        // Same scan again, over template registers 0x0300 to 0x03FF.
                        for (ushort ri = 0x0000; ri <= 0xFF; ri++)
                        {
                            UInt16 r = (UInt16)(0x0300 + ri);

                            byte[] data;
                            if (!device.Control.ReadRegister(r, out data))
                            {
                                if (!ignoreErrors)
                                {
                                    Console.WriteLine("Read register {0:X04} failed", r);
                                    break;
                                }
                            }

                            if ((data != null) && (data.Length > 0))
                            {
                                string key = BinConvert.ToHex((byte)(r & 0xFF));
                                if (showNames)
                                    key = DirectDevice.Templates.GetRegisterName(r);

                                string value = BinConvert.ToHex(data);

                                lines.Add(string.Format("{0}={1}", quoteForJson(key), quoteForJson(value)));
                            }
                        }

                        DumpOutput(lines);
                        success = quiet = true;
                    }
                    break;

                case Action.BlankStats:
                    {
                        // Each blank action differs only in the mask passed to
                        // LoadFactoryConfigEx.
                        if (!device.Control.LoadFactoryConfigEx(0x0001))
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                case Action.Blank:
                    {
                        // 0xFFDF is the blank-all mask 0xFFFF with the 0x0020 bit of blank-serno
                        // cleared.
                        if (!device.Control.LoadFactoryConfigEx(0xFFDF))
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                case Action.BlankSerno:
                    {
                        if (!device.Control.LoadFactoryConfigEx(0x0020))
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                case Action.BlankAll:
                    {
                        if (!device.Control.LoadFactoryConfigEx(0xFFFF))
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                // The seal is a signature over a subject that the device supplies. The device
                // provides the subject, the key file signs it, and the result is checked before it
                // is written.
                case Action.SealCreate:
                    {
                        byte[] subject;
                        if (!device.Control.GetSealSubject(out subject))
                        {
                            Console.WriteLine("Failed to get the subject of the Seal from the device");
                        }
                        else
                        {
                            // The signature is checked against the subject before writing, so an
                            // invalid one never reaches the device.
                            byte[] sig = DirectDevice.CreateSeal(keyFileName, subject);
                            if (sig == null)
                            {
                                Console.WriteLine("Failed to compute the signature of the Seal");
                            }
                            else if (!DirectDevice.IsSealValid(subject, sig))
                            {
                                Console.WriteLine("The computed Seal is invalid");
                            }
                            else if (!device.Control.SetSealSignature(sig))
                            {
                                Console.WriteLine("Failed to write the Seal into the device");
                            }
                            else
                            {
                                success = true;
                            }
                        }
                    }
                    break;

                // Checks the device's stored signature against its own subject, using the key file
                // given with --key-file.
                case Action.SealVerify:
                    {
                        byte[] subject;
                        if (!device.Control.GetSealSubject(out subject))
                        {
                            Console.WriteLine("Failed to get the subject of the Seal from the device");
                        }
                        else
                        {
                            byte[] sig;
                            if (!device.Control.GetSealSignature(out sig))
                            {
                                Console.WriteLine("Failed to get the Seal");
                            }
                            else if (sig == null)
                            {
                                // A read that succeeds but returns no signature is reported as a
                                // missing seal, not as a read failure.
                                Console.WriteLine("Seal missing -- the device is not genuine");
                            }
                            else if (!DirectDevice.IsSealValid(keyFileName, subject, sig))
                            {
                                Console.WriteLine("Seal is invalid -- the device is not genuine");
                            }
                            else
                            {
                                successMessage = "Seal OK -- The device is genuine";
                                success = true;
                            }
                        }
                    }
                    break;

                // Prints the subject as UTF-8 text, or writes its raw bytes to the output file
                // when one was given.
                case Action.SealSubject:
                    {
                        byte[] subject;
                        if (!device.Control.GetSealSubject(out subject))
                        {
                            Console.WriteLine("Failed to get subject");
                        }
                        else
                        {
                            if (outputFiles == null)
                            {
                                Console.WriteLine("{0}={1}", "subject", subject.ToStr_UTF8());
                            }
                            else
                            {
                                try
                                {
                                    WriteRawFile(outputFiles[0], subject);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Failed to write the subject into file {0}", outputFiles[0]);
                                    Console.WriteLine("Error message: {0}", e.Message);
                                    // Leaving the case here skips success = true, so a failed file
                                    // write ends with the failure exit code.
                                    break;
                                }
                            }
                            success = true;
                        }
                    }
                    break;

                // Same pattern as seal-subject, but the signature is printed as hex when there is
                // no output file.
                case Action.SealGet:
                    {
                        byte[] sig;
                        if (!device.Control.GetSealSignature(out sig))
                        {
                            Console.WriteLine("Failed to get the Seal from the device");
                        }
                        else
                        {
                            if (outputFiles == null)
                            {
                                Console.WriteLine("{0}={1}", "seal", BinConvert.ToHex(sig));
                            }
                            else
                            {
                                try
                                {
                                    WriteRawFile(outputFiles[0], sig);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Failed to write the Seal into file {0}", outputFiles[0]);
                                    Console.WriteLine("Error message: {0}", e.Message);
                                    break;
                                }
                            }
                            success = true;
                        }
                    }
                    break;

                // inputFiles[0] was checked to exist in AfterParseArgs. A null from ReadRawFile
                // still counts as a failure.
                case Action.SealSet:
                    {
                        byte[] sig = ReadRawFile(inputFiles[0]);
                        if (sig == null)
                        {
                            Console.WriteLine("Failed to read file {0}", inputFiles[0]);
                        }
                        else
                        {
                            if (!device.Control.SetSealSignature(sig))
                            {
                                Console.WriteLine("Failed to write the Seal");
                            }
                            else
                            {
                                success = true;
                            }
                        }
                    }
                    break;

                // Passing null to SetSealSignature is used as the erase request.
                case Action.SealErase:
                    {
                        if (!device.Control.SetSealSignature(null))
                        {
                            Console.WriteLine("Failed to erase the Seal");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                // The SAM hashes the device's subject with SHA-256, then signs that hash with the
                // key at samKeyIndex. The signature goes back to the device only when both SAM
                // steps return Success.
                case Action.SealCreateWithSam:
                    {
                        byte[] subject;
                        if (!device.Control.GetSealSubject(out subject))
                        {
                            Console.WriteLine("Failed to get the subject of the Seal from the device");
                        }
                        else
                        {
                            byte[] hash;
                            // Any SAM result other than Success stops the action, and hash stays
                            // unused.
                            if (samAV.PKIGenerateHash(SamAV.EPKIHash.SHA256, subject, out hash) != SamAV.Result.Success)
                            {
                                Console.WriteLine("Failed to compute the hash of the subject using the SAM");
                            }
                            else
                            {
                                byte[] sig;
                                if (samAV.PKIGenerateSignature((byte)samKeyIndex, SamAV.EPKIHash.SHA256, hash, out sig) != SamAV.Result.Success)
                                {
                                    Console.WriteLine("Failed to compute the Seal using the SAM");
                                }
                                else if (!device.Control.SetSealSignature(sig))
                                {
                                    Console.WriteLine("Failed to write the Seal into the device");
                                }
                                else
                                {
                                    success = true;
                                }
                            }
                        }
                    }
                    break;

                // Verification also goes through the SAM. It recomputes the hash and checks the
                // signature stored on the device with the key at samKeyIndex.
                case Action.SealVerifyWithSam:
                    {
                        byte[] subject;
                        if (!device.Control.GetSealSubject(out subject))
                        {
                            Console.WriteLine("Failed to get the subject of the Seal from the device");
                        }
                        else
                        {
                            byte[] hash;
                            if (samAV.PKIGenerateHash(SamAV.EPKIHash.SHA256, subject, out hash) != SamAV.Result.Success)
                            {
                                Console.WriteLine("Failed to compute the hash of the subject using the SAM");
                            }
                            else
                            {
                                byte[] sig;
                                            if (!device.Control.GetSealSignature(out sig))
                                {
                                    Console.WriteLine("Failed to get the Seal from the device");
                                }
                                else
                                {
                                    bool valid;
                                    // A failed SAM command and a signature the SAM rejects are
                                    // reported separately. Only a Success result with valid true
                                    // counts as genuine.
                                    if (samAV.PKIVerifySignature((byte)samKeyIndex, SamAV.EPKIHash.SHA256, hash, sig, out valid) != SamAV.Result.Success)
                                    {
                                        Console.WriteLine("Failed to verify the Seal using the SAM");
                                    }
                                    else if (!valid)
                                    {
                                        Console.WriteLine("The Seal is invalid");
                                    }
                                    else
                                    {
                                        successMessage = "Seal OK -- The device is genuine";
                                        success = true;
                                    }
                                }
                            }
                        }
                    }
                    break;

                // Factory authentication uses the key file, not the AES secret.
                case Action.AuthenticateFactory:
                    {
                        if (!device.AuthenticateFactory(keyFileName))
                        {
                            Console.WriteLine("Authentication failed");
                        }
                        else
                        {
                            successMessage = "Authenticated OK";
                            success = true;
                        }
                    }
                    break;

                // secretKey here is the value prepared at the top of main, after passphrase
                // hashing and diversification.
                case Action.AuthenticateAes:
                    {
                        if (!device.AuthenticateAes(secretKeyType, secretKey))
                        {
                            Console.WriteLine("Authentication failed");
                        }
                        else
                        {
                            successMessage = "Authenticated OK";
                            success = true;
                        }
                    }
                    break;

                // Writes the prepared secretKey into the slot chosen by secretKeyType. Used by
                // both change-key and change-pass.
                case Action.ChangeKeyAes:
                    {
                        if (!device.ChangeKeyAes(secretKeyType, secretKey))
                        {
                            Console.WriteLine("Change key failed");
                        }
                        else
                        {
                            successMessage = "Change key OK";
                            success = true;
                        }
                    }
                    break;

                case Action.PassToKeyAes:
                    {
                        // Only prints the derived (and, unless --no-div, diversified) key as hex,
                        // and succeeds quietly like the other actions that only print.
                        Console.WriteLine(BinConvert.ToHex(secretKey));
                        success = quiet = true;
                    }
                    break;

                // Clears the authentication state on the device. It takes no key or operand.
                case Action.ResetAuthentication:
                    {
                        if (!device.ResetAuthentication()) {
                            Console.WriteLine("Reset authentication failed");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                // The device clock is read as UTC and shown in local time unless --utc was given.
                case Action.DateTimeGet:
                    {
                        DateTime tm_utc;
                        if (!device.Control.GetDateTime(out tm_utc))
                        {
                            Console.WriteLine("Get datetime failed");
                        }
                        else
                        {
                            DateTime tm_loc = tm_utc;

                            if (!useUtcNotLocal)
                                tm_loc = tm_utc.ToLocalTime();

                            // Fixed-width fields: a four-digit year and two-digit month, day,
                            // hour, minute and second, so 7:05:09 prints as 07:05:09.
                            Console.WriteLine("{0}={1:D4}-{2:D2}-{3:D2} {4:D2}:{5:D2}:{6:D2}", "datetime",
                                tm_loc.Year, tm_loc.Month, tm_loc.Day, tm_loc.Hour, tm_loc.Minute, tm_loc.Second);
                            // A null message suppresses the success banner, leaving only the
                            // datetime line.
                            successMessage = null;
                            success = true;
                        }
                    }
                    break;

                // Builds the time to write in local time, or in UTC with --utc, from whichever of
                // --date and --time were given. Parts that were not given are filled in from the
                // device clock. The result is converted to UTC just before writing.
                case Action.DateTimeSet:
                    {
                        DateTime tm;

                        // With both options given, the time comes wholly from the user. The
                        // DateTime built here has unspecified kind.
                        if ((inputDate != null) && (inputTime != null))
                        {
                            tm = new DateTime(inputDate[0], inputDate[1], inputDate[2],
                                inputTime[0], inputTime[1], inputTime[2]);
                        }
                        else if (inputDate != null)
                        {
                            // If the device clock cannot be read, the PC's current UTC time is
                            // used in its place. Only its hour, minute and second are kept.
                            if (!device.Control.GetDateTime(out tm))
                                tm = DateTime.UtcNow;

                            if (!useUtcNotLocal)
                                tm = tm.ToLocalTime();

                            // The new date is combined with the time of day currently held by the
                            // device, or taken from the PC when that read failed.
                            tm = new DateTime(inputDate[0], inputDate[1], inputDate[2],
                                tm.Hour, tm.Minute, tm.Second);
                        }
                        else if (inputTime != null)
                        {
                            // Mirror of the date-only case: the current date is kept and the
                            // user's hour, minute and second replace the time of day.
                            if (!device.Control.GetDateTime(out tm))
                                tm = DateTime.UtcNow;

                            if (!useUtcNotLocal)
                                tm = tm.ToLocalTime();

                            tm = new DateTime(tm.Year, tm.Month, tm.Day,
                                inputTime[0], inputTime[1], inputTime[2]);
                        }
                        else
                        {
                            // With neither option the PC's current UTC time is written.
                            tm = DateTime.UtcNow;
                        }

                        // An unspecified-kind value is treated as local time by ToUniversalTime,
                        // and a value already marked UTC is left unchanged. That is why the
                        // no-option case survives this step.
                        if (!useUtcNotLocal)
                            tm = tm.ToUniversalTime();

                        // success comes straight from the write result. On success the default
                        // message is printed.
                        success = device.Control.SetDateTime(tm);
                        if (!success)
                        {
                            Console.WriteLine("Set datetime failed");
                        }
                    }
                    break;

                // lockFusesParameter holds the bit chosen by the lock word in AfterParseArgs.
                case Action.LockFuses:
                    {
                        if (!device.Control.LockFuses(lockFusesParameter))
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                case Action.UnlockFuses:
                    {
                        // unlock always sends the fixed value 0xFF and takes no operand.
                        if (!device.Control.UnlockFuses(0xFF))
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                // Saving and loading defaults take no parameters. Their outcome is only the
                // boolean result.
                case Action.SaveDefaults:
                    {
                        if (!device.Control.SaveFactoryConfig())
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                case Action.LoadDefaults:
                    {
                        if (!device.Control.LoadFactoryConfig())
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                // Asks the device to reload its configuration, without a reset according to the
                // usage text.
                case Action.Apply:
                    {
                        if (!device.Control.ReloadConfig())
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                // Reset, shutdown and wink each map to one control call and follow the same pass
                // or fail pattern.
                case Action.Reset:
                    {
                        if (!device.Control.Reset())
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                case Action.Shutdown:
                    {
                        if (!device.Control.Shutdown())
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;

                case Action.Wink:
                    {
                        if (!device.Control.Wink())
                        {
                            Console.WriteLine("Failed!");
                        }
                        else
                        {
                            success = true;
                        }
                    }
                    break;
            }

            // The device is closed before any result is printed, whatever the action's outcome.
            device.Close();

            if (success)
            {
                // The action's own message stands in place of the common "Success" line; a null
                // one leaves nothing.
                if (!quiet && (successMessage != null))
                {
                    ConsoleColor(ConsoleColorScheme.Success);
                    Console.WriteLine(successMessage);
                    ConsoleColor();
                }
                // quiet is set before CleanupCommon(ExitCode.Success), so that call is made with
                // quiet on.
                quiet = true;
                CleanupCommon(ExitCode.Success);
            }
            else
                CleanupCommon(ExitCode.DeviceSEOperationFailed);
        }

        /// <summary>
        /// Prints the collected lines in order. In JSON mode it opens with "{", indents each line
        /// with a tab and puts a comma after every line but the last. For three lines, the first
        /// two get commas. An empty list prints only the two braces.
        /// </summary>
        public void DumpOutput(List<string> lines)
        {
            if (jsonOutput)
                ConsoleWriteLine("{");

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                if (jsonOutput)
                {
                    // The last entry has no trailing comma so the object stays valid JSON.
                    if (i == (lines.Count - 1))
                        Console.WriteLine("\t{0}", line);
                    else
                        Console.WriteLine("\t{0},", line);
                }
                else
                {
                    Console.WriteLine(line);
                }
            }

            if (jsonOutput)
                ConsoleWriteLine("}");
        }

        /// <summary>
        /// Prints the ASCII-art title. It uses verbatim strings so the backslashes and pipes are
        /// printed as they are.
        /// </summary>
        public override void Banner()
        {
            Console.WriteLine(@" _____         _         _____             _____         _ ");
            Console.WriteLine(@"|   __|___ ___|_|___ ___|     |___ ___ ___|_   _|___ ___| |");
            Console.WriteLine(@"|__   | . |  _| |   | . |   --| . |  _| -_| | | | . | . | |");
            Console.WriteLine(@"|_____|  _|_| |_|_|_|_  |_____|___|_| |___| |_| |___|___|_|");
            Console.WriteLine(@"      |_|           |___|                              ");
        }

        /// <summary>
        /// Lists the public actions and options, then the shared options through Usage_Common. The
        /// factory-only actions appear only when weAreInFactory is true.
        /// </summary>
        public override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " ACTION [PARAMETERS] [[OPTIONS]]");
            Console.WriteLine();
            Console.WriteLine("Main functions of the SpringCore device");
            Console.WriteLine();

            ConsoleTitle("ACTIONs and PARAMETERS:");

            Console.WriteLine();
            Console.WriteLine("  infos                   Display the information data");
            Console.WriteLine();
            Console.WriteLine("  stats                   Display the usage statistics");
            Console.WriteLine();
            Console.WriteLine("  dump-consts [--names|n]");
            Console.WriteLine("                          Dump the constants registers");
            Console.WriteLine();
            Console.WriteLine("  dump-config [--names|n]");
            Console.WriteLine("                          Dump the configuration registers");
            Console.WriteLine();
            Console.WriteLine("  dump-templates [--names|-n]");
            Console.WriteLine("                          Dump the templates registers");
            Console.WriteLine();
            Console.WriteLine("  battery                 Show battery-related data");
            Console.WriteLine();
            Console.WriteLine("  bootloader-flags        Show the bootloader flags");
            Console.WriteLine();

            Console.WriteLine("  auth-key <admin|user> <SECRET KEY> [--no-div|-N]");
            Console.WriteLine("                          Get authenticated using a secret key (provided in hex)");
            Console.WriteLine("  auth-pass <admin|user> \"<SECRET PASSPHRASE>\" [--no-div|-N]");
            Console.WriteLine("                          Get authenticated using a secret passphrase");
            Console.WriteLine("  auth-reset              Clear current authentication state");
            Console.WriteLine("  change-key <admin|user> <NEW SECRET KEY> [--no-div|-N]");
            Console.WriteLine("                          Write a new secret key (provided in hex)");
            Console.WriteLine("  change-pass <admin|user> \"<NEW SECRET PASSPHRASE>\" [--no-div|-N]");
            Console.WriteLine("                          Write a new secret key derived from the passphrase");
            Console.WriteLine();

            Console.WriteLine("  datetime-get            Display the device's date & time");
            Console.WriteLine("  datetime-set            Set the device's date & time");
            Console.WriteLine();

            Console.WriteLine("  load-defaults           Load out-of-factory configuration");
            Console.WriteLine();

            Console.WriteLine("  reset                   Reset the device");
            Console.WriteLine("  shutdown                Shutdown the device");
            Console.WriteLine("  wink                    Wink the device");
            Console.WriteLine();

            Console.WriteLine("  seal-verify             Verify the device's authenticity Seal");
            Console.WriteLine("  seal-subject <OUTPUT>   Retrieve the device's Seal subject string");
            Console.WriteLine("  seal-get <OUTPUT>       Read the device's authenticity Seal");
            Console.WriteLine();

            // Factory-only section, shown only when -F/--factory was given.
            if (weAreInFactory)
            {
                ConsoleTitle("MORE ACTIONs and PARAMETERS for SpringCard Factory only:");

                Console.WriteLine("  seal-set <INPUT>        Write the new device's authenticity Seal");
                Console.WriteLine("  seal-erase              Remove the authenticity Seal from the device");
                Console.WriteLine("  auth-create [--key-file=<PRIVATE KEY (PEM)>]");
                Console.WriteLine("                          Create a new authenticity Seal");
                Console.WriteLine("  seal-lock               Same as lock-seal");
                Console.WriteLine("  seal-create-with-sam [--reader=<SAM READER>] [--key-index=<0|1>]");
                Console.WriteLine("  seal-verify-with-sam [--reader=<SAM READER>] [--key-index=<0|1>]");
                Console.WriteLine();

                Console.WriteLine("  blank-stats             Blank the statistics");
                Console.WriteLine("  blank-all               Blank the whole non-volatile memory");
                Console.WriteLine("  blank                   Blank the whole non-volatile memory but preserve the serial number");
                Console.WriteLine("  save-defaults           Save out-of-factory configuration");
                Console.WriteLine("  lock-defaults           Lock the out-of-factory configuration");
                Console.WriteLine("  pass-to-key <admin|user> \"<SECRET PASSPHRASE>\" [--no-div|-N]");
                Console.WriteLine("                          Compute a key from a passphrase");
                Console.WriteLine();

                Console.WriteLine("  auth-factory [--key-file=<PRIVATE KEY (PEM)>]");
                Console.WriteLine("                          Get authenticated for factory tests and actions");
                Console.WriteLine("  self-test               Test the library");
                Console.WriteLine();

                Console.WriteLine("  lock-consts             Lock the constants");
                Console.WriteLine("  lock-seal               Lock the authenticity Seal");
                Console.WriteLine("  unlock                  Unlock everything");
                Console.WriteLine();

                Console.WriteLine("  apply                   Apply the new configuration without resetting the device");
                Console.WriteLine();
            }

            ConsoleTitle("OPTIONS:");
            Console.WriteLine("  -d --dump               Dump output to console (instead of writing to output file)");
            Console.WriteLine("  -j --json               Produce a JSON-compliant output");
            Console.WriteLine("  -n --names              Sho the register names in output (default for information and statistics)");
            Console.WriteLine("  -y --force              Allow to overwrite an existing output file (default is no)");
            Console.WriteLine("     --no-div             Don't diversify the secret key (default is to diversify)");
            Console.WriteLine("     --no-names           Don't show the register names in output (use the address instead)");
            Console.WriteLine("     --ignore-errors      Continue even if the device returns an error");
            Console.WriteLine();

            // Passing false matches the false passed to StartupCommon in main.
            Usage_Common(false);
        }

        /// <summary>
        /// Adds this tool's long options to the shared list. Each LongOpt maps a long name to the
        /// code that OnParseArg receives.
        /// </summary>
        public override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("reader", Argument.Required, null, 'r'));

            options.Add(new LongOpt("key-index", Argument.Required, null, 'k'));

            options.Add(new LongOpt("key-file", Argument.Required, null, 'K'));

            options.Add(new LongOpt("names", Argument.No, null, 'n'));

            // Three spellings share the code 'N', so all of them set dontDiversicateSecrets.
            options.Add(new LongOpt("no-div", Argument.No, null, 'N'));
            options.Add(new LongOpt("no-diversify", Argument.No, null, 'N'));
            options.Add(new LongOpt("no-diversification", Argument.No, null, 'N'));

            // Options with no short letter use codes from 512 upward, above the byte range, so
            // they cannot be confused with any letter in the short-option string.
            options.Add(new LongOpt("date", Argument.Required, null, 512));
            options.Add(new LongOpt("time", Argument.Required, null, 513));

            options.Add(new LongOpt("no-names", Argument.No, null, 514));

            options.Add(new LongOpt("utc", Argument.No, null, 'u'));

            options.Add(new LongOpt("json", Argument.No, null, 'j'));

            options.Add(new LongOpt("force", Argument.No, null, 'y'));

            options.Add(new LongOpt("dump", Argument.No, null, 'd'));

            options.Add(new LongOpt("ignore-errors", Argument.No, null, 515));

            // --factory only changes the help text and the value of weAreInFactory.
            options.Add(new LongOpt("factory", Argument.No, null, 'F'));
        }

        /// <summary>
        /// Appends this tool's short letters. A colon after r, k and K means each of them takes an
        /// argument, as the matching long options do.
        /// </summary>
        public override void OverrideArgsString(ref string optstring)
        {
            optstring = optstring + "r:k:K:nNujydF";
        }

        /// <summary>
        /// Stores each recognised option in its field and returns true. Returning false rejects the
        /// argument, either for an unknown code or for an invalid value.
        /// </summary>
        public override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 'r':
                    samReaderName = arg;
                    break;

                // TryParse writes samKeyIndex directly, so a rejected value may leave it changed.
                // That does not matter because parsing then fails.
                case 'k':
                    if (!int.TryParse(arg, out samKeyIndex))
                    {
                        Console.WriteLine("Key index is invalid");
                        return false;
                    }
                    // Only indexes 0 and 1 are accepted. For example "2" and "-1" are rejected.
                    if ((samKeyIndex < 0) || (samKeyIndex > 1))
                    {
                        Console.WriteLine("Key index shall be either 0 or 1");
                        return false;
                    }
                    break;

                case 'K':
                    keyFileName = arg;
                    break;

                // The date must match yyyy-MM-dd exactly with the invariant culture. Only year,
                // month and day are kept.
                case 512:
                    DateTime date;
                    if (!DateTime.TryParseExact(arg, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal, out date))
                    {
                        Console.WriteLine("The specified date is invalid. Format shall be YYYY-MM-DD");
                        return false;
                    }

                    // Storing the components, not a DateTime, lets DateTimeSet rebuild the time in
                    // local or UTC terms as needed.
                    inputDate = new int[3];
                    inputDate[0] = date.Year;
                    inputDate[1] = date.Month;
                    inputDate[2] = date.Day;
                    break;

                // "H:m:s" is tried first, then "H:m". For example "9:5" parses as 9, 5, 0, so
                // seconds default to zero.
                case 513:
                    DateTime time;
                    if ((!DateTime.TryParseExact(arg, "H:m:s", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal, out time))
                        && (!DateTime.TryParseExact(arg, "H:m", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal, out time)))
                    {
                        Console.WriteLine("The specified time is invalid. Format shall be HH:MM:SS (or HH:MM)");
                        return false;
                    }

                    inputTime = new int[3];
                    inputTime[0] = time.Hour;
                    inputTime[1] = time.Minute;
                    inputTime[2] = time.Second;
                    break;

                case 'u':
                    useUtcNotLocal = true;
                    break;

                case 'n':
                    showNames = true;
                    break;

                case 514:
                    hideNames = true;
                    break;

                case 'N':
                    dontDiversicateSecrets = true;
                    break;

                case 'j':
                    jsonOutput = true;
                    break;

                case 'y':
                    forceFileOverWrite = true;
                    break;

                case 'd':
                    dumpOutput = true;
                    break;

                case 515:
                    ignoreErrors = true;
                    break;

                case 'F':
                    weAreInFactory = true;
                    break;

                // Any code not handled above is reported as a failed argument.
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the action word at args[optind] and then, in order, the key type, hex key or
        /// passphrase, and file names, advancing optind past each one. It sets the action and
        /// operand fields and returns false with a message on any missing or invalid operand.
        /// </summary>
        public override bool AfterParseArgs(string[] args, int optind)
        {
            // What is the action?

            bool needKey = false;
            bool needSecretKey = false;
            bool needSecretPass = false;
            int inCount = 0, outCount = 0;

            // When devices are only being listed, no action word is required.
            if (listDevices)
                return true;

            // Several spellings map to the same action. The cases that take operands set need*
            // flags or file counts that the checks after the switch use.
            switch (args[optind])
            {
                case "self-test":
                    action = Action.SelfTest;
                    break;

                case "info":
                case "infos":
                case "information":
                case "informations":
                case "data":
                    action = Action.Informations;
                    break;

                case "stat":
                case "stats":
                case "statistic":
                case "statistics":
                    action = Action.Statistics;
                    break;

                case "battery":
                case "batt":
                    action = Action.BatteryState;
                    break;

                case "flags":
                case "boot-flags":
                case "bootloader-flags":
                    action = Action.BootloaderFlags;
                    break;

                case "dump-consts":
                case "dump-constants":
                    action = Action.DumpConsts;
                    break;

                case "dump-cfg":
                case "dump-config":
                case "dump-configuration":
                    action = Action.DumpConfig;
                    break;

                case "dump-tpl":
                case "dump-templ":
                case "dump-templates":
                    action = Action.DumpTemplates;
                    break;

                case "blank":
                    action = Action.Blank;
                    break;

                case "blank-stat":
                case "blank-stats":
                    action = Action.BlankStats;
                    break;

                case "blank-serno":
                    action = Action.BlankSerno;
                    break;

                case "blank-all":
                    action = Action.BlankAll;
                    break;

                case "seal-create":
                case "auth-create":
                    action = Action.SealCreate;
                    break;

                case "seal-verify":
                    action = Action.SealVerify;
                    break;

                case "seal-subject":
                    action = Action.SealSubject;
                    outCount = 1;
                    // Moves past the action word so that optind points at the file name.
                    optind++;
                    break;

                case "seal-set":
                    action = Action.SealSet;
                    inCount = 1;
                    // Moves past the action word so that optind points at the file name.
                    optind++;
                    break;

                case "seal-get":
                    action = Action.SealGet;
                    outCount = 1;
                    // Moves past the action word so that optind points at the file name.
                    optind++;
                    break;

                case "seal-erase":
                    action = Action.SealErase;
                    break;

                case "seal-create-with-sam":
                    action = Action.SealCreateWithSam;
                    break;

                case "seal-verify-with-sam":
                    action = Action.SealVerifyWithSam;
                    break;

                case "datetime":
                case "datetime-get":
                    action = Action.DateTimeGet;
                    break;

                case "datetime-set":
                    action = Action.DateTimeSet;
                    break;

                case "auth-factory":
                    action = Action.AuthenticateFactory;
                    break;

                // For "auth-key admin <hex>", optind moves from "auth-key" to "admin". The
                // key-type step then consumes "admin" and the key step consumes the hex.
                case "auth-key":
                    action = Action.AuthenticateAes;
                    needSecretKey = true;
                    needKey = true;
                    optind++;
                    break;

                // The passphrase variants set needSecretPass instead of needKey. main later turns
                // the passphrase into the key.
                case "auth-pass":
                    action = Action.AuthenticateAes;
                    needSecretKey = true;
                    needSecretPass = true;
                    optind++;
                    break;

                case "pass-to-key":
                    action = Action.PassToKeyAes;
                    needSecretKey = true;
                    needSecretPass = true;
                    optind++;
                    break;

                // auth-reset has no operands.
                case "auth-reset":
                    action = Action.ResetAuthentication;
                    optind++;
                    break;

                case "change-key":
                    action = Action.ChangeKeyAes;
                    needSecretKey = true;
                    needKey = true;
                    optind++;
                    break;

                case "change-pass":
                    action = Action.ChangeKeyAes;
                    needSecretKey = true;
                    needSecretPass = true;
                    optind++;
                    break;

                case "load-default":
                case "load-defaults":
                    action = Action.LoadDefaults;
                    break;

                case "save-default":
                case "save-defaults":
                    action = Action.SaveDefaults;
                    break;

                // The lock words share the LockFuses action. Each sets a different bit in
                // lockFusesParameter.
                case "lock-consts":
                case "lock-constants":
                    action = Action.LockFuses;
                    lockFusesParameter |= 0x01;
                    break;

                case "lock-defaults":
                    action = Action.LockFuses;
                    lockFusesParameter |= 0x02;
                    break;

                case "seal-lock":
                case "lock-seal":
                    action = Action.LockFuses;
                    lockFusesParameter |= 0x08;
                    break;

                case "unlock":
                    action = Action.UnlockFuses;
                    break;

                case "apply":
                    action = Action.Apply;
                    break;

                case "reset":
                    action = Action.Reset;
                    break;

                case "shutdown":
                    action = Action.Shutdown;
                    break;

                case "wink":
                    action = Action.Wink;
                    break;

                default:
                    Console.WriteLine("Unknown action {0}", args[optind]);
                    return false;
            }

            if (action == Action.Unknown)
            {
                Console.WriteLine("Unknown action");
                return false;
            }

            // The key-type word is required and compared without regard to case, so "Admin" and
            // "ADMIN" both select AdminKey.
            if (needSecretKey)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please select the type of the key or passphrase (user or admin)");
                    return false;
                }
                switch (args[optind].ToLower())
                {
                    case "user":
                        secretKeyType = DirectDevice.KeySelect.UserKey;
                        break;

                    case "admin":
                        secretKeyType = DirectDevice.KeySelect.AdminKey;
                        break;

                    default:
                        Console.WriteLine("Please specify either user or admin {0}", args[optind]);
                        return false;
                }
                optind++;
            }

            if (needKey)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify the key");
                    return false;
                }

                // "BLANK", in any case, gives a 16-byte array of zeros instead of a hex key.
                if (args[optind].ToUpper() == "BLANK")
                {
                    secretKey = new byte[16];
                }
                else
                {
                    // The hex must decode to exactly 16 bytes, which is 32 hex characters. For
                    // example a 30-character string gives 15 bytes and is rejected.
                    secretKey = BinConvert.HexToBytes(args[optind]);
                    if ((secretKey == null) || (secretKey.Length != 16))
                    {
                        Console.WriteLine("The key shall be a 16-byte value (32 hex chars)");
                        return false;
                    }
                }

                optind++;
            }

            // The passphrase is taken as a single argument, so a phrase containing spaces must be
            // quoted on the command line.
            if (needSecretPass)
            {
                if (optind >= args.Length)
                {
                    Console.WriteLine("Please specify the passphrase");
                    return false;
                }

                secretPassPhrase = args[optind];

                optind++;
            }

            // Reads inCount file names after the earlier operands. An argument starting with "-"
            // is not taken as a name, but it still uses up a slot.
            if (inCount > 0)
            {
                inputFiles = new string[inCount];

                for (int i = 0; i < inCount; i++)
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing input file name");
                        return false;
                    }
                    if (!args[optind].StartsWith("-"))
                    {
                        inputFiles[i] = args[optind];
                    }
                    optind++;
                }
            }

            // With --dump no output names are read, leaving outputFiles null so the seal read
            // actions print to the console.
            if (outCount > 0 && !dumpOutput)
            {
                outputFiles = new string[outCount];

                for (int i = 0; i < outCount; i++)
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing output file name");
                        return false;
                    }
                    if (!args[optind].StartsWith("-"))
                    {
                        outputFiles[i] = args[optind];
                    }
                    optind++;
                }
            }

            // Every input file must already exist before any device action runs.
            if (inputFiles != null)
            {
                foreach (string f in inputFiles)
                {
                    if (!File.Exists(f))
                    {
                        Console.WriteLine("File {0} does not exists (or is not readable)", f);
                        return false;
                    }
                }
            }

            // Existing output files are refused unless --force was given, and the check happens
            // before the device is touched.
            if (outputFiles != null)
            {
                foreach (string f in outputFiles)
                {
                    if (File.Exists(f) && !forceFileOverWrite)
                    {
                        Console.WriteLine("File {0} already exists", f);
                        Console.WriteLine("Use flag --force if you want to overwrite it.");
                        return false;
                    }
                }
            }

            // Reaching this point means the action and all its operands were accepted.
            return true;
        }
    }
}
