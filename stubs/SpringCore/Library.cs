// Stand-in for the reader SDK's module information.
using System.Reflection;

namespace SpringCard.SpringCore.Direct
{
    public static class Library
    {
        public static class ModuleInfo
        {
            public static string FullVersion { get { return typeof(Library).Assembly.GetName().Version.ToString(); } }
        }
    }
}
