/*
 * Code-behind for the repair window. On opening, it runs the registry, file and worker-process
 * checks into one Logger and shows that log. The repair button runs the registry and file fixes
 * into a fresh Logger and replaces the shown text with that log.
 */
using System.Windows;
using PelnoNor.Utils;
using TrayManager;

namespace PelnoNor
{
    /// <summary>
    /// Shows what InstallCheck finds, and repairs the registry and the old files for an
    /// administrator.
    /// </summary>
    public partial class RepairInstallation
    {
        public RepairInstallation()
        {
            InitializeComponent();

            var logger = new Logger();
            var installCheck = new InstallCheck(logger);
            installCheck.CheckRegistry();
            installCheck.CheckFiles();
            installCheck.CheckW3WpProcesses();
            TxtLog.Text = logger.ToString();
        }

        private void BtnRepair_Click(object sender, RoutedEventArgs e)
        {
            // Without administrator rights nothing is changed, and the log from the checks stays
            // shown.
            if (!WindowsApi.IsUserAdministrator())
            {
                MessageBox.Show("You must run the PelnoNor as Administrator to be able to apply the changes needed.", "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var logger = new Logger();
            var installRepair = new InstallRepair(logger);
            installRepair.FixRegistry();
            installRepair.FixFiles();
            TxtLog.Text = logger.ToString();
        }
    }
}
