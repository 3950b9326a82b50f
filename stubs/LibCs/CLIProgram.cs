// Stand-in for the utility library's command-line program base class and its colour scheme.
using System;

namespace SpringCard.LibCs
{
    public static class ConsoleColorScheme
    {
        public const ConsoleColor Success = ConsoleColor.Green;
        public const ConsoleColor Error = ConsoleColor.Red;
    }

    public abstract class CLIProgram
    {
        public bool UseColors = true;

        public void ConsoleColor()
        {
            if (UseColors)
                Console.ResetColor();
        }

        public void ConsoleColor(System.ConsoleColor foreground)
        {
            if (UseColors)
                Console.ForegroundColor = foreground;
        }

        public void ConsoleColor(System.ConsoleColor foreground, System.ConsoleColor background)
        {
            if (!UseColors)
                return;
            Console.ForegroundColor = foreground;
            Console.BackgroundColor = background;
        }

        public void ConsoleWriteLine(string text)
        {
            Console.WriteLine(text);
        }

        public void ConsoleTitle(string title)
        {
            ConsoleColor(System.ConsoleColor.White);
            Console.WriteLine(title);
            ConsoleColor();
        }

        public void ConsoleError(string text)
        {
            ConsoleColor(ConsoleColorScheme.Error);
            Console.WriteLine(text);
            ConsoleColor();
        }
    }
}
