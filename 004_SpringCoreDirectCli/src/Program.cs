/*
 * Command-line tool that reads a target secure element (SAM AV, ATECC or ATAES) and an action from
 * its arguments, then runs that action on a SpringCore device. OnParseArg records option flags.
 * AfterParseArgs then reads the target word and hands the remaining words to a per-target parser,
 * which fills the shared programParameters and consumes words by advancing optind. It next
 * collects and checks the input and output file names the chosen action asked for. main opens and
 * authenticates the SAM AV when required, runs the per-target action method on programParameters,
 * inputFiles and outputFiles, then closes the device and exits with a code that reflects the
 * outcome.
 */
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SpringCoreDirectCli
{
    partial class Program
    {
        /// <summary>
        /// Algorithm identifier handed to the SAM AV by the hash, sign and verify paths in
        /// SamAvAction. Those three operations always run with this one value; no option changes
        /// it.
        /// </summary>
        private const byte HashAlgorithmSha256 = 3;

        /// <summary>
        /// Set by -F/--factory. It is read only in Usage, to add the init and blank lines to the
        /// help text. The parsers accept init and blank whether or not it is set.
        /// </summary>
        private bool weAreInFactory = false;
        /// <summary>
        /// Set by -d/--dump. AfterParseArgs then collects no output file names, so outputFiles
        /// stays null and every action that has an output prints to the console instead.
        /// </summary>
        private bool dumpOutput = false;
        /// <summary>
        /// Filled by AfterParseArgs in command-line order, with exactly wantInputFiles slots. It
        /// stays null when the action takes no input file. For verify, slot 0 is the hash and slot
        /// 1 is the signature.
        /// </summary>
        private string[] inputFiles;
        /// <summary>
        /// Filled by AfterParseArgs after the input files. It stays null when the action has no
        /// output or when -d was given, and each action treats null as "print to the console".
        /// </summary>
        private string[] outputFiles;

        /// <summary>
        /// An instance is created so that the parsed parameters and file lists can live in fields
        /// that both the parsing callbacks and the action methods read.
        /// </summary>
        public static void Main(string[] args)
        {
            Program p = new Program();
            p.main(args);
        }

        public void main(string[] args)
        {
            // On a startup failure, main returns at once, before any device close or CleanupCommon
            // call in this method.
            if (!StartupCommon(args))
                return;

            // Stays false unless the dispatched action succeeds. It decides both the "OK" line and
            // the final exit code.
            bool action_ok = false;

            // The SAM AV is opened and host-authenticated here, before the action runs, unless the
            // parser set dontOpenTarget. The parser sets that flag for subject, getcrt and setcrt.
            if ((programParameters.target == Target.SamAv) && (!programParameters.dontOpenTarget))
            {
                if (!device.SamAv.Open())
                {
                    Console.WriteLine("Failed to access the SAM AV");
                    // Each early exit releases what is already open, innermost first, then exits
                    // with its own code: DeviceSEError when the SAM cannot be opened,
                    // DeviceSEAuthFailed when authentication fails.
                    device.Close();
                    CleanupCommon(ExitCode.DeviceSEError);
                    return;
                }

                if (!device.SamAv.HostAuth())
                {
                    Console.WriteLine("Failed to get authenticated onto the SAM AV");
                    device.SamAv.Close();
                    device.Close();
                    CleanupCommon(ExitCode.DeviceSEAuthFailed);
                    return;
                }
            }

            // Per-target dispatch. Each action method returns true only when its device call and
            // any file output succeeded.
            switch (programParameters.target)
            {
                case Target.SamAv:
                    action_ok = SamAvAction();
                    break;

                case Target.AtEcc:
                    action_ok = AtEccAction();
                    break;

                case Target.AtAes:
                    action_ok = AtAesAction();
                    break;

                default:
                    Console.WriteLine("Unsupported target Secure Element");
                    break;
            }

            // Actions that print their result to the console set quiet, so that "OK" is not
            // appended to PEM or hex output that may be piped elsewhere.
            if (action_ok && (!quiet))
            {
                Console.WriteLine("OK");
            }

            // The SAM is reset only when main opened it and -k/--keep was not given. With -k, it
            // is left open after the action.
            if ((programParameters.target == Target.SamAv) && (!programParameters.dontOpenTarget) && (!programParameters.dontCloseTarget))
            {
                if (!quiet)
                {
                    Console.WriteLine("Resetting SAM AV");
                }

                // A failed close overrides the action's result: the program exits with
                // DeviceSEError even when action_ok is true.
                if (!device.SamAv.Close())
                {
                    device.Close();
                    CleanupCommon(ExitCode.DeviceSEError);
                    return;
                }
            }

            device.Close();

            // Exit code is Success or DeviceSEOperationFailed. This is reached only when every
            // earlier open, authenticate and close step succeeded.
            if (action_ok)
            {
                CleanupCommon(ExitCode.Success);
            }
            else
            {
                CleanupCommon(ExitCode.DeviceSEOperationFailed);
            }
        }


        public override void Banner()
        {
            Console.WriteLine(" _____         _         _____             _____ _____ ");
            Console.WriteLine("|   __|___ ___|_|___ ___|     |___ ___ ___|   __|   __|");
            Console.WriteLine("|__   | . |  _| |   | . |   --| . |  _| -_|__   |   __|");
            Console.WriteLine("|_____|  _|_| |_|_|_|_  |_____|___|_| |___|_____|_____|");
            Console.WriteLine("      |_|           |___|                              ");
        }

        /// <summary>
        /// Help text. The factory block with init and blank appears only when weAreInFactory was
        /// set. The per-target parsers also accept aliases such as "sam", "ecc" and "aes", which
        /// are not listed here.
        /// </summary>
        public override void Usage()
        {
            Console.WriteLine(string.Format("  {0} [OPTIONS] <ACTION> [PARAMS]", AppInfo.Name));
            Console.WriteLine();
            Console.WriteLine("Manipulates the Secure Elements of a SpringCore device");
            Console.WriteLine();

            ConsoleTitle("ACTIONs and PARAMETERS for SAM AV:");
            Console.WriteLine();
            Console.WriteLine("  samav hash <input file>");
            Console.WriteLine("                          Compute and show the SHA256 of the input file");
            Console.WriteLine();
            Console.WriteLine("  samav-pki subject <output file>");
            Console.WriteLine("                          Retrieve the device's X509 subject string");
            Console.WriteLine();
            Console.WriteLine("  samav-rsa <0|1> sign <input hash file> <output signature file>");
            Console.WriteLine("                          Compute a signature (only SHA256 hash supported, PKCS#1 V2.1)");
            Console.WriteLine("  samav-rsa <0|1> verify <input hash file> <input signature file>");
            Console.WriteLine("                          Verify a signature (only SHA256 hash supported, PKCS#1 V2.1)");
            Console.WriteLine("  samav-pki <0|1> getcrt <output file>");
            Console.WriteLine("                          Read the device's X509 certificate");
            Console.WriteLine("  samav-pki <0|1> setcrt <input file>");
            Console.WriteLine("                          Write the new device's X509 certificate");
            Console.WriteLine("  samav-pki <0|1> genkey Generate a new RSA key pair");
            Console.WriteLine("  samav-pki <0|1> getpub <output public key file>");
            Console.WriteLine("                          Get the RSA public key");
            Console.WriteLine("  samav-pki <0|1> getpri <output private key file>");
            Console.WriteLine("                          Get the RSA private key (not available after protect)");
            Console.WriteLine("  samav-pki <0|1> getcsr <output CSR file>");
            Console.WriteLine("                          Get a new X509 certificate signing request");
            Console.WriteLine("  samav-pki <0|1> protect Protect the RSA private key");
            Console.WriteLine();
            ConsoleTitle("ACTIONs and PARAMETERS for ATECC:");
            Console.WriteLine();
            Console.WriteLine("  atecc <0..13> setpri <input private key file>");
            Console.WriteLine("  atecc <0..13> setpri --raw <raw private key (32 bytes)>");
            Console.WriteLine("                          Write an ECC P-256 private key");
            Console.WriteLine("  atecc <0..13> genkey    Generate a new ECC P-256 private key");
            Console.WriteLine("  atecc <0..13> getpub <output public key file>");
            Console.WriteLine("  atecc <0..13> getpub --raw");
            Console.WriteLine("                         Read the corresponding public key");
            Console.WriteLine("  atecc <0..13> ecdh <public key X (32 bytes)>");
            Console.WriteLine("  atecc <0..13> ecdh <public key X & Y (64 bytes)>");
            Console.WriteLine("                          Run the Diffie-Hellman algorithm (return the shared secret)");
            Console.WriteLine();
            ConsoleTitle("ACTIONs and PARAMETERS for ATAES:");
            Console.WriteLine();
            Console.WriteLine("  ataes <0..1> setkey <raw secret key (16 bytes)>");
            Console.WriteLine("                          Write an AES 128 secret key");
            Console.WriteLine();

            if (weAreInFactory)
            {
                ConsoleTitle("MORE ACTIONs and PARAMETERS for Contoso Factory only:");
                Console.WriteLine();
                Console.WriteLine("  samav init              Initialize the SAM AV");
                Console.WriteLine("  samav blank             Restore the SAM AV to its blank state");
                Console.WriteLine();
                Console.WriteLine("  atecc init              Initialize the AT ECC");
                Console.WriteLine("  atecc blank             Restore the AT ECC to its blank state");
                Console.WriteLine();
                Console.WriteLine("  ataes init              Initialize the AT AES");
                Console.WriteLine("  ataes blank             Restore the AT AES to its blank state");
                Console.WriteLine();
            }

            ConsoleTitle("OPTIONS:");
            Console.WriteLine("  -N --no-div             Don't diversicate the secret key or passphrase (default is yes)");
            Console.WriteLine("  -y --force              Allow to overwrite an existing output file (default is no)");
            Console.WriteLine("  -d --dump               Dump output to console (instead of writing to output file)");
            Console.WriteLine();

            Usage_Common(true);
        }

        /// <summary>
        /// Long options, each mapped to the short letter that OnParseArg switches on. These must
        /// stay in step with the short-option string built in OverrideArgsOptions' sibling below.
        /// </summary>
        public override void OverrideArgsOptions(ref List<LongOpt> options)
        {
            // "raw" takes an optional value. OnParseArg gives it two meanings, depending on
            // whether a value is present.
            options.Add(new LongOpt("raw", Argument.Optional, null, 'r'));
            options.Add(new LongOpt("keep", Argument.No, null, 'k'));
            options.Add(new LongOpt("force", Argument.No, null, 'y'));
            options.Add(new LongOpt("dump", Argument.No, null, 'd'));
            options.Add(new LongOpt("factory", Argument.No, null, 'F'));
        }

        public override void OverrideArgsString(ref string optstring)
        {
            // In the getopt option string, "r::" marks -r as taking an optional argument. k, y, d
            // and F are plain flags.
            optstring = optstring + "r::kydF";
        }

        /// <summary>
        /// Called once per recognised option. Returning false rejects the command line, which
        /// happens on a bad hex value for --raw or an unknown option letter.
        /// </summary>
        public override bool OnParseArg(int c, string arg)
        {
            switch (c)
            {
                case 'r':
                    // With a value, --raw supplies input bytes. For example, --raw=00112233
                    // becomes the four bytes 00 11 22 33 in rawInput. The ATECC parser then needs
                    // no input file for setpri.
                    if (arg != null)
                    {
                        if (!BinConvert.TryHexToBytes(arg, out programParameters.rawInput))
                        {
                            Console.WriteLine("The argument to --raw (or -r) shall be a valid hex buffer");
                            return false;
                        }
                    }
                    else
                    {
                        // With no value, --raw means "print raw output". For ATECC getpub, this
                        // prints X and Y in hex and asks for no output file.
                        programParameters.rawOutput = true;
                    }
                    break;

                case 'k':
                    // Read by main to skip the SAM AV close/reset at the end.
                    programParameters.dontCloseTarget = true;
                    break;

                case 'y':
                    // Lets AfterParseArgs accept output file names that already exist.
                    programParameters.overwriteOutputFiles = true;
                    break;

                case 'd':
                    dumpOutput = true;
                    break;

                case 'F':
                    weAreInFactory = true;
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Parses the words after a SAM AV PKI/RSA target. On entry, optind points either at
        /// "subject" or at a key index followed by an action word. It sets action, keyIndex, the
        /// wanted file counts and dontOpenTarget, and leaves optind on the first file name.
        /// </summary>
        public bool ParseArgsSamAvPki(string[] args, ref int optind, ProgramParameters parameters)
        {
            Logger.Debug("Parsing SamAv PKI action={0}", args[optind]);

            // At least two words must remain: "subject" plus its output file, or a key index plus
            // an action. For example, with args "samav-pki subject out.txt", optind is 1 and 1+2 =
            // 3 does not exceed Length 3.
            if (optind + 2 > args.Length)
            {
                Console.WriteLine("Not enough arguments for SamAv RSA PKI operations");
                return false;
            }

            string action = args[optind];
            switch (action)
            {
                // "subject" takes no key index. Only the word itself is consumed, so the output
                // file name follows directly.
                case "subject":
                    parameters.action = Action.PkiSubject;
                    parameters.wantOutputFiles = 1;
                    // Subject, getcrt and setcrt run without main opening and authenticating the
                    // SAM AV, so main also skips the final reset for them.
                    parameters.dontOpenTarget = true;
                    optind++;
                    break;

                default:
                    Logger.Debug("Parsing key index={0}", args[optind]);
                    // Any word that is not "subject" is taken as the key index. byte.TryParse
                    // accepts 0 to 255, so this does not enforce the 0|1 shown in the help. A
                    // non-numeric or out-of-range word fails here.
                    if (!byte.TryParse(args[optind], out parameters.keyIndex))
                    {
                        Console.WriteLine("A valid key index must be specified");
                        return false;
                    }
                    break;
            }

            // This second stage runs only when the first stage parsed a key index. If "subject"
            // already set the action, it is skipped.
            if (parameters.action == Action.Unknown)
            {
                if (optind + 1 >= args.Length)
                {
                    Console.WriteLine("Not enough arguments for SamAv RSA PKI operation");
                    return false;
                }

                // The action word sits just after the key index. For example, "samav-rsa 1 sign
                // h.bin s.bin" yields keyIndex 1 and RsaSign.
                action = args[optind + 1];
                switch (action)
                {
                    case "getcrt":
                        parameters.action = Action.PkiGetCrt;
                        parameters.wantOutputFiles = 1;
                        parameters.dontOpenTarget = true;
                        break;
                    case "setcrt":
                        parameters.action = Action.PkiSetCrt;
                        parameters.wantInputFiles = 1;
                        parameters.dontOpenTarget = true;
                        break;
                    case "genkey":
                    case "genrsa":
                        parameters.action = Action.RsaKeygen;
                        break;
                    case "setpri":
                        parameters.action = Action.RsaSetPri;
                        parameters.wantInputFiles = 1;
                        break;
                    case "protect":
                        parameters.action = Action.PkiLock;
                        break;
                    case "getcsr":
                        parameters.action = Action.PkiGetX509Csr;
                        parameters.wantOutputFiles = 1;
                        break;
                    case "getpub":
                        parameters.action = Action.RsaGetPub;
                        parameters.wantOutputFiles = 1;
                        break;
                    case "getpri":
                        parameters.action = Action.RsaGetPri;
                        parameters.wantOutputFiles = 1;
                        break;
                    case "sign":
                        parameters.action = Action.RsaSign;
                        // Sign reads the hash file, then writes the signature file. AfterParseArgs
                        // takes the input name first, then the output name.
                        parameters.wantInputFiles = 1;
                        parameters.wantOutputFiles = 1;
                        break;
                    case "verify":
                        parameters.action = Action.RsaVerify;
                        // Verify takes two inputs: the hash file first, then the signature file,
                        // matching inputFiles[0] and inputFiles[1] in SamAvAction.
                        parameters.wantInputFiles = 2;
                        break;
                    default:
                        Console.WriteLine("Unknown action");
                        return false;
                }

                // Consumes the key index and the action word, so optind lands on the first file
                // name.
                optind += 2;
            }

            return true;
        }

        /// <summary>
        /// Handles the "samav" target: "init"/"blank" first, otherwise "hash" with its input file, or
        /// a "pki" or "rsa" sub-target forwarded to the PKI parser.
        /// </summary>
        public bool ParseArgsSamAv(string[] args, ref int optind, ProgramParameters parameters)
        {
            // ParseArgsCommon only inspects args[optind] for "init" or "blank" and does not
            // advance optind. If it matched, the sub-target parsing below is skipped.
            if (!ParseArgsCommon(args, ref optind, parameters))
                return false;

            if (parameters.action == Action.Unknown)
            {
                Logger.Debug("Parsing SamAv sub-target={0}", args[optind]);

                // The sub-target needs a following word: the file name for "hash", or the PKI
                // words for "pki" and "rsa".
                if (optind + 1 >= args.Length)
                {
                    Console.WriteLine("Not enough arguments for SamAv operations");
                    return false;
                }

                string subtarget = args[optind];

                // A word matching none of these cases leaves action Unknown. AfterParseArgs then
                // reports "Unknown action".
                switch (subtarget)
                {
                    case "hash":
                        parameters.action = Action.PkiHash;
                        parameters.wantInputFiles = 1;
                        optind++;
                        break;

                    case "pki":
                    case "rsa":
                        optind++;
                        // "samav pki ..." and "samav rsa ..." reach the same parser as the
                        // top-level "samav-pki" target, after the sub-target word is consumed.
                        if (!ParseArgsSamAvPki(args, ref optind, parameters))
                            return false;
                        break;

                }
            }

            return true;
        }

        /// <summary>
        /// Parses "&lt;key index&gt; &lt;action&gt;" for the ATECC target, unless the word is init
        /// or blank. File counts depend on the --raw flags OnParseArg has already stored in
        /// parameters.
        /// </summary>
        public bool ParseArgsAtEcc(string[] args, ref int optind, ProgramParameters parameters)
        {
            if (!ParseArgsCommon(args, ref optind, parameters))
                return false;

            if (parameters.action == Action.Unknown)
            {
                Logger.Debug("Parsing AtEcc action={0}", args[optind]);

                // The key index and the action word must both be present.
                if (optind + 1 >= args.Length)
                {
                    Console.WriteLine("Not enough arguments for AtEcc operations");
                    return false;
                }

                Logger.Debug("Parsing key index={0}", args[optind]);
                // Any byte value 0 to 255 is accepted. The help text gives 0..13, and this parser
                // does not check that range.
                if (!byte.TryParse(args[optind], out parameters.keyIndex))
                {
                    Console.WriteLine("A valid key index must be specified");
                    return false;
                }

                string action = args[optind + 1];

                switch (action)
                {
                    case "genkey":
                        parameters.action = Action.EccKeygen;
                        break;
                    case "getpub":
                        parameters.action = Action.EccGetPub;
                        // With a bare --raw, getpub prints X and Y to the console, so no output
                        // file name is consumed.
                        if (!parameters.rawOutput)
                            parameters.wantOutputFiles = 1;
                        break;
                    case "setpri":
                        parameters.action = Action.EccSetPri;
                        // With --raw=<hex>, the private key comes from the command line, so no
                        // input file name is consumed.
                        if (parameters.rawInput == null)
                            parameters.wantInputFiles = 1;
                        break;
                    // An action word matching no case leaves action Unknown. AfterParseArgs
                    // rejects that after this method returns.
                    case "getpri":
                        parameters.action = Action.EccGetPri;
                        parameters.wantOutputFiles = 1;
                        break;
                    case "sign":
                        parameters.action = Action.EccSign;
                        parameters.wantInputFiles = 1;
                        parameters.wantOutputFiles = 1;
                        break;
                    case "verify":
                        parameters.action = Action.EccVerify;
                        parameters.wantInputFiles = 2;
                        break;
                }

                // Consumes the key index and the action word, whether or not the action word
                // matched.
                optind += 2;
            }

            return true;
        }

        /// <summary>
        /// Parses "&lt;key index&gt; &lt;action&gt;" for the ATAES target, unless the word is init
        /// or blank. It has the same two-word requirement and byte range for the index as the ATECC
        /// parser.
        /// </summary>
        public bool ParseArgsAtAes(string[] args, ref int optind, ProgramParameters parameters)
        {
            if (!ParseArgsCommon(args, ref optind, parameters))
                return false;

            if (parameters.action == Action.Unknown)
            {
                Logger.Debug("Parsing AtAes action={0}", args[optind]);

                if (optind + 1 >= args.Length)
                {
                    Console.WriteLine("Not enough arguments for AtAes operations");
                    return false;
                }

                Logger.Debug("Parsing key index={0}", args[optind]);
                if (!byte.TryParse(args[optind], out parameters.keyIndex))
                {
                    Console.WriteLine("A valid key index must be specified");
                    return false;
                }

                string action = args[optind + 1];

                switch (action)
                {
                    // "set" is the only action word recognised here. Any other word leaves action
                    // Unknown, and AfterParseArgs rejects the command line.
                    case "set":
                        parameters.action = Action.SetKey;
                        break;
                }

                optind += 2;
            }

            return true;
        }

        /// <summary>
        /// Shared first step of the per-target parsers. It fails only when no word is left.
        /// Otherwise it maps "init" or "blank" to an action without moving optind, and leaves
        /// action untouched for any other word.
        /// </summary>
        public bool ParseArgsCommon(string[] args, ref int optind, ProgramParameters parameters)
        {
            if (optind >= args.Length)
            {
                Console.WriteLine("Not enough arguments");
                return false;
            }

            string action = args[optind];
            switch (action)
            {
                case "init":
                    parameters.action = Action.Init;
                    break;

                case "blank":
                    parameters.action = Action.Blank;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Runs on the non-option words. optind starts at the target word. After target parsing, it
        /// reads the input file names first, then the output file names, then checks that the
        /// inputs exist and that the outputs may be written.
        /// </summary>
        public override bool AfterParseArgs(string[] args, int optind)
        {
            // Listing devices needs no target or action, so no further parsing is done.
            if (listDevices)
                return true;

            if (optind >= args.Length)
            {
                Console.WriteLine("Not enough arguments");
                return false;
            }

            Logger.Debug("Parsing target={0}", args[optind]);

            string target = args[optind];
            // Each target has several aliases. An unmatched word leaves target and action Unknown,
            // and the check below then reports "Unknown action".
            switch (target)
            {
                case "rsa":
                case "pki":
                case "samav-pki":
                case "samav-rsa":
                    // "samav-pki", "samav-rsa", "pki" and "rsa" skip the SAM sub-target word and
                    // go straight to the PKI parser.
                    programParameters.target = Target.SamAv;
                    optind++;
                    if (!ParseArgsSamAvPki(args, ref optind, programParameters))
                        return false;
                    break;

                case "av":
                case "sam":
                case "samav":
                    programParameters.target = Target.SamAv;
                    optind++;
                    if (!ParseArgsSamAv(args, ref optind, programParameters))
                        return false;
                    break;

                case "ecc":
                case "atecc":
                    programParameters.target = Target.AtEcc;
                    optind++;
                    if (!ParseArgsAtEcc(args, ref optind, programParameters))
                        return false;
                    break;

                case "aes":
                case "ataes":
                    programParameters.target = Target.AtAes;
                    optind++;
                    if (!ParseArgsAtAes(args, ref optind, programParameters))
                        return false;
                    break;
            }

            // Every path that did not pick an action ends here. This includes an unknown target,
            // an unknown sub-target and an unknown action word.
            if (programParameters.action == Action.Unknown)
            {
                Console.WriteLine("Unknown action");
                return false;
            }

            if (programParameters.wantInputFiles > 0)
            {
                // Input names are taken in order from optind. For "samav-rsa 0 verify h.bin
                // s.bin", inputFiles becomes { "h.bin", "s.bin" }.
                inputFiles = new string[programParameters.wantInputFiles];

                for (int file_index = 0; file_index < programParameters.wantInputFiles; file_index++)
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing input file name");
                        return false;
                    }

                    // A word starting with "-" is still consumed, but its slot in the array stays
                    // null.
                    if (!args[optind].StartsWith("-"))
                    {
                        inputFiles[file_index] = args[optind];
                    }

                    optind++;
                }
            }

            // With -d, output names are neither expected nor consumed, so outputFiles stays null
            // for the action methods.
            if ((programParameters.wantOutputFiles > 0) && (!dumpOutput))
            {
                outputFiles = new string[programParameters.wantOutputFiles];

                for (int file_index = 0; file_index < programParameters.wantOutputFiles; file_index++)
                {
                    if (optind >= args.Length)
                    {
                        Console.WriteLine("Missing output file name");
                        return false;
                    }

                    if (!args[optind].StartsWith("-"))
                    {
                        outputFiles[file_index] = args[optind];
                    }

                    optind++;
                }
            }

            if (inputFiles != null)
            {
                // All input files are checked before any device work, so a missing file fails the
                // run during parsing.
                foreach (string inputFile in inputFiles)
                {
                    if (!File.Exists(inputFile))
                    {
                        Console.WriteLine(string.Format("File {0} does not exists (or is not readable)", inputFile));
                        return false;
                    }
                }
            }

            if (outputFiles != null)
            {
                foreach (string outputFile in outputFiles)
                {
                    // An existing output file is refused unless --force was given. Files that do
                    // not exist yet are accepted without further checks.
                    if (File.Exists(outputFile))
                    {
                        if (!programParameters.overwriteOutputFiles)
                        {
                            Console.WriteLine(string.Format("File {0} already exists", outputFile));
                            Console.WriteLine("Use flag --force if you want to overwrite it.");
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the ATAES action through device.AtCrypto with the ATAES132A chip selector. Only
        /// Init and Blank are handled; any other action prints a message and returns false.
        /// </summary>
        private bool AtAesAction()
        {
            bool action_ok = false;

            switch (programParameters.action)
            {
                case Action.Init:
                    action_ok = device.AtCrypto.Init(DirectDevice.AtCryptoI.Chip.ATAES132A);
                    break;

                case Action.Blank:
                    action_ok = device.AtCrypto.Blank(DirectDevice.AtCryptoI.Chip.ATAES132A);
                    break;

                default:
                    Console.WriteLine("Unsupported action for AtAes");
                    break;
            }

            return action_ok;
        }

        /// <summary>
        /// Runs the ATECC action through device.AtCrypto with the ATECC608A chip selector for Init
        /// and Blank. Key operations address the slot in programParameters.keyIndex.
        /// </summary>
        private bool AtEccAction()
        {
            bool action_ok = false;

            switch (programParameters.action)
            {
                case Action.Init:
                    action_ok = device.AtCrypto.Init(DirectDevice.AtCryptoI.Chip.ATECC608A);
                    break;

                case Action.Blank:
                    action_ok = device.AtCrypto.Blank(DirectDevice.AtCryptoI.Chip.ATECC608A);
                    break;

                case Action.EccSetPri:
                    byte[] priv_key;

                    // Raw hex from --raw takes precedence. Otherwise the key is read from
                    // inputFiles[0] as a P-256 PEM key.
                    if (programParameters.rawInput != null)
                    {
                        priv_key = programParameters.rawInput;
                    }
                    else
                    {
                        priv_key = ECC.GetPrivateKeyFromPemFile(inputFiles[0], "P-256");
                    }

                    // The device call is made only with exactly 32 bytes. For example, --raw with
                    // 31 bytes of hex prints this message, and the action fails.
                    if (priv_key.Length != 32)
                    {
                        Console.WriteLine("The private key shall be a 256-bit (e.g. 32-byte) value");
                    }
                    else if (!device.AtCrypto.SetEccPrivateKey(programParameters.keyIndex, priv_key, true))
                    {
                        Console.WriteLine("Failed to write ECC private key at index {0}", programParameters.keyIndex);
                    }
                    else
                    {
                        action_ok = true;
                    }
                    break;

                case Action.EccKeygen:
                    if (!device.AtCrypto.GenerateEccPrivateKey(programParameters.keyIndex))
                    {
                        Console.WriteLine("Failed to generate ECC private key at index {0}", programParameters.keyIndex);
                    }
                    else
                    {
                        action_ok = true;
                    }
                    break;

                case Action.EccGetPub:
                    byte[] pub_key;
                    // The returned key is laid out as X in bytes 0 to 31 and Y in bytes 32 to 63,
                    // which is how the raw branch prints it.
                    if (!device.AtCrypto.GetEccPublicKey(programParameters.keyIndex, out pub_key))
                    {
                        Console.WriteLine("Failed to read the ECC public key from the device");
                    }
                    else
                    {
                        action_ok = true;

                        if (programParameters.rawOutput)
                        {
                            Console.WriteLine("X={0}", BinConvert.ToHex(pub_key, 0, 32));
                            Console.WriteLine("Y={0}", BinConvert.ToHex(pub_key, 32, 32));
                        }
                        else
                        {
                            // The 0x04 prefix marks an uncompressed elliptic-curve point. X||Y
                            // grows from 64 bytes to the 65-byte point that the PEM encoder is
                            // given.
                            pub_key = BinUtils.Concat((byte)0x04, pub_key);

                            Logger.Debug("pub: {0}", BinConvert.ToHex(pub_key));

                            string pub_key_string = ECC.PublicKeyPem("P-256", pub_key, false);
                            // An empty PEM string counts as failure. No message is printed for it.
                            if (string.IsNullOrEmpty(pub_key_string))
                            {
                                action_ok = false;
                            }
                            else if (outputFiles == null)
                            {
                                Console.WriteLine(pub_key_string);
                                // Setting quiet keeps main from printing "OK" after the PEM text.
                                // The same pattern appears in every console-output branch in
                                // SamAvAction.
                                quiet = true;
                            }
                            else
                            {
                                try
                                {
                                    WriteTextFile(outputFiles[0], pub_key_string);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Failed to write the private key into file {0}", outputFiles[0]);
                                    Console.WriteLine("Error message: {0}", e.Message);
                                    action_ok = false;
                                }
                            }
                        }
                    }
                    break;

                default:
                    Console.WriteLine("Unsupported action for AtEcc");
                    break;
            }

            return action_ok;
        }

        /// <summary>
        /// Runs the chosen SAM AV action. Most actions run on the session main has already opened
        /// and authenticated. Subject, getcrt and setcrt are marked dontOpenTarget during parsing,
        /// so main has opened no session for them. Each case sets action_ok only after its device
        /// call and any file write succeed.
        /// </summary>
        private bool SamAvAction()
        {
            bool action_ok = false;
            byte[] param;

            switch (programParameters.action)
            {
                case Action.Init:
                    // Init and blank open the SAM themselves before their device calls.
                    if (!device.SamAv.Open())
                    {
                        Console.WriteLine("Failed to access the SAM AV");
                    }
                    else if (!device.SamAv.FormatAv2())
                    {
                        Console.WriteLine("Failed to set the SAM in AV2 mode");
                    }
                    else
                    {
                        action_ok = true;
                    }
                    break;

                case Action.Blank:
                    if (!device.SamAv.Open())
                    {
                        Console.WriteLine("Failed to access the SAM AV");
                    }
                    else if (!device.SamAv.HostAuth())
                    {
                        Console.WriteLine("Failed to get authenticated onto the SAM AV");
                    }
                    else if (!device.SamAv.RestoreFactoryDefaults())
                    {
                        Console.WriteLine("Failed to blank the SAM AV");
                    }
                    else
                    {
                        action_ok = true;
                    }
                    break;

                case Action.PkiHash:
                    // The whole input file is read into memory and sent to the device, which
                    // returns the digest.
                    byte[] data = ReadRawFile(inputFiles[0]);
                    byte[] hash;

                    if (!device.SamAv.PkiGenerateHash(HashAlgorithmSha256, data, out hash))
                    {
                        Console.WriteLine("Failed to calculate hash");
                    }

                    else
                    {
                        Console.WriteLine(string.Format("{0}({1})= {2}", "SHA256", inputFiles[0], BinConvert.tohex(hash)));
                        action_ok = true;
                    }
                    break;

                case Action.PkiSubject:
                    // The subject comes back as raw bytes. With no output file, they are decoded
                    // as UTF-8 for display.
                    if (!device.SamAv.PkiGetCertificateSubject(out param))
                    {
                        Console.WriteLine("Failed to get subject");
                    }
                    else
                    {
                        if (outputFiles == null)
                        {
                            // Dump device's subject on console

                            string subject_str = StrUtils.ToStr_UTF8(param);
                            // Spacing is only for readability. For example, "CN=x,O=y" is printed
                            // as "subject=CN = x, O = y".
                            subject_str = subject_str.Replace(",", ", ");
                            subject_str = subject_str.Replace("=", " = ");

                            Console.WriteLine(string.Format("{0}={1}", "subject", subject_str));
                        }
                        else
                        {
                            try
                            {
                                // The file receives the raw subject bytes, without the display
                                // spacing.
                                WriteRawFile(outputFiles[0], param);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to write the subject into file {0}", outputFiles[0]);
                                Console.WriteLine("Error message: {0}", e.Message);
                                return false;
                            }
                        }

                        action_ok = true;
                    }
                    break;

                case Action.PkiGetX509Csr:
                    byte[] x509_csr;
                    if (!device.SamAv.PkiGetX509Csr(programParameters.keyIndex, out x509_csr))
                    {
                        Console.WriteLine("Failed to get the certificate request from the device");
                    }
                    else
                    {
                        action_ok = true;

                        // The device returns the CSR in binary form, and it is wrapped in PEM with
                        // the "CERTIFICATE REQUEST" label before being printed or written.
                        string csr_string = PEM.Create("CERTIFICATE REQUEST", x509_csr);
                        if (outputFiles == null)
                        {
                            Console.WriteLine(csr_string);
                            quiet = true;
                        }
                        else
                        {
                            try
                            {
                                WriteTextFile(outputFiles[0], csr_string);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to write the certificate request into file {0}", outputFiles[0]);
                                Console.WriteLine("Error message: {0}", e.Message);
                                action_ok = false;
                            }
                        }
                    }
                    break;

                case Action.PkiSetCrt:
                    // Only a PEM block labelled "CERTIFICATE" is taken from the file. A null
                    // result means no such block was found.
                    byte[] x509_crt = ReadPem(inputFiles[0], "CERTIFICATE");
                    if (x509_crt == null)
                    {
                        Console.WriteLine("No certificate in file {0}", inputFiles[0]);
                    }
                    else if (!device.SamAv.PkiSetCertificate(programParameters.keyIndex, x509_crt))
                    {
                        Console.WriteLine("Failed to write the certificate");
                    }
                    else
                    {
                        action_ok = true;
                    }
                    break;

                case Action.PkiGetCrt:
                    byte[] x509_crt_get;
                    if (!device.SamAv.PkiGetCertificate(programParameters.keyIndex, out x509_crt_get))
                    {
                        Console.WriteLine("Failed to read the certificate from the device");
                    }
                    else if ((x509_crt_get == null) || (x509_crt_get.Length == 0))
                    {
                        Console.WriteLine("The device does not have a certificate");
                    }
                    else
                    {
                        action_ok = true;

                        string crt_string = PEM.Create("CERTIFICATE", x509_crt_get);
                        if (outputFiles == null)
                        {
                            Console.WriteLine(crt_string);
                            quiet = true;
                        }
                        else
                        {
                            try
                            {
                                WriteTextFile(outputFiles[0], crt_string);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to write the certificate into file {0}", outputFiles[0]);
                                Console.WriteLine("Error message: {0}", e.Message);
                                action_ok = false;
                            }
                        }
                    }
                    break;

                case Action.RsaSign:
                    // The input file is passed to the device as the digest, unchanged, together
                    // with the fixed algorithm identifier. The file is not hashed here.
                    byte[] digest = ReadRawFile(inputFiles[0]);
                    byte[] signature;
                    if (!device.SamAv.PkiGenerateSignature(programParameters.keyIndex,
                                          HashAlgorithmSha256, digest, out signature))
                    {
                        Console.WriteLine("Failed to perform RSA signature");
                    }
                    else
                    {
                        action_ok = true;
                        if (outputFiles == null)
                        {
                            // With no output file, the signature is printed as hex. With a file,
                            // its raw bytes are written.
                            Console.WriteLine(BinConvert.tohex(signature));
                            quiet = true;
                        }
                        else
                        {
                            try
                            {
                                WriteRawFile(outputFiles[0], signature);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to write the signature into file {0}", outputFiles[0]);
                                Console.WriteLine("Error message: {0}", e.Message);
                                action_ok = false;
                            }
                        }
                    }
                    break;

                case Action.RsaVerify:
                    // Both files are read as raw bytes: the digest from the first input name and
                    // the signature from the second.
                    byte[] digest2 = ReadRawFile(inputFiles[0]);
                    byte[] signature2 = ReadRawFile(inputFiles[1]);

                    if (!device.SamAv.PkiVerifySignature(programParameters.keyIndex,
                                          HashAlgorithmSha256, digest2, signature2))
                    {
                        Console.WriteLine("Failed to verify RSA signature");
                    }
                    else
                    {
                        action_ok = true;

                        Console.WriteLine("Verification OK");
                    }
                    break;

                case Action.RsaKeygen:
                    // The message is printed even with quiet set. The key generation runs
                    // synchronously on the device.
                    Console.WriteLine("Generating RSA key, please wait (this may take a while)...");
                    if (!device.SamAv.PkiGenRsa(programParameters.keyIndex))
                    {
                        Console.WriteLine("RSA key generation failed");
                    }
                    else
                    {
                        action_ok = true;
                    }
                    break;

                case Action.RsaGetPub:
                    byte[] pub_key;
                    if (!device.SamAv.PkiGetPublicKey(programParameters.keyIndex, out pub_key))
                    {
                        Console.WriteLine("Failed to read the RSA public key from the device");
                    }
                    else
                    {
                        action_ok = true;

                        // The device's public key bytes are wrapped in PEM under the "PUBLIC KEY"
                        // label.
                        string pub_key_string = PEM.Create("PUBLIC KEY", pub_key);
                        if (outputFiles == null)
                        {
                            Console.WriteLine(pub_key_string);
                            quiet = true;
                        }
                        else
                        {
                            try
                            {
                                WriteTextFile(outputFiles[0], pub_key_string);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to write the public key into file {0}", outputFiles[0]);
                                Console.WriteLine("Error message: {0}", e.Message);
                                action_ok = false;
                            }
                        }
                    }
                    break;

                case Action.RsaGetPri:
                    byte[] priv_key_data;
                    if (!device.SamAv.PkiGetPrivateKey(programParameters.keyIndex, out priv_key_data))
                    {
                        Console.WriteLine("Failed to read the RSA private key from the device");
                    }
                    else
                    {
                        action_ok = true;

                        // The device's private key bytes are wrapped in PEM under the "RSA PRIVATE
                        // KEY" label.
                        string priv_key_string = PEM.Create("RSA PRIVATE KEY", priv_key_data);
                        if (outputFiles == null)
                        {
                            Console.WriteLine(priv_key_string);
                            quiet = true;
                        }
                        else
                        {
                            try
                            {
                                WriteTextFile(outputFiles[0], priv_key_string);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Failed to write the private key into file {0}", outputFiles[0]);
                                Console.WriteLine("Error message: {0}", e.Message);
                                action_ok = false;
                            }
                        }
                    }
                    break;

                case Action.RsaSetPri:
                    // The key is loaded from the PEM input file. A null result means it could not
                    // be read, and the device is not called.
                    var priv_key = SpringCard.LibCs.Crypto.RSAPrivateKey.LoadFromPem(inputFiles[0]);
                    if (priv_key == null)
                    {
                        Console.WriteLine("Failed to read the RSA private key from the input file");
                    }
                    else if (!device.SamAv.PkiSetPrivateKey(programParameters.keyIndex, priv_key))
                    {
                        Console.WriteLine("Failed to write the RSA private key from the device");
                    }
                    else
                    {
                        action_ok = true;
                    }
                    break;

                default:
                    Console.WriteLine("Unsupported action for SamAv");
                    break;
            }

            return action_ok;
        }

    }

}
