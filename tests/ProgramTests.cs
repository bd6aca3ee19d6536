/*
 * Tests run the built Convert64BitTo32Bit.exe end to end. Each test places a LiveProject.exe in
 * its own folder, runs the converter with the launcher script and that exe path, then checks the
 * converter's log, the exe's processor architecture and whether the launcher ran. The constructor
 * writes the launcher before any test, Run waits up to a minute for the converter to exit, and
 * Relaunched polls for the marker file that the launcher touches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Convert64BitTo32Bit.Tests
{
    // Starts the built Convert64BitTo32Bit.exe with mono, as the product does, in a fresh folder
    // that is also its temp folder; without DISPLAY a warning box throws instead of waiting.
    public class ProgramTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own GUID folder and its
        /// logs, products and relaunched marker stay apart.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string launcher;

        public ProgramTests()
        {
            launcher = Path.Combine(dir, "launch.sh");
            Directory.CreateDirectory(dir);
            // The launcher only touches a relaunched file beside itself, so a relaunch shows up as
            // that file appearing.
            File.WriteAllText(launcher, "#!/bin/sh\ntouch \"$(dirname \"$0\")/relaunched\"\n");
            Process.Start("chmod", "+x " + launcher).WaitForExit();
        }

        private string Product(string folder)
        {
            string exe = Path.Combine(dir, folder, "LiveProject.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // The built CorFlags.exe is copied under the product's name because it is a managed
            // MSIL assembly the converter can mark as 32-bit.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CorFlags.exe"), exe);
            return exe;
        }

        private string Run(params string[] args)
        {
            // Each argument is wrapped in single quotes on mono's command line, so paths with
            // spaces stay whole.
            var startInfo = new ProcessStartInfo("mono", "'" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Convert64BitTo32Bit.exe") + "' '" + string.Join("' '", args) + "'");
            startInfo.UseShellExecute = false;
            // With TMPDIR set to dir, the converter's temp path, and with it KSLLogging.log, falls
            // inside this test's folder.
            startInfo.EnvironmentVariables["TMPDIR"] = dir;
            startInfo.EnvironmentVariables.Remove("DISPLAY");
            using (Process process = Process.Start(startInfo))
                Assert.True(process.WaitForExit(60000));
            string log = Path.Combine(dir, "KSLLogging.log");
            // Null means the converter never wrote a log.
            return File.Exists(log) ? File.ReadAllText(log) : null;
        }

        private bool Relaunched()
        {
            // Polls up to 100 times at 100 ms, about ten seconds, because the launcher may only
            // run after the converter has exited.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(dir, "relaunched")); i++)
                Thread.Sleep(100);
            return File.Exists(Path.Combine(dir, "relaunched"));
        }

        [Fact]
        public void Converts_exe_to_32_bit_and_relaunches()
        {
            string exe = Product("app");
            Assert.Equal(ProcessorArchitecture.MSIL, AssemblyName.GetAssemblyName(exe).ProcessorArchitecture);

            string log = Run(launcher, exe);

            Assert.DoesNotContain("CorFlags failed", log);
            Assert.Equal(ProcessorArchitecture.X86, AssemblyName.GetAssemblyName(exe).ProcessorArchitecture);
            Assert.True(Relaunched());
        }

        [Fact]
        public void Kills_running_process_of_the_exe_first()
        {
            string exe = Product("app");
            // A copy of sleep named LiveProject gives a running process whose name matches the exe
            // name without its extension.
            File.Copy("/bin/sleep", Path.Combine(dir, "LiveProject"));
            Process.Start("chmod", "+x " + Path.Combine(dir, "LiveProject")).WaitForExit();
            using (Process running = Process.Start(Path.Combine(dir, "LiveProject"), "60"))
            {
                string log = Run(launcher, exe);

                Assert.Contains("Process still running - killing process", log);
                // The sleep would run for 60 seconds, so exiting within 5 shows that it was
                // killed.
                Assert.True(running.WaitForExit(5000));
            }
            Assert.True(Relaunched());
        }

        [Fact]
        public void Falls_back_to_a_temp_copy_when_CorFlags_fails_on_the_exe()
        {
            // The quote in the folder's name breaks the first CorFlags command line, not the copy's.
            string exe = Product("app\"x");

            string log = Run(launcher, exe);

            Assert.Contains("CorFlags ran successfully", log);
            Assert.Equal(ProcessorArchitecture.X86, AssemblyName.GetAssemblyName(exe).ProcessorArchitecture);
            Assert.True(Relaunched());
        }

        [Fact]
        public void Failures_are_logged_and_nothing_is_started()
        {
            string exe = Path.Combine(dir, "app", "LiveProject.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // Text that is not an assembly makes CorFlags exit with code 1. Deleting the file
            // afterwards makes the converter throw before any relaunch.
            File.WriteAllText(exe, "no assembly");

            string log = Run(launcher, exe);
            Assert.Contains("CorFlags failed -> Error code: 1", log);

            File.Delete(exe);
            log = Run(launcher, exe);
            Assert.Contains("FileNotFoundException", log);

            Assert.DoesNotContain("re-launch", log);
            Assert.False(File.Exists(Path.Combine(dir, "relaunched")));
        }

        [Fact]
        public void Without_both_paths_touches_nothing()
        {
            // With only the launcher path given, the converter writes no log at all.
            Assert.Null(Run(launcher));
        }
    }
}
