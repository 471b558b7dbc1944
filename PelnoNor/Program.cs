/*
 * Starts the tray application only when SingleInstance.Start succeeds. It runs the application
 * context on an STA thread and shows any exception from the message loop in an error box.
 */
using System;
using System.Windows.Forms;
using PelnoNor.Properties;
using TrayManager;

namespace PelnoNor
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            if (!SingleInstance.Start())
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new CustomApplicationContext());
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.ToString(), Resources.Program_Main_Program_Terminated_Unexpectedly, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Reached after both a normal exit and a caught exception, so the instance is always
            // released.
            SingleInstance.Stop();
        }
    }
}
