using System.IO;
using System.Reflection;

namespace ElneTo.Setup
{
    /// <summary>Where this copy of the app lives, and whether the installer put it there.</summary>
    public static class SelfInstall
    {
        /// <summary>Full path of this program's own exe (not the host running it).</summary>
        public static string CurrentExe
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>True when the installer's uninstaller (unins000.exe) sits beside the exe.</summary>
        public static bool IsRunningInstalled
        {
            get { return File.Exists(Path.Combine(Path.GetDirectoryName(CurrentExe), "unins000.exe")); }
        }
    }
}
