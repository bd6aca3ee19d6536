using System;
using System.IO;

namespace KadonkServiceLibrary
{
    public static class KSLLogging
    {
        /// <summary>
        /// Appends a line with the time and the message to KSLLogging.log in the temp folder.
        /// </summary>
        public static void Log(string message)
        {
            // The file is created on first use and reopened per call; times are local, without
            // zone or milliseconds.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "KSLLogging.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }

        public static void Log(Exception ex)
        {
            Log(ex.ToString());
        }
    }
}
