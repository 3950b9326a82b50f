/*
 * Sends one hex-encoded buffer to a SpringCore device under a chosen command class, prints the
 * answer in hex, and can also print it as UTF-8 text. Main hands control to the inherited
 * StartupCommon, which parses the command line and calls back into this class's parse hooks
 * (OverrideArgsOptions, OverrideArgsString, OnParseArg, AfterParseArgs) before opening the device.
 * The exchange runs only after that succeeds, and CleanupCommon closes the device and ends the
 * process with the matching exit code.
 */
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;
using System;
using System.Collections.Generic;

namespace SpringCoreDirectCli
{
    class Program : SpringCoreProgram
    {
        //
        // Specific attributes
        //
        private DirectDevice.CLA directClass = DirectDevice.CLA.CONTROL;
        /// <summary>
        /// Filled only by AfterParseArgs, from the first argument left after the options.
        /// </summary>
        private byte[] directCommand;
        private bool textOutput = false;

        public static void Main(string[] args)
        {
            Program p = new Program();
            p.main(args);
        }

        public void main(string[] args)
        {
            if (!StartupCommon(args))
                return;

            // Echoes the outgoing class byte and command so the request shows next to the answer.
            Console.WriteLine(String.Format("<<< {0:X02} {1}", (byte)directClass, BinConvert.ToHex(directCommand)));

            byte[] answer;
            if (!device.Exchange(directClass, directCommand, out answer, 60000))
            {
                // CleanupCommon ends the process through Environment.Exit, so control does not
                // come back here.
                CleanupCommon(ExitCode.DeviceExchangeFailed);
                return;
            }

            Console.WriteLine(String.Format(">>>    {0}", BinConvert.ToHex(answer)));
            // Text decoding happens only when --text was given, the answer has more than one byte,
            // and its first byte is zero; the bytes after that leading zero are passed with offset
            // 1.
            if ((answer.Length > 1) && (answer[0] == 0) && textOutput)
            {
                ConsoleColor(System.ConsoleColor.Yellow);
                string answerStr = StrUtils.ToStr_UTF8(answer, 1);
                Console.WriteLine("       {0}", answerStr);
                ConsoleColor();
            }

            CleanupCommon(ExitCode.Success);
        }

        public override bool AfterParseArgs(string[] args, int optind)
        {
            Logger.Debug("Command={0}", args[optind]);
            // Only a hex string is accepted; returning false makes ParseArgs print "Invalid data
            // on command line" and startup stops.
            if (BinConvert.IsHex(args[optind]))
            {
                directCommand = BinConvert.HexToBytes(args[optind]);
            }
            else
            {
                Logger.Fatal("Wrong format!");
                return false;
            }
            return true;
        }

        public override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 'c':
                    // The hex byte is cast straight to the enum, so any byte value is accepted as
                    // a class, even one the enum does not name.
                    directClass = (DirectDevice.CLA)BinConvert.HexToByte(arg);
                    break;
                case 't':
                    textOutput = true;
                    break;

                default:
                    // Returning false makes ParseArgs report an invalid argument and stop.
                    return false;
            }
            return true;
        }

        public override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            options.Add(new LongOpt("class", Argument.Required, null, 'c'));
            options.Add(new LongOpt("text", Argument.No, null, 't'));
        }

        public override void OverrideArgsString(ref string optstring)
        {
            // "c:" takes a required value and "t" takes none; these letters are appended to the
            // base optstring, so they must not reuse any base letter.
            optstring += "c:t";
        }

        public override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____         _           _ ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|     |___ ___| |_ ___ ___| |");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|   --| . |   |  _|  _| . | |");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_____|___|_|_|_| |_| |___|_|");
            Console.WriteLine("          |_|       |___|                                              ");
        }

        public override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " <buffer> [OPTIONS]");
            Console.WriteLine("");
            Console.WriteLine("Sends <buffer> to a SpringCore Device within a Control command");
            Console.WriteLine("<buffer> must be a hex-formatted string");
            Console.WriteLine("");
            ConsoleTitle("OPTIONS:");
            Console.WriteLine("  -c --class <class>      Use the specified command class (in hex; default is 58 for Control)");
            Console.WriteLine("  -t --text               Format the answer as a text string (default is hex)");
            Console.WriteLine("");
            Usage_Common(true);
        }
    }
}
