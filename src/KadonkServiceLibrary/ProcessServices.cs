using System.Diagnostics;
using System.IO;

namespace KadonkServiceLibrary
{
    public static class ProcessServices
    {
        /// <summary>
        /// Whether a process runs for the given exe file name (e.g. LiveProject.exe).
        /// </summary>
        public static bool IsProcessRunning(string exeFileName)
        {
            // Process names carry no extension, so "LiveProject.exe" matches processes named
            // "LiveProject".
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeFileName)).Length > 0;
        }

        /// <summary>
        /// Kills every process that runs for the given exe file name.
        /// </summary>
        public static void KillProcesses(string exeFileName)
        {
            // Kill returns without waiting for the process to end.
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeFileName)))
                process.Kill();
        }
    }
}
