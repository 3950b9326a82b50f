// Stand-in for the utility library's getopt_long parser (GNU behaviour: options first, operands permuted to the end).
using System;
using System.Collections.Generic;

namespace SpringCard.LibCs
{
    public enum Argument
    {
        No,
        Required,
        Optional
    }

    public class LongOpt
    {
        public readonly string Name;
        public readonly Argument HasArg;
        public readonly int Val;

        /// <summary>
        /// The flag argument is ignored in this stub, so a matched long option always returns Val,
        /// unlike GNU getopt_long, which stores val through a non-null flag and returns 0.
        /// </summary>
        public LongOpt(string name, Argument hasArg, object flag, int val)
        {
            Name = name;
            HasArg = hasArg;
            Val = val;
        }
    }

    public class Getopt
    {
        readonly string progname;
        readonly string[] argv;
        readonly string optstring;
        readonly LongOpt[] longopts;
        readonly List<string> options = new List<string>();
        readonly List<string> operands = new List<string>();
        int next = 0;
        string cluster = null;

        public bool Opterr = true;
        public string Optarg;
        public int Optind = 0;

        public Getopt(string progname, string[] argv, string optstring, LongOpt[] longopts)
        {
            this.progname = progname;
            this.argv = argv;
            this.optstring = optstring;
            this.longopts = longopts ?? new LongOpt[0];
        }

        public int getopt()
        {
            Optarg = null;
            if (!string.IsNullOrEmpty(cluster))
                return ShortOption();

            while (next < argv.Length)
            {
                string arg = argv[next++];
                if (arg == "--")
                {
                    options.Add(arg);
                    while (next < argv.Length)
                        operands.Add(argv[next++]);
                    break;
                }
                if (arg.StartsWith("--"))
                {
                    options.Add(arg);
                    return LongOption(arg.Substring(2));
                }
                if (arg.StartsWith("-") && arg.Length > 1)
                {
                    options.Add(arg);
                    cluster = arg.Substring(1);
                    return ShortOption();
                }
                operands.Add(arg);
            }

            // Write the permuted order back so that Optind points at the first operand.
            options.CopyTo(argv, 0);
            operands.CopyTo(argv, options.Count);
            Optind = options.Count;
            return -1;
        }

        int ShortOption()
        {
            char c = cluster[0];
            cluster = cluster.Substring(1);
            int i = optstring.IndexOf(c);
            if (c == ':' || i < 0)
                return Error("invalid option -- '" + c + "'");

            bool required = (i + 1 < optstring.Length) && (optstring[i + 1] == ':');
            bool optional = required && (i + 2 < optstring.Length) && (optstring[i + 2] == ':');
            if (!required)
                return c;

            if (cluster.Length > 0)
            {
                Optarg = cluster;
                cluster = null;
            }
            else if (!optional)
            {
                if (next >= argv.Length)
                    return Error("option requires an argument -- '" + c + "'");
                Optarg = argv[next++];
                options.Add(Optarg);
            }
            return c;
        }

        int LongOption(string text)
        {
            string name = text;
            string value = null;
            int eq = text.IndexOf('=');
            if (eq >= 0)
            {
                name = text.Substring(0, eq);
                value = text.Substring(eq + 1);
            }

            // Only an exact name matches in this stub, unlike GNU getopt_long, which also accepts
            // any unambiguous prefix of a long option name, such as --verb for --verbose.
            LongOpt opt = Array.Find(longopts, o => o.Name == name);
            if (opt == null)
                return Error("unrecognized option '--" + name + "'");

            switch (opt.HasArg)
            {
                case Argument.No:
                    if (value != null)
                        return Error("option '--" + name + "' doesn't allow an argument");
                    break;
                case Argument.Required:
                    if (value == null)
                    {
                        if (next >= argv.Length)
                            return Error("option '--" + name + "' requires an argument");
                        value = argv[next++];
                        options.Add(value);
                    }
                    break;
            }
            Optarg = value;
            return opt.Val;
        }

        int Error(string message)
        {
            if (Opterr)
                Console.Error.WriteLine("{0}: {1}", progname, message);
            return '?';
        }
    }
}
