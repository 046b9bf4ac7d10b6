using System;
using System.Windows.Forms;

namespace Spectrum_Update
{
    static class Program
    {
        static frmUpdate UpdateWindow;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Check ProcessName, if found any process, and if this process is our, kill it!
            System.Diagnostics.Process curProcess = System.Diagnostics.Process.GetCurrentProcess();
            curProcess.Exited += new EventHandler(curProcess_Exited);
            System.Diagnostics.Process[] procList = System.Diagnostics.Process.GetProcesses();
            foreach (System.Diagnostics.Process proc in procList)
            {
                // A process that ends during the scan, or that can't be read or ended (another
                // user's, or an elevated one), is passed over.
                try
                {
                    if (proc.ProcessName == curProcess.ProcessName)
                    {
                        // Processes are matched by full executable path, so a copy with the same name
                        // run from another folder keeps running.
                        if (proc.MainModule.FileName == curProcess.MainModule.FileName)
                            if (proc.Id != curProcess.Id)
                            {
                                // Every older copy is killed before the window opens, so only this
                                // instance shows the update window.
                                proc.Kill();
                            }
                    }            
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                UpdateWindow = new frmUpdate();
                UpdateWindow.FormClosed +=new FormClosedEventHandler(UpdateWindow_FormClosed);
                Application.Run(UpdateWindow);
            }
            catch (Exception error)
            {
                // Startup errors are shown in full, including the stack trace, instead of ending
                // the process silently.
                MessageBox.Show(error.ToString());
            }
        }

        static void curProcess_Exited(object sender, EventArgs e)
        {
        }

        static void UpdateWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            HideNotify();
        }

        static void HideNotify()
        {
            // Setting Visible to false before the process ends takes the tray icon off the taskbar
            // notification area right away. Otherwise it can stay there until the mouse passes
            // over it.
            UpdateWindow.SpectrumTrayIcon.Visible = false;
        }
    }

}
