/*
 * Drives the uninstaller end to end. Answer finds the nearest stubs folder above the test output,
 * starts Uninstaller.exe under mono with that folder first on PATH, and waits for its window. It
 * reads the product name from the window title and starts a copy of sleep under that name. It then
 * sends a key and reports the uninstaller's output and whether the copy survived. The two facts
 * check each answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built Uninstaller.exe under mono on the display that xvfb-run gives, with the
    /// stand-ins in stubs/ first on PATH, and answers its dialog with xdotool.
    /// </summary>
    public class UninstallTests
    {
        private const string ProductCode = "/I{AA3EA5B7-2873-4E38-A957-4A222E1DDB18}";

        /// <summary>
        /// Output is redirected so callers can read it; a non-null path replaces only PATH in the
        /// inherited environment.
        /// </summary>
        private static Process Start(string fileName, string arguments, string path = null)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            if (path != null)
            {
                info.EnvironmentVariables["PATH"] = path;
            }
            return Process.Start(info);
        }

        private static string Run(string fileName, string arguments)
        {
            using (Process process = Start(fileName, arguments))
            {
                // Reading all output before waiting keeps the child from blocking on a full pipe;
                // the wait is capped at 60 seconds, and the assertion message names the command.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), fileName + " " + arguments);
                return output.Trim();
            }
        }

        /// <summary>
        /// Answers the dialog with key while a process under the product's name runs; returns the
        /// uninstaller's output and whether that process was still running afterwards.
        /// </summary>
        private static string Answer(string key, out bool productStillRunning)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string root = folder;
            // Walks up from the output folder until a parent holds stubs; trimming the trailing
            // separator first makes GetDirectoryName return the parent rather than the same
            // folder.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            string path = Path.Combine(root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

            using (Process uninstaller = Start("mono", "\"" + Path.Combine(folder, "Uninstaller.exe") + "\"", path))
            {
                // --sync blocks until a visible window whose title starts with "Uninstall "
                // appears; only the first matching id is used.
                string window = Run("xdotool", "search --sync --onlyvisible --name \"^Uninstall \"").Split('\n')[0];
                // The title reads "Uninstall <name>...".
                string product = Run("xdotool", "getwindowname " + window).Substring("Uninstall ".Length).TrimEnd('.');

                // A fresh temporary folder holds a copy of sleep named after the product, so a
                // process with that name runs for up to 120 seconds while the dialog is answered.
                string dummyFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dummyFolder);
                string dummyPath = Path.Combine(dummyFolder, product);
                Run("cp", "/bin/sleep \"" + dummyPath + "\"");
                using (Process dummy = Process.Start(dummyPath, "120"))
                {
                    Run("xdotool", "windowfocus --sync " + window + " key " + key);
                    string output = uninstaller.StandardOutput.ReadToEnd();
                    Assert.True(uninstaller.WaitForExit(60000));
                    // Two seconds gives the copy time to end after the uninstaller exits; if it is
                    // still alive, it is killed so it does not outlive the test.
                    productStillRunning = !dummy.WaitForExit(2000);
                    if (productStillRunning)
                    {
                        dummy.Kill();
                    }
                    Directory.Delete(dummyFolder, true);
                    return output;
                }
            }
        }

        [Fact]
        public void No_LeavesProductRunningAndStartsNothing()
        {
            // With Return pressed, the product process must still be running and the output must
            // not mention MsiExec.
            string output = Answer("Return", out bool productStillRunning);
            Assert.True(productStillRunning);
            Assert.DoesNotContain("MsiExec", output);
        }

        [Fact]
        public void Yes_EndsProductAndOpensInstaller()
        {
            // With y pressed, the product process must have ended and the output must contain the
            // product code argument.
            string output = Answer("y", out bool productStillRunning);
            Assert.False(productStillRunning);
            Assert.Contains(ProductCode, output);
        }
    }
}
