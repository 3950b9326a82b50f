// Stand-in for the utility library's application information (from the entry assembly).
using System.Reflection;

namespace SpringCard.LibCs
{
    public static class AppInfo
    {
        static Assembly Entry { get { return Assembly.GetEntryAssembly(); } }

        public static string Name { get { return Entry.GetName().Name; } }
        public static string Version { get { return Entry.GetName().Version.ToString(3); } }
        public static string FullVersion { get { return Entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? Version; } }
        public static string Copyright { get { return Entry.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright; } }
    }
}
