/*
 * Command-line tool that, once the shared startup in SpringCoreProgram has parsed the options and
 * opened a device, does one of three jobs: it writes one register from --write ADDR=HEX, reads one
 * register from --read ADDR, or loads a configuration file and writes every register it lists. The
 * base ParseArgs calls the hooks OverrideArgsString, OverrideArgsOptions, OnParseArg and
 * AfterParseArgs, which fill writeArg, readArg and multiconf_file_path before main checks them.
 * Write takes precedence over read, and either one skips the file. Every path past startup ends in
 * CleanupCommon or Exit, and both terminate the process with an ExitCode.
 */
using System;
using SpringCard.SpringCore.Direct;
using SpringCard.LibCs;
using SpringCard.SmartReader.Config;

namespace SpringCoreDirectCli
{
    class Program : SpringCoreProgram
    {
        public static void Main(string[] args)
        {
            Program p = new Program();
            p.main(args);
        }

        /// <summary>
        /// Set by -f, --file or --config, or by AfterParseArgs from the first leftover positional
        /// argument when no -f was given.
        /// </summary>
        private string multiconf_file_path;

        public void main(string[] args)
        {
            // A false result covers bad options, help, version, banner and list requests, and open
            // or authentication failures; main then just returns without CleanupCommon.
            if (!StartupCommon(args))
            {
                return;
            }

            if (writeArg != null)
            {
                // The argument must be exactly ADDR=HEX. For example "0200=01A0" splits into
                // "0200" and "01A0", giving addr 0x0200 and data {0x01, 0xA0}. A missing '=' or a
                // second '=' fails the length check.
                string[] parts = writeArg.Split('=');
                if (parts.Length != 2)
                {
                    ConsoleError("Invalid argument");
                    CleanupCommon(ExitCode.BadArguments);
                    return;
                }

                ushort addr;
                byte[] data;

                try
                {
                    addr = BinConvert.HexToWord(parts[0]);
                    data = BinConvert.HexToBytes(parts[1]);
                }
                catch
                {
                    ConsoleError("Invalid argument");
                    CleanupCommon(ExitCode.BadArguments);
                    return;
                }

                Logger.Info("Writing {0:X04}={1}", addr, BinConvert.ToHex(data));
                if (!device.Control.WriteRegister(addr, data))
                {
                    ConsoleError("Failed");
                    CleanupCommon(ExitCode.DeviceExchangeFailed);
                    return;
                }

                // CleanupCommon closes the device and ends the process, so the return below it is
                // not reached at run time.
                CleanupCommon(ExitCode.Success);
                return;
            }

            if (readArg != null)
            {
                ushort addr;

                try
                {
                    addr = BinConvert.HexToWord(readArg);
                }
                catch
                {
                    ConsoleError("Invalid argument");
                    CleanupCommon(ExitCode.BadArguments);
                    return;
                }

                Logger.Info("Reading {0:X04}", addr);

                byte[] data;
                if (!device.Control.ReadRegister(addr, out data))
                {
                    ConsoleError("Failed");
                    CleanupCommon(ExitCode.DeviceExchangeFailed);
                    return;
                }

                // The line goes to Console rather than Logger, in the same ADDR=HEX form that
                // --write accepts, so a printed "0200=01A0" can be passed back unchanged.
                Console.WriteLine("{0:X04}={1}", addr, BinConvert.ToHex(data));

                CleanupCommon(ExitCode.Success);
                return;
            }

            Logger.Debug("Reading config file {0}", multiconf_file_path);

            Interaction interaction;
            // A null result means the file could not be loaded; interaction then holds the
            // messages that are printed before exiting with FileNotFound.
            ConfigData multi_config = ConfigData.LoadFromFile(multiconf_file_path, out interaction);
            if (multi_config == null)
            {
                interaction.WriteToConsole();
                CleanupCommon(ExitCode.FileNotFound);
                return;
            }
            multi_config.Dump(0);


            // Any listed entry sets this flag, and a true value makes device.Dfu.Reset() run after
            // all register writes and before cleanup.
            bool need_reader_reset = false;

            var samav_parameters = multi_config.GetSamAvEntries();
            if (samav_parameters.Count > 0)
            {
                if (!quiet)
                {
                    Console.WriteLine("Writing keys in the SAM AV...");
                }
                foreach(System.Collections.Generic.KeyValuePair<byte, byte[]> i in samav_parameters)
                {
                    if (!quiet)
                    {
                        Console.WriteLine("\t{0:X02}={1}", i.Key, BinConvert.ToHex(i.Value));
                    }
                    need_reader_reset = true;
                }
            }


            var ateccx08_parameters = multi_config.GetAtEccEntries();
            if (ateccx08_parameters.Count > 0)
            {
                if (!quiet)
                {
                    Console.WriteLine("Writing keys in the ATECC...");
                }
                foreach (System.Collections.Generic.KeyValuePair<byte, byte[]> i in ateccx08_parameters)
                {
                    if (!quiet)
                    {
                        Console.WriteLine("\t{0:X02}={1}", i.Key, BinConvert.ToHex(i.Value));
                    }
                    need_reader_reset = true;
                }
            }

            // Registers are written in the collection's order, and the first failed write stops
            // the run with the earlier registers already written.
            var registers = multi_config.GetRegisters2();
            if (registers.Count > 0)
            {
                if (!quiet)
                {
                    Console.WriteLine("Writing configuration...");
                }
                foreach (System.Collections.Generic.KeyValuePair<ushort, byte[]> i in registers)
                {
                    if (!quiet)
                    {
                        Console.WriteLine("\t{0:X04}={1}", i.Key, BinConvert.ToHex(i.Value));
                    }
                    if (!device.Control.WriteRegister(i.Key, i.Value))
                    {
                        Console.WriteLine("Failed to write register {0:X04}", i.Key);
                        // Exit is called directly here, so no Success or Failed line and no
                        // benchmark time is printed.
                        SpringCoreProgram.Exit(ExitCode.DeviceExchangeFailed);
                        return;
                    }
                    need_reader_reset = true;
                }
            }

            if (need_reader_reset)
            {
                device.Dfu.Reset();
            }

            CleanupCommon(ExitCode.Success);
        }

        /// <summary>
        /// ParseArgs calls this only when positional arguments remain, so args[optind] exists. An
        /// -f value takes priority, and any further positionals are ignored.
        /// </summary>
        public override bool AfterParseArgs(string[] args, int optind)
        {
            if (multiconf_file_path == null)
            {
                multiconf_file_path = args[optind];
            }

            return true;
        }

        /// <summary>
        /// Returning false for a code makes ParseArgs print its invalid-argument message and stop.
        /// A repeated -r or -w keeps the last value.
        /// </summary>
        public override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 'f':
                    multiconf_file_path = arg;
                    break;
                case 'r':
                    readArg = arg;
                    break;
                case 'w':
                    writeArg = arg;
                    break;
                default:
                    return false;
            }
            return true;
        }

        private string readArg, writeArg;

        public override void OverrideArgsOptions(ref System.Collections.Generic.List<LongOpt> options)
        {
            options.Add(new LongOpt("file", Argument.Required, null, 'f'));
            options.Add(new LongOpt("config", Argument.Required, null, 'f'));
            options.Add(new LongOpt("read", Argument.Required, null, 'r'));
            options.Add(new LongOpt("write", Argument.Required, null, 'w'));
        }

        public override void OverrideArgsString(ref string optstring)
        {
            // The ':' after each letter marks a required value, which matches Argument.Required in
            // the long options.
            optstring += "f:r:w:";
        }

        public override void Banner()
        {
            Console.WriteLine(@" _____         _         _____             _____         ___ _     ");
            Console.WriteLine(@"|   __|___ ___|_|___ ___|     |___ ___ ___|     |___ ___|  _|_|___ ");
            Console.WriteLine(@"|__   | . |  _| |   | . |   --| . |  _| -_|   --| . |   |  _| | . |");
            Console.WriteLine(@"|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_____|___|_|_|_| |_|_  |");
            Console.WriteLine(@"      |_|           |___|                                     |___|");
        }

        public override void Usage()
        {
            Console.WriteLine("  " + AppInfo.Name + " --file <CONFIG FILE> [OPTIONS]");
            Console.WriteLine();
            Console.WriteLine("  <FILE> must be a valid .multiconf file");
            Console.WriteLine();
            Usage_Common(true);
        }
    }
}
