using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using PelnoNor.Utils;
using TrayManager;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Uri = System.Uri;

namespace PelnoNor
{
    public class CustomApplicationContext : ApplicationContext
    {
        private IContainer components;

        private NotifyIcon _pelnoNor;
        private Window _applicationsForm;
        private Window _repairForm;
        private Form _aboutForm;
        /// <summary>
        /// Static so every instance sees the first one built, which is what prevents a second tray
        /// icon in this process.
        /// </summary>
        private static CustomApplicationContext _currentContext;

        public NotifyIcon NewRelicSysTrayIcon { get { return _pelnoNor; } }
        /// <summary>
        /// Instance property over a static field: any instance returns the first context created,
        /// not necessarily itself.
        /// </summary>
        public CustomApplicationContext CurrentContext { get { return _currentContext; } }

        public CustomApplicationContext()
        {
            // There is an issue within windows where we can still
            // spawn multiple NotifyIcons within the system tray.

            // We need to do a double check before we create the NotifyIcon.

            if (_currentContext == null)
            {
                // Only the first instance builds the tray icon; any later instance keeps null
                // fields, and its NewRelicSysTrayIcon returns null.
                InitializeContext();

                // Save our current context into the our context.

                _currentContext = this;
            }
        }

        private void InitializeContext()
        {
            components = new Container();
            _pelnoNor = new NotifyIcon(components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = GetNewRelicIconFromResource(),
                Text = Properties.Resources.CustomApplicationContext_InitializeContext_New_Relic_Windows_Agent_Tool,
                Visible = true
            };

            // Hooked before the installation check so the menu works even while the balloon tip is
            // showing.
            _pelnoNor.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
            _pelnoNor.DoubleClick += PelnoNor_DoubleClick;
            _pelnoNor.MouseUp += PelnoNor_MouseUp;

            // Check if the New Relic .NET agent is installed.

            CheckNewRelicInstallation();
        }

        private void ContextMenuStrip_Opening(object sender, CancelEventArgs eventArgs)
        {
            if (sender == null)
                throw new ArgumentNullException("sender");

            if (eventArgs == null)
                throw new ArgumentNullException("eventArgs");

            var contextMenuStrip = _pelnoNor.ContextMenuStrip;
            if (contextMenuStrip == null)
            {
                // Cancelling here stops an empty menu from being shown instead of failing.
                eventArgs.Cancel = true;
                return;
            }

            eventArgs.Cancel = false;
            // The menu is rebuilt from scratch on every opening, so items must be cleared first or
            // each right-click would append a duplicate set.
            contextMenuStrip.Items.Clear();

            contextMenuStrip.Items.Add(new ToolStripSeparator());
            contextMenuStrip.Items.Add(BuildToolStripMenuItem("Monitored Applications", ShowApplicationsForm_Click));
            contextMenuStrip.Items.Add(new ToolStripSeparator());

            contextMenuStrip.Items.Add("&Tools");
            // Index 3 is the "&Tools" item just added after the three items above; Add(string)
            // creates a ToolStripMenuItem, so reordering or inserting earlier items breaks this
            // lookup and silently drops the repair entry.
            var toolsMenuItem = contextMenuStrip.Items[3] as ToolStripMenuItem;
            if (toolsMenuItem != null)
            {
                toolsMenuItem.DropDownItems.Add(BuildToolStripMenuItem("Repair installation", ShowRepairForm_Click));
            }

            contextMenuStrip.Items.Add(new ToolStripSeparator());
            contextMenuStrip.Items.Add(BuildToolStripMenuItem("About", ShowAboutItem_Click));
            contextMenuStrip.Items.Add(new ToolStripSeparator());
            contextMenuStrip.Items.Add(BuildToolStripMenuItem("Exit", ExitItem_Click));
        }

        private void PelnoNor_DoubleClick(object sender, EventArgs e)
        {
            // Double-click the system tray icon

            ShowApplicationsForm();
        }

        private void PelnoNor_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Force a right-click and show the context menu by using a little reflection hackery
                typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_pelnoNor, null);
            }
        }

        private void ShowApplicationsForm_Click(object sender, EventArgs e)
        {
            // Only show the form if the user is running as a administrator.

            if (WindowsApi.IsUserAdministrator())
            {
                // The double-click path calls ShowApplicationsForm directly, so only this menu
                // path enforces the administrator check.
                ShowApplicationsForm();
            }
            else
            {
                MessageBox.Show("You must run the PelnoNor as Administrator.",
                                "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void ApplicationForm_Closed(object sender, EventArgs e)
        {
            // Cleared on close so the next request builds a new window; Activate on a closed WPF
            // window would throw.
            _applicationsForm = null;
        }

        private void ShowApplicationsForm()
        {
            if (_applicationsForm == null)
            {
                _applicationsForm = new ApplicationsWindow();
                _applicationsForm.Closed += ApplicationForm_Closed;

                // Needed because these WPF windows run modeless on the Windows Forms message loop;
                // without it keyboard input such as Tab and text entry is not routed to them.
                ElementHost.EnableModelessKeyboardInterop(_applicationsForm);
                _applicationsForm.Show();
            }
            else
            {
                _applicationsForm.Activate();
            }
        }

        private void ShowRepairForm_Click(object sender, EventArgs e)
        {
            ShowRepairForm();
        }

        private void RepairForm_Closed(object sender, EventArgs e)
        {
            _repairForm = null;
        }

        private void ShowRepairForm()
        {
            if (_repairForm == null)
            {
                // RepairInstallation is held as a Window, so it gets the same single-instance and
                // keyboard-interop handling as the applications window.
                _repairForm = new RepairInstallation();
                _repairForm.Closed += RepairForm_Closed;
                ElementHost.EnableModelessKeyboardInterop(_repairForm);
                _repairForm.Show();
            }
            else
            {
                _repairForm.Activate();
            }
        }

        private void ShowAboutItem_Click(object sender, EventArgs e)
        {
            ShowAboutForm();
        }

        private void AboutForm_Closed(object sender, EventArgs e)
        {
            _aboutForm = null;
        }

        private void ShowAboutForm()
        {
            if (_aboutForm == null)
            {
                // A Windows Forms form needs no keyboard interop, unlike the WPF windows.
                _aboutForm = new About();
                _aboutForm.Closed += AboutForm_Closed;
                _aboutForm.Show();
            }
            else
            {
                _aboutForm.Activate();
            }
        }

        private void ExitItem_Click(object sender, EventArgs e)
        {
            // User has chosen to close the application.

            ExitThread();
        }

        /// <summary>
        /// Falls back to the system application icon on any failure, so the result is never null.
        /// </summary>
        public static Icon GetNewRelicIconFromResource()
        {
            Icon notifyIcon = null;

            try
            {
                var resourceUri = new Uri("/PelnoNor;component/Assets/newrelic.ico", UriKind.Relative);
                // Application.GetResourceStream relies on the pack URI scheme, which WPF
                // registers; it returns null when the resource is missing, and the Stream access
                // then lands in the catch below.
                using (Stream resourceStream = Application.GetResourceStream(resourceUri).Stream)
                {
                    notifyIcon = new Icon(resourceStream);
                }
            }
            catch (Exception)
            {
                // If we fail to find the internal resource, use
                // the default application icon instead.

                notifyIcon = SystemIcons.Application;
            }

            return notifyIcon;
        }

        private void CheckNewRelicInstallation()
        {
            if (InstallCheck.IsNewRelicInstalled())
            {
                // Timeout is in milliseconds, 5000 being five seconds, although Windows may show
                // the tip for a different length of time.
                _pelnoNor.ShowBalloonTip(5000, "PelnoNor",
                                                      "The .NET agent is installed.", ToolTipIcon.Info);
            }
            else
            {
                _pelnoNor.ShowBalloonTip(5000, "PelnoNor",
                                                      "The .NET agent is not installed.  Please download the latest version from: http://download.newrelic.com/dot_net_agent/release/ ",
                                                      ToolTipIcon.Warning);
            }
        }

        static ToolStripMenuItem BuildToolStripMenuItem(string displayText, EventHandler eventHandler)
        {
            var toolStripMenuItem = new ToolStripMenuItem(displayText);
            if (eventHandler != null)
            {
                toolStripMenuItem.Click += eventHandler;
            }
            // No image is set, so items render with text only; the tooltip repeats the text.
            toolStripMenuItem.Image = null;
            toolStripMenuItem.ToolTipText = displayText;

            return toolStripMenuItem;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) components.Dispose();
                // The WPF windows are not IDisposable, so only the Windows Forms about form is
                // disposed here.
                if (_aboutForm != null) _aboutForm.Dispose();
            }
        }

        /// <summary>
        /// Windows are closed before the icon is hidden and before base.ExitThreadCore ends the
        /// message loop.
        /// </summary>
        protected override void ExitThreadCore()
        {
            // Before we exit the thread, we have to make sure we're
            // not showing the user a form.  This can be bad if we're
            // in the middle of modifying log levels or installing profiler.
            // Additionally, if we don't hide the form, the user will be
            // stuck with a process that won't exit.

            if (_applicationsForm != null) _applicationsForm.Close();
            // Each Close raises that window's Closed handler, which sets its field back to null.
            if (_repairForm != null) _repairForm.Close();
            if (_aboutForm != null) _aboutForm.Close();

            // before we exit the app, we have to make
            // sure that we hide the tray icon.  Otherwise
            // it will still visible until you hover over it
            
            _pelnoNor.Visible = false;

            // Calls the base implementation of ExitThreadCore
            // to finally exit the application

            base.ExitThreadCore();
        }
    }
}
