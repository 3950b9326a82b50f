// Stand-in for the utility library's logger: levels and console output.
using System;

namespace SpringCard.LibCs
{
    public static class Logger
    {
        public enum Level
        {
            None,
            Fatal,
            Error,
            Info,
            Trace,
            Debug
        }

        public static Level ConsoleLevel = Level.Info;
        public static bool ConsoleShowTime = true;
        public static bool ConsoleShowContext = true;
        public static bool ConsoleUseColors = true;

        public static Level IntToLevel(int value)
        {
            if (value < (int)Level.None)
                return Level.None;
            if (value > (int)Level.Debug)
                return Level.Debug;
            return (Level)value;
        }

        public static void Fatal(string format, params object[] args) { Log(Level.Fatal, ConsoleColor.Red, format, args); }
        public static void Error(string format, params object[] args) { Log(Level.Error, ConsoleColor.Red, format, args); }
        public static void Info(string format, params object[] args) { Log(Level.Info, ConsoleColor.Gray, format, args); }
        public static void Trace(string format, params object[] args) { Log(Level.Trace, ConsoleColor.DarkGray, format, args); }
        public static void Debug(string format, params object[] args) { Log(Level.Debug, ConsoleColor.DarkGray, format, args); }

        static void Log(Level level, ConsoleColor color, string format, object[] args)
        {
            if (level > ConsoleLevel)
                return;
            string line = (args.Length > 0) ? string.Format(format, args) : format;
            if (ConsoleShowContext)
                line = level + "\t" + line;
            if (ConsoleShowTime)
                line = DateTime.Now.ToString("HH:mm:ss.fff") + "\t" + line;
            if (ConsoleUseColors)
                Console.ForegroundColor = color;
            Console.WriteLine(line);
            if (ConsoleUseColors)
                Console.ResetColor();
        }
    }
}
