/*
 * Command-line tool that turns its options into one chosen action, then either inspects a firmware
 * file or drives the device's Dfu object inherited from SpringCoreProgram. The overrides below
 * register the options, and OnParseArg records each one in the fields; main relies on
 * StartupCommon, which receives the arguments, to have filled those fields before it branches.
 * File-only actions read the file, print, and return without touching the device. Device actions
 * call into device.Dfu. Every path that main completes ends in CleanupCommon with an exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;

using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;

using SpringCoreDirectCli;

namespace SpringCoreFlashCli
{
    class Program : SpringCoreProgram
    {
        /// <summary>
        /// Only one action is kept: OnParseArg overwrites the field, so the last action option on
        /// the command line wins.
        /// </summary>
        public enum Action
        {
            Unknown,
            DumpFileMeta,
            DumpFileDetails,
            GetDeviceContext,
            FlashDevice,
            ResetDeviceInDfu,
            ReadBackDevice
        }

        /// <summary>
        /// If no action option is given, main skips every branch and exits with Success.
        /// </summary>
        Action action = Action.Unknown;

        string inputFileName = null;
        string outputFileName = null;

        /// <summary>
        /// Passed to Dfu.Write when flashing.
        /// </summary>
        bool forceReset = false;
        /// <summary>
        /// Both addresses default to 0, so a readback without --end fails the begin &lt; end check
        /// in main.
        /// </summary>
        long readbackBeginAddress = 0;
        long readbackEndAddress = 0;

        public static void Main(string[] args)
        {
            var program = new Program();
            program.main(args);
        }

        public void main(string[] args)
        {
            // Nothing else runs when startup reports failure.
            if (!StartupCommon(args, false, null))
                return;

            byte[] inputFileContent = null;

            // The file is read whenever a name was given, and that includes --file, so flashing
            // also gets its bytes from here.
            if (inputFileName != null)
            {
                if (!File.Exists(inputFileName))
                {
                    Logger.Fatal("Firmware file not found!");
                    CleanupCommon(ExitCode.FileNotFound);
                    return;
                }
                inputFileContent = File.ReadAllBytes(inputFileName);

                if (action == Action.DumpFileMeta)
                {
                    uint binaryCrc;
                    byte[] binaryMeta;
                    // Only the firmware part's metadata is used; the CRC output is ignored, and a
                    // file without that part exits with FileInvalid.
                    if (!DirectDevice.DFUI.FindDfuPart(
                        inputFileContent,
                        DirectDevice.DFUI.DfuPart.Firmware,
                        out binaryCrc,
                        out binaryMeta))
                    {
                        CleanupCommon(ExitCode.FileInvalid);
                        return;
                    }

                    DirectDevice.DFUI.DumpDfuMeta(binaryMeta);
                    CleanupCommon(ExitCode.Success);
                    return;
                }

                if (action == Action.DumpFileDetails)
                {
                    if (!DirectDevice.DFUI.DumpDfuDetails(inputFileContent))
                    {
                        CleanupCommon(ExitCode.FileInvalid);
                        return;
                    }

                    CleanupCommon(ExitCode.Success);
                    return;
                }
            }

            // The remaining branches need the device, unlike the file actions above, which set
            // dontDetectDevice.
            if (action == Action.ResetDeviceInDfu)
            {
                if (!device.Dfu.ResetInDFU())
                {
                    CleanupCommon(ExitCode.DeviceExchangeFailed);
                    return;
                }
                CleanupCommon(ExitCode.Success);
                return;
            }

            if (action == Action.GetDeviceContext)
            {
                byte[] dfuContext;
                if (!device.Dfu.ReadContext(out dfuContext))
                {
                    CleanupCommon(ExitCode.DeviceExchangeFailed);
                    return;
                }

                if (!DirectDevice.DFUI.DumpContext(dfuContext))
                {
                    CleanupCommon(ExitCode.UnknownError);
                    return;
                }

                // After the decoded dump, the raw context bytes are also printed as hex.
                Console.WriteLine(BinConvert.ToHex(dfuContext));

                CleanupCommon(ExitCode.Success);
                return;
            }

            if (action == Action.FlashDevice)
            {
				// Before writing, a CONTROL command stops the reader's running service: 0x22 over
				// PC/SC, 0xA0 otherwise. A failure is only logged, and flashing still goes ahead.
				if (accessMode == AccessMode.PCSC) {
					if (!device.Exchange(DirectDevice.CLA.CONTROL, 0x22, null, 60000))
						Logger.Fatal("Failed to Stop CCID slots (was it even started?)");
				} else {
					if (!device.Exchange(DirectDevice.CLA.CONTROL, 0xA0, null, 60000))
						Logger.Fatal("Failed to Stop RDR (was it even started?)");
					
				}
                bool alreadyFlashed;
                // alreadyFlashed tells whether the device already holds this firmware; either
                // outcome is reported as success.
                if (!device.Dfu.Write(inputFileContent, forceReset, out alreadyFlashed))
                {
                    Console.WriteLine("Failed to write the firmware!");
                    CleanupCommon(ExitCode.UnknownError);
                    return;
                }

                if (alreadyFlashed)
                {
                    Console.WriteLine("The device already has this firmware");
                }
                else
                {
                    Console.WriteLine("Firmware written into the device");
                }
            }

            else if (action == Action.ReadBackDevice)
            {
                // Addresses are parsed as hex, so "--begin 1000 --end 800" gives 0x1000 >= 0x800
                // and exits with BadArguments.
                if (readbackBeginAddress >= readbackEndAddress)
                {
                    Console.WriteLine("Please check your [begin] and [end] parameters!");
                    CleanupCommon(ExitCode.BadArguments);
                    return;
                }

                if (!device.Dfu.ReadBackToFile(
                    outputFileName,
                    readbackBeginAddress,
                    readbackEndAddress))
                {
                    CleanupCommon(ExitCode.UnknownError);
                    return;
                }
            }

            // Reached after a flash or readback, or when no action was selected.
            CleanupCommon(ExitCode.Success);
        }

        /// <summary>
        /// Maps each option code to fields and returns false for any code it does not handle;
        /// several actions also store the file name argument.
        /// </summary>
        public override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 'f':
                    action = Action.FlashDevice;
                    inputFileName = arg;
                    break;
                case 'r':
                    action = Action.ResetDeviceInDfu;
                    break;
                case 'c':
                    action = Action.GetDeviceContext;
                    break;

                // Codes 1 to 4 are the values given to the long-only options, so they cannot clash
                // with any single-character option.
                case 1:
                    action = Action.DumpFileMeta;
                    // File inspection needs no device, so detection is turned off for it.
                    dontDetectDevice = true;
                    inputFileName = arg;
                    break;
                case 2:
                    action = Action.DumpFileDetails;
                    dontDetectDevice = true;
                    inputFileName = arg;
                    break;
                case 3:
                    action = Action.ReadBackDevice;
                    outputFileName = arg;
                    break;
                // Begin has only long forms and so uses a numeric code, while end also has the
                // short option 'e'.
                case 4:
                    readbackBeginAddress = BinConvert.ParseHexInt32(arg);
                    break;
                case 'e':
                    readbackEndAddress = BinConvert.ParseHexInt32(arg);
                    break;
                // Sets forceReset, which main passes to Dfu.Write.
                case 'R':
                    forceReset = true;
                    break;

                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Several long names share one code, so --file and --firmware both act as -f, and --begin
        /// and --begin-addr both use code 4. Argument.Required here must agree with the colons in
        /// OverrideArgsString for the short forms.
        /// </summary>
        public override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("file-meta", Argument.Required, null, 1));
            options.Add(new LongOpt("file-details", Argument.Required, null, 2));
            options.Add(new LongOpt("file", Argument.Required, null, 'f'));
            options.Add(new LongOpt("firmware", Argument.Required, null, 'f'));
            options.Add(new LongOpt("readback", Argument.Required, null, 3));
            options.Add(new LongOpt("begin", Argument.Required, null, 4));
            options.Add(new LongOpt("begin-addr", Argument.Required, null, 4));
            options.Add(new LongOpt("end", Argument.Required, null, 'e'));
            options.Add(new LongOpt("end-addr", Argument.Required, null, 'e'));

            options.Add(new LongOpt("context", Argument.No, null, 'c'));
            options.Add(new LongOpt("reset-dfu", Argument.No, null, 'r'));
            options.Add(new LongOpt("force-reset", Argument.No, null, 'R'));
        }

        /// <summary>
        /// In this getopt-style string, a colon after f and e means they take an argument; c, r and
        /// R take none.
        /// </summary>
        public override void OverrideArgsString(ref string optstring)
        {
            optstring += "f:cre:R";
        }

        public override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____ _         _   ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|   __| |___ ___| |_ ");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|   __| | .'|_ -|   |");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|__|  |_|__,|___|_|_|");
            Console.WriteLine("      |_|           |___|                                      ");
        }

        /// <summary>
        /// Prints the main syntax line and file note, then the shared options through Usage_Common.
        /// </summary>
        public override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " --file <FIRMWARE FILE> [OPTIONS]");

            Console.WriteLine();
            Console.WriteLine("  <FILE> must be a valid firmware file (.bin) provided by SpringCard");
            Console.WriteLine();

            Usage_Common(true);
        }
    }
}
