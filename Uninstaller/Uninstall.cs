/*
 * Asks the user to confirm, then stops any running PwdDoubleCheck processes and runs MsiExec with
 * a fixed product code through a hidden cmd.exe, blocking until that shell exits. Errors from
 * stopping processes are swallowed, so the MsiExec step runs either way.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Diagnostics;

namespace Uninstaller
{
    static class Uninstall
    {
        /// <summary>
        /// WinForms dialogs such as MessageBox need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            System.Windows.Forms.DialogResult whatDidTheyClick = System.Windows.Forms.MessageBox.Show("Are you sure you want to uninstall PwdDoubleCheck.  Press 'OK' to uninstall or press 'No' to cancel. \r\n\r\nDo you wish to uninstall?", "Uninstall PwdDoubleCheck...", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation, System.Windows.Forms.MessageBoxDefaultButton.Button2);
            // Only an explicit No cancels. The prompt text mentions 'OK' but the buttons are Yes/No,
            // and Button2 makes No the default.
            if (whatDidTheyClick == System.Windows.Forms.DialogResult.No)
            {
                return;
            }

            // Any exception from the lookup or from Kill is recorded and cleared at once, so
            // execution goes on to MsiExec.
            try
            {
                var runningProcesses = Process.GetProcessesByName("PwdDoubleCheck");
                foreach (var runningProcess in runningProcesses)
                {
                    // A false TextCompare argument makes this a binary, case-sensitive comparison,
                    // so only an exact name match is killed.
                    if (Operators.CompareString(runningProcess.ProcessName, "PwdDoubleCheck", false) == 0)
                    {
                        runningProcess.Kill();
                    }
                }

            }
            catch (Exception exception)
            {
                ProjectData.SetProjectError(exception);
                ProjectData.ClearProjectError();
            }

            Process localProcess = new Process();
            var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);

            localProcess.StartInfo.FileName = "cmd.exe";
            // cmd changes to the system folder first so that MsiExec.exe is found there, and /C
            // makes cmd end after the chain; && runs each step only if the one before it
            // succeeded.
            localProcess.StartInfo.Arguments = "/C cd \"" + systemFolder + "\" && MsiExec.exe /I{AA3EA5B7-2873-4E38-A957-4A222E1DDB18} && exit";
            localProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            localProcess.StartInfo.CreateNoWindow = true;
            localProcess.Start();
            // With no timeout, this blocks until cmd and the commands it ran have ended.
            localProcess.WaitForExit(); 
            if (localProcess.HasExited == false)
            {
                localProcess.Kill();
            }
            localProcess.Close();

        }
    }
}
