/*
 * Marks a .NET executable to run as 32-bit with CorFlags and then starts a program. Main reads two
 * paths from the command line, waits a second, and kills any running process whose name matches
 * the second path's file name. It then runs CorFlags.exe from its own directory with /32BIT+ on
 * that file through RunCorFlags. If that fails, Main patches a copy in the temp folder, this time
 * showing errors, and copies it back. Finally it starts the first path, and any exception is
 * logged and shown in a message box.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using KadonkServiceLibrary;

namespace Convert64BitTo32Bit
{
    static class Program
    {
        #region Main

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // The assert only reports a short argument list and does not stop execution; the
                // length check below is what returns early.
                Trace.Assert(args.Length > 2, "You must include path to your exe and the full exe path.");

                // For example, "tool.exe a.exe b.exe" gives Length 3, the minimum accepted.
                if (args.Length < 3) //args[0] == exe path for itself
                    return;

                // The first path is only relaunched at the end, while the second is the one killed
                // and patched, so the two may differ.
                string lp32BitExePath = args[1];
                string lp64BitExePath = args[2];
                string cmd, arguments;
                bool successful;

                //first give it a moment to complete the update.
                Thread.Sleep(1000);

                // The match uses only the file name taken from the second path.
                if (ProcessServices.IsProcessRunning(IOServices.GetFileName(lp64BitExePath)))
                {
                    KSLLogging.Log("Process still running - killing process");
                    ProcessServices.KillProcesses(IOServices.GetFileName(lp64BitExePath));
                }

                //Run CorFlags.exe from the application directory to make it 32 Bit runnable
                cmd = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "CorFlags.exe");
                // Quoting keeps a path with spaces together as one argument.
                arguments = "/32BIT+ \"" + lp64BitExePath + "\"";
                KSLLogging.Log("Running CorFlags for the first time.");
                // Passing false keeps this first failure silent apart from the log, so the
                // temp-folder fallback can run.
                successful = RunCorFlags(cmd, arguments, false);

                //Couldn't run it first time around
                if (!successful)
                {
                    KSLLogging.Log("CorFlags failed. Trying secondary method.");
                    // Combines the temp folder with the target's file name, so the patched copy
                    // can be found and later copied back.
                    string tempCopyOfLP64BitExePath = Path.Combine(Path.GetTempPath(), IOServices.GetFileName(lp64BitExePath));

                    IOServices.CopyFile(lp64BitExePath, Path.GetTempPath()); //copy LP to temp directory
                    KSLLogging.Log("Copied LiveProject.exe to temp folder. Running CorFlags again.");
                    arguments = "/32BIT+ \"" + tempCopyOfLP64BitExePath + "\"";
                    // Passing true lets the user see why this attempt failed, since no further
                    // fallback follows.
                    successful = RunCorFlags(cmd, arguments, true);
                    if (!successful)
                    {
                        KSLLogging.Log("Still failed!");
                        // Returning here skips the relaunch entirely.
                        return;
                    }
                    else
                    {
                        KSLLogging.Log("CorFlags ran successfully. Now copy the LiveProject.exe from temp back to the installation folder.");

                        //copy the exe from the temp directory back to the installation directory with CorFlags set
                        IOServices.CopyFile(tempCopyOfLP64BitExePath, Path.GetDirectoryName(lp64BitExePath));
                    }
                }

                KSLLogging.Log("Now re-launch LiveProject.");

                ProcessStartInfo startInfo = new ProcessStartInfo(lp32BitExePath);
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);

            }
            catch (Exception ex)
            {
                // The inner try keeps a failure while logging or showing the message box from
                // escaping Main.
                try
                {
                    KSLLogging.Log(ex);
                    string error = "Failed to make LiveProject run in 32-bit mode." + Environment.NewLine + ex.Message +
                        Environment.NewLine + Environment.NewLine + "Please contact support@vendor.example";
                    MessageBox.Show(error, "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception errorEx)
                {
                    KSLLogging.Log(errorEx);
                }
            }
        }

        /// <summary>
        /// Returns true only when the process starts and exits with code 0; a nonzero exit code or
        /// any exception yields false. Failures are always logged, and showErrorMessage only
        /// decides whether a message box is also shown.
        /// </summary>
        private static bool RunCorFlags(string cmd, string arguments, bool showErrorMessage)
        {
            bool success = true;
            try
            {
                KSLLogging.Log("Cmd: " + cmd);
                KSLLogging.Log("args: " + arguments);
                var process = new Process();
                process.StartInfo.FileName = cmd;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = false;
                success = process.Start();
                // Waiting lets ExitCode be read and makes sure patching has finished before the
                // caller copies the file or relaunches.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    KSLLogging.Log("CorFlags failed -> Error code: " + process.ExitCode);
                    if(showErrorMessage)
                    {
                        string error = "Failed to make LiveProject run in 32-bit mode. Error code: " + process.ExitCode +
                            Environment.NewLine + Environment.NewLine + "Please contact support@vendor.example";
                        MessageBox.Show(error, "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    success = false;
                }
            }
            catch (Exception ex)
            {
                if(showErrorMessage)
                {
                    string error = "Failed to make LiveProject run in 32-bit mode. Error: " + ex.Message +
                        Environment.NewLine + Environment.NewLine + "Please contact support@vendor.example";
                    MessageBox.Show(error, "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                KSLLogging.Log(ex);
                success = false;
            }
            return success;
        }

        #endregion Main
    }

    
}
