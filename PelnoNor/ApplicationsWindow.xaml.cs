/*
 * Lists the IIS worker processes on this machine and shows, for the one selected, agent and
 * profiler status plus the last harvest time read from its log. From there it can repair the
 * install, open the log or app page, or upload a support zip. GetProcessesForDisplay wraps
 * FindProcesses' results in decorators carrying the check and cross images; the constructor and
 * Refresh both rebuild the list from it. Every button handler reads the decorator in
 * ListApplications.SelectedValue. The upload path zips data to the temp folder, gets a presigned
 * URL for the license key and ticket, then hands off to a progress window, sending telemetry
 * events along the way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Web.Administration;
using PelnoNor.Models;
using PelnoNor.Utils;
using Microsoft.Win32;
using Ionic.Zip;
using Newtonsoft.Json;
using NewRelic.SupportCollator.Client;

namespace PelnoNor
{
    public partial class ApplicationsWindow
    {
        /// <summary>
        /// Receives a JSON body with the license key and ticket; the reply is read either as a
        /// PreSignedURL or, when its url is null, as an ErrorResponse.
        /// </summary>
        private const string SupportInfoUploaderEndpoint = "https://supportinfouploader.apm-vendor.example";

        public ApplicationsWindow()
        {
            InitializeComponent();
            // These checks fail at construction with the element's name if InitializeComponent
            // left the field unset, instead of failing later inside an event handler.
            if (ListApplications == null)
            {
                throw new NullReferenceException("ListApplications");
            }
            if (TxtNotInstalled == null)
            {
                throw new NullReferenceException("TxtNotInstalled");
            }
            ListApplications.SelectionChanged += listApplications_SelectionChanged;
            TxtNotInstalled.MouseLeftButtonDown += TxtNotInstalled_MouseLeftButtonDown;
            // The initial list is built here, so IIS checks and their message boxes run before the
            // window is shown; an empty list results if IIS is missing, stopped or unreadable.
            ListApplications.DataContext = new ObservableCollection<W3WorkerProcessDecorator>(GetProcessesForDisplay());
            // Starts in the no-selection layout: details canvas hidden and blank-slate or
            // not-installed text shown.
            ToggleFormControls(false);
        }

        /// <summary>
        /// Hides the repair button and issue text on every call; only the selection handler shows
        /// them again, and only after it has called this with true. When the agent is not
        /// installed, the not-installed text replaces the blank-slate text whatever isAppSelected
        /// is, while CanvasRight still follows isAppSelected.
        /// </summary>
        private void ToggleFormControls(Boolean isAppSelected)
        {
            if (BtnInstallRepair == null)
            {
                throw new NullReferenceException("BtnInstallRepair");
            }
            if (TxtIssue == null)
            {
                throw new NullReferenceException("TxtIssue");
            }
            if (CanvasRight == null)
            {
                throw new NullReferenceException("CanvasRight");
            }
            if (TxtRightBlankSlate == null)
            {
                throw new NullReferenceException("TxtRightBlankSlate");
            }
            if (TxtNotInstalled == null)
            {
                throw new NullReferenceException("TxtNotInstalled");
            }

            BtnInstallRepair.Visibility = Visibility.Hidden;
            TxtIssue.Visibility = Visibility.Hidden;
            if (isAppSelected)
            {
                CanvasRight.Visibility = Visibility.Visible;
                TxtRightBlankSlate.Visibility = Visibility.Hidden;
            }
            else
            {
                CanvasRight.Visibility = Visibility.Hidden;
                TxtRightBlankSlate.Visibility = Visibility.Visible;
            }
            
            if (!CurrentTrayInstance.NewRelicAgentIsInstalled)
            {
                TxtRightBlankSlate.Visibility = Visibility.Hidden;
                TxtNotInstalled.Visibility = Visibility.Visible;
            }
            else
            {
                TxtNotInstalled.Visibility = Visibility.Hidden;
            }


        }

        /// <summary>
        /// Machine-wide application data folder, passed as the base folder to LogFile together with
        /// a process's app domain name to locate that app's log.
        /// </summary>
        private static string ApplicationDataPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); }
        }

        /// <summary>
        /// Fills the details only when the sender is a ListBox with a selection and the agent is
        /// installed; anything else resets to the no-selection layout. The decorator is taken from
        /// ListApplications, not from the sender. An ArgumentException gets a warning asking the
        /// user to refresh; any other exception is shown as an error.
        /// </summary>
        private void listApplications_SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                var list = sender as ListBox;
                if (list != null && list.SelectedValue != null && CurrentTrayInstance.NewRelicAgentIsInstalled)
                {
                    var selectedProcess = (W3WorkerProcessDecorator)ListApplications.SelectedValue;

                    // Called before the labels are filled so the repair controls start hidden;
                    // they are shown again further down when InstallNeedsRepair is set.
                    ToggleFormControls(true);
                    LblProcess.Text = selectedProcess.ProcessDescription;

                    LblApplicationName.Text = selectedProcess.ProcessName;

                    LblAgentStatus.Text = selectedProcess.AgentAssemblyStatusText;
                    ImgAgentStatus.Source = selectedProcess.AgentAssemblyStatusImage;

                    LblProfilerStatus.Text = selectedProcess.ProfilerAssemblyStatusText;
                    ImgProfilerStatus.Source = selectedProcess.ProfilerAssemblyStatusImage;

                    LblCorProfilerInstalledStatus.Text = selectedProcess.CorProfilerInstalledStatusText;
                    ImgCorProfilerInstalledStatus.Source = selectedProcess.CorProfilerInstalledStatusImage;

                    LblCorProfilerEnabledStatus.Text = selectedProcess.CorProfilerEnabledStatusText;
                    ImgCorProfilerEnabledStatus.Source = selectedProcess.CorProfilerEnabledStatusImage;

                    var logParser = new LogParser(new LogFile(ApplicationDataPath, selectedProcess.AppDomainName));
                    var lastHarvest = logParser.FindLastHarvest();
                    // A null or empty result means no harvest was found in the log, so the cross
                    // image and a hint about likely causes are shown; otherwise the string is
                    // displayed as returned.
                    if (string.IsNullOrEmpty(lastHarvest))
                    {
                        LblLastHarvestStatus.Text = "New Relic has not sent data.";
                        LblLastHarvestStatusError.Text = "(Usual causes: NewRelic.AgentEnabled=false in the Web.Config or no traffic is currently going to the site)";
                        ImgLastHarvestStatus.Source = selectedProcess.Uncheck;
                    }
                    else
                    {
                        LblLastHarvestStatus.Text = $"New Relic last sent data on {lastHarvest}";
                        LblLastHarvestStatusError.Text = string.Empty;
                        ImgLastHarvestStatus.Source = selectedProcess.Check;
                    }

                    if (selectedProcess.InstallNeedsRepair)
                    {
                        BtnInstallRepair.Visibility = Visibility.Visible;
                        TxtIssue.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    ToggleFormControls(false);
                }
            }
            catch (ArgumentException ae)
            {
                MessageBox.Show(ae.Message + " Please click \"Refresh data\" to load the current processes.", "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the whole collection, so IIS is probed again and the selection is lost.
            ListApplications.DataContext =
                new ObservableCollection<W3WorkerProcessDecorator>(GetProcessesForDisplay());
        }

        private void btnViewInNewRelic_Click(object sender, RoutedEventArgs e)
        {
            var selectedProcess = (W3WorkerProcessDecorator)ListApplications.SelectedValue;
            var logParser = new LogParser(new LogFile(ApplicationDataPath, selectedProcess.AppDomainName));
            // The app URI comes from the selected app's log; when none is found the click does
            // nothing.
            var appUri = logParser.FindAppUri();

            if (string.IsNullOrEmpty(appUri))
            {
                return;
            }

            // Parsed as absolute and opened only if its host passes IsValidNewRelicDomain;
            // Process.Start with a URL opens it in the default handler.
            var uri = new Uri(appUri, UriKind.Absolute);
            if (!IsValidNewRelicDomain(uri)) {
                MessageBox.Show("Application Url found in log is not valid.", "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Process.Start(appUri);
        }

        private void btnShowLogFile_Click(object sender, RoutedEventArgs e)
        {
            var selectedProcess = (W3WorkerProcessDecorator)ListApplications.SelectedValue;
            var localLog = new LogFile(ApplicationDataPath, selectedProcess.AppDomainName);

            // Opens the log file itself if it exists, falls back to its folder, and reports the
            // folder path when neither exists.
            if (File.Exists(localLog.Path))
            {
                Process.Start(localLog.Path);
            }
            else if (Directory.Exists(localLog.Folder))
            {
                Process.Start(localLog.Folder);
            }
            else
            {
                MessageBox.Show($"Unable to locate log folder at {localLog.Folder}");
            }
        }

        private void BtnSendLogs_Click(object sender, RoutedEventArgs e)
        {
            var zipFilePath = "";
            try
            {
                // Gathering client machine support data
                var timestampForFileName = DateTime.UtcNow.ToString("MMddyyyy_HHmmss");
                // Name built from the UTC time as month, day, four-digit year, then hours, minutes
                // and seconds, so repeated clicks at least a second apart give distinct files in
                // the temp folder.
                var zipFileName = "nr_support_" + timestampForFileName + ".zip";
                var zipFileDir = Path.GetTempPath();
                zipFilePath = Path.Combine(zipFileDir, zipFileName);

                ZipSupportInfoAndFiles.ZipAndSaveStatic(zipFilePath);

                // prep for dictionary send
                var floats = new Dictionary<string, float>();
                // The zip size in bytes is sent as a float metric; the same dictionary is cleared
                // and refilled later so each event carries the current size.
                floats.Add("Size of zip", new FileInfo(zipFilePath).Length);
                SendDictionaryToInsights("Initial button click", new Dictionary<string, string>(), floats);

                // open review window
                var reviewWindow = new ReviewZipDialog();
                var res = reviewWindow.ShowDialog();
                // someone wants to see the file
                while (res == System.Windows.Forms.DialogResult.Yes)
                {
                    Process.Start("explorer.exe", zipFilePath);
                    res = reviewWindow.ShowDialog();
                }

                if (res == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        floats.Clear();
                        floats.Add("Size of zip", new FileInfo(zipFilePath).Length);
                        SendDictionaryToInsights("Decide to upload after reviewing", new Dictionary<string, string>(), floats);

                        // ask for ticket number
                        var msg = "Enter your support ticket number. If you do not have a support ticket number, please contact us at support@apm-vendor.example.";
                        var title = "Support Ticket";
                        // InputBox returns an empty string on Cancel or blank input; -1 for both
                        // positions keeps its default placement.
                        var ticketNumber = Microsoft.VisualBasic.Interaction.InputBox(msg, title, "", -1, -1);
                        uint ticketUInt = 0;

                        // Re-prompts until the input is empty or a whole number from 0 to
                        // Int32.MaxValue. For example, "123" is accepted, "-5" fails TryParse, and
                        // "3000000000" parses as a uint but exceeds Int32.MaxValue. An empty
                        // answer ends the loop and skips the upload.
                        while (ticketNumber.Length != 0 && !(UInt32.TryParse(ticketNumber, out ticketUInt) && ticketUInt <= Int32.MaxValue))
                        {
                            MessageBox.Show("Please enter a valid Support ticket number.");
                            ticketNumber = Microsoft.VisualBasic.Interaction.InputBox(msg, title, "", -1, -1);
                        }

                        if (ticketNumber.Length != 0)
                        {

                            SendDictionaryToInsights("Valid license key acquired", new Dictionary<string, string>(), floats);

                            // Retrieve license key
                            var licenseKey = ConfigParser.GetLicenseKey();

                            // Contact server
                            var uploadUrl = new Uri(SupportInfoUploaderEndpoint);
                            var licenseKeyAndTicket = new LicenseKeyAndTicket();
                            licenseKeyAndTicket.key = licenseKey;
                            licenseKeyAndTicket.ticket = ticketUInt;
                            // Serializes to an object whose keys are the field names, key and
                            // ticket.
                            var postData = JsonConvert.SerializeObject(licenseKeyAndTicket);

                            // ContactServer turns network and HTTP failures into a JSON string
                            // instead of throwing, so the same text is parsed first as a URL reply
                            // and, if url is null, again as an error reply.
                            var presignedUrlResult = ContactServer(uploadUrl, postData);
                            var presignedUrlData = JsonConvert.DeserializeObject<PreSignedURL>(presignedUrlResult);

                            // Failure to get presigned Url
                            if (presignedUrlData.url == null)
                            {
                                SendDictionaryToInsights("Error getting pre-signed URL", new Dictionary<string, string>(), floats);
                                var presignedError = JsonConvert.DeserializeObject<ErrorResponse>(presignedUrlResult);
                                // The server's message and stack trace are written into the zip as
                                // the upload error.
                                HandleError(zipFilePath, (presignedError.message + "\r\n" + presignedError.stackTrace), zipFileDir);
                            }
                            else
                            {
                                var urlAsDict = new Dictionary<string, string>();
                                urlAsDict.Add("Pre-signed URL", presignedUrlData.url);
                                SendDictionaryToInsights("Pre-signed URL returned", new Dictionary<string, string>(), floats);

                                // Upload file
                                var progressWindow = new UploadProgressBar(presignedUrlData.url, zipFilePath);
                                try
                                {
                                    SendDictionaryToInsights("File upload started", urlAsDict, floats);
                                    progressWindow.Show();
                                }
                                catch (WebException webEx)
                                {
                                    SendDictionaryToInsights("Error uploading file", urlAsDict, floats);
                                    if (webEx.Response != null)
                                    {
                                        // When the server answered, its response body is used as
                                        // the error text; otherwise the exception message and
                                        // stack trace are used.
                                        HandleError(zipFilePath, ReadResponse(webEx.Response), zipFileDir);
                                    }
                                    else
                                    {
                                        HandleError(zipFilePath, (webEx.Message + "\r\n" + webEx.StackTrace), zipFileDir);
                                    }
                                }
                                catch (Exception uploadEx)
                                {
                                    SendDictionaryToInsights("Error uploading file", urlAsDict, floats);
                                    HandleError(zipFilePath, (uploadEx.Message + "\r\n" + uploadEx.StackTrace), zipFileDir);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Handles failures anywhere from the ticket prompt through the presigned
                        // URL request, recording them in the zip and showing the upload-failure
                        // message.
                        SendDictionaryToInsights("Error uploading file", new Dictionary<string, string>(), floats);
                        HandleError(zipFilePath, (ex.Message + "\r\n" + ex.StackTrace), zipFileDir);
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers zip creation and the review dialog; here the error is only shown, because
                // the zip may not exist to record it in.
                var errorMsg = ex.Message + "\r\n" + ex.StackTrace;
                var title = "Failure gathering support data.";
                MessageBox.Show(errorMsg, title);
            }
        }

        public void HandleError(String zipFilePath, String errorMessage, String zipFileDir)
        {
            // The error text is added to the zip first, so the folder opened and the path in the
            // message both refer to a zip that already contains Upload_Error.txt.
            AddUploadErrorToZip(zipFilePath, errorMessage);
            Process.Start("explorer.exe", zipFileDir);
            ShowUploadError(zipFilePath);
        }

        /// <summary>
        /// Posts the payload with UploadString and returns the body on success. A WebException
        /// without an HTTP response, or with a blank body, becomes a serialized ErrorResponse; a
        /// non-blank error body is returned as-is. Exceptions other than WebException propagate to
        /// the caller.
        /// </summary>
        private string ContactServer(Uri endpoint, string payload)
        {
            var client = new WebClient();
            try
            {
                return client.UploadString(endpoint, payload);
            }
            catch (WebException webEx)
            {
                var resp = webEx.Response as HttpWebResponse;
                if (resp == null)
                {
                    return JsonConvert.SerializeObject(new ErrorResponse { message = webEx.Message, stackTrace = webEx.StackTrace });
                }
                else
                {
                    var respContent = ReadResponse(resp);
                    if (string.IsNullOrWhiteSpace(respContent))
                    {
                        return JsonConvert.SerializeObject(new ErrorResponse { message = webEx.Message, stackTrace = webEx.StackTrace });
                    }
                    else
                    {
                        return respContent;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the body of a server response and closes it.
        /// </summary>
        private static string ReadResponse(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Request body for the uploader endpoint; Json.NET uses the public field names as JSON
        /// keys.
        /// </summary>
        public class LicenseKeyAndTicket
        {
            public string key;
            public uint ticket;
        }

        /// <summary>
        /// Reply with the upload URL; url stays null when the reply has no such key, which the
        /// caller treats as failure.
        /// </summary>
        public class PreSignedURL
        {
            public string url;
        }

        /// <summary>
        /// Error shape shared by the server's error replies and the ones ContactServer builds
        /// locally.
        /// </summary>
        public class ErrorResponse
        {
            public string message;
            public string stackTrace;
        }

        /// <summary>
        /// Posts a JSON event array with the insert-key and content-type headers set; any exception
        /// goes to the caller, which ignores it.
        /// </summary>
        private static void SendJsonToInsights(string jsonToSend)
        {
            var httpClient = new WebClient();
            httpClient.Headers["X-Insert-Key"] = "YOUR_INSERT_KEY";
            httpClient.Headers["Content-Type"] = "application/json";

            var insightsUrl = new Uri("https://insights-collector.apm-vendor.example/v1/accounts/YOUR_ACCOUNT_ID/events");
            httpClient.UploadString(insightsUrl, WebRequestMethods.Http.Post, jsonToSend);
        }

        internal static void SendDictionaryToInsights(string eventType, Dictionary<string, string> stringsToSend, Dictionary<string, float> floatsToSend)
        {
            // Any failure here, including a duplicate key when the same name appears in both
            // dictionaries or a caller passes "eventType", drops the event silently so telemetry
            // never interrupts the upload flow.
            try
            {
                // "eventType" goes into the dictionary that is sent, not the caller's, so the same
                // dictionary can be passed to several events.
                var stringsDict = new Dictionary<string, object>();
                stringsDict.Add("eventType", eventType);
                foreach (var pair in stringsToSend)
                {
                    stringsDict.Add(pair.Key, pair.Value);
                }

                foreach (var pair in floatsToSend)
                {
                    stringsDict.Add(pair.Key, pair.Value);
                }

                // Sent as a one-element array. For example, "Initial button click" with a zip of
                // 2048 bytes gives [{"eventType":"Initial button click","Size of zip":2048.0}].
                var jsonToSend = JsonConvert.SerializeObject(new List<Dictionary<string, object>> { stringsDict });

                SendJsonToInsights(jsonToSend);
            }
            catch (Exception)
            {
            }
        }

        private void ShowUploadError(string zipFilePath)
        {
            var errorMsg = $"There was an error uploading support data. Please attach the file at {zipFilePath} to your support ticket.";
            var title = "Upload failure.";
            MessageBox.Show(errorMsg, title);
        }

        private void AddUploadErrorToZip(String zipFilePath, String errorMessage)
        {
            // Opens the existing zip, adds the error text as Upload_Error.txt, and saves it back
            // over the same path.
            using (ZipFile zip = Ionic.Zip.ZipFile.Read(zipFilePath))
            {
                zip.AddEntry("Upload_Error.txt", errorMessage);
                zip.Save(zipFilePath);
            }
        }

        private void BtnInstallRepair_Click(object sender, RoutedEventArgs e)
        {
            RepairInstallation();
        }

        private void TxtNotInstalled_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the agent download page in the default handler when the not-installed text is
            // clicked.
            Process.Start("http://download.apm-vendor.example/dot_net_agent/release/");
        }


        private IEnumerable<W3WorkerProcessDecorator> GetProcessesForDisplay()
        {
            // Looked up once per call and shared by every decorator; FindResource throws if a key
            // is missing, and "as" gives null if the resource is not an ImageSource.
            var checkmark = FindResource("Checkmark") as ImageSource;
            var xmark = FindResource("Xmark") as ImageSource;

            // Select is deferred; callers wrap the result in an ObservableCollection, which
            // enumerates it at once.
            return
                FindProcesses()
                    .Select(p => new W3WorkerProcessDecorator(p, checkmark, xmark))
                ;
        }

        /// <summary>
        /// Returns an empty list whenever IIS is not installed, is not running, or probing fails,
        /// after showing a matching message box. UnauthorizedAccessException is let through by
        /// IsIisRunning so that it reaches the administrator message here.
        /// </summary>
        private static IEnumerable<W3WorkerProcess> FindProcesses()
        {
            var workerProcesses = new List<W3WorkerProcess>();
            try
            {
                if (TrayManager.WindowsApi.IsIisInstalled())
                {
                    if (IsIisRunning())
                    {
                        workerProcesses = W3WorkerProcessManager.GetW3WorkerProcesses(W3WorkerProcessProvider.Default);
                    }
                    else
                    {
                        MessageBox.Show("It appears that IIS is currently in a stopped state. Please restart the service and try running the PelnoNor again.", "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    MessageBox.Show("It appears that IIS has not been installed on this machine.  Currently the PelnoNor only looks for IIS Worker Processes.", "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (COMException ce)
            {
                MessageBox.Show($"An unhandled exception has been thrown: {ce}", "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show("You must run the PelnoNor as Administrator to be able to check the Status of your processes being instrumented by New Relic.", "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return workerProcesses;
        }

        /// <summary>
        /// Runs only for an administrator, fixing the registry before the files, and reports either
        /// result or any exception in a message box.
        /// </summary>
        private static void RepairInstallation()
        {
            try
            {
                if (TrayManager.WindowsApi.IsUserAdministrator())
                {
                    var installRepair = new InstallRepair(new Logger());
                    installRepair.FixRegistry();
                    installRepair.FixFiles();

                    MessageBox.Show("The repair ran successfully.  Please issue an IIS Reset or recycle your application pool to reload the environment. Once done, send traffic to your application and click Refresh data.", "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Information);

                }
                else
                {
                    MessageBox.Show("You must run the PelnoNor as Administrator to be able to apply the changes needed.", "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "PelnoNor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static bool IsIisGreaterThan7Running()
        {
            // With IIS 7 or later, IIS counts as running when at least one non-null application
            // pool is Started or Starting; a null or empty pool collection counts as stopped.
            using (var serverManager = new ServerManager())
            {
                var appPools = serverManager.ApplicationPools;

                if (appPools == null)
                {
                    return false;
                }

                var pools = appPools.Where(pool => pool != null).Select(pool => pool.State);

                return pools.Any(state => state == ObjectState.Started || state == ObjectState.Starting);
            }
        }

        private static bool IsIisLessThan7Running()
        {
            // For older IIS, only the W3SVC service state matters; a missing service throws when
            // Status is read, which IsIisRunning turns into false.
            var serviceController = new ServiceController("W3SVC");

            return serviceController.Status == ServiceControllerStatus.Running;
        }

        /// <summary>
        /// Any error while probing, such as no ServerManager, counts as not running. Missing rights
        /// are passed on, so the caller asks for administrator rights.
        /// </summary>
        private static bool IsIisRunning()
        {
            try
            {
                return TrayManager.WindowsApi.IsIis7OrGreater() ? IsIisGreaterThan7Running() : IsIisLessThan7Running();
            }
            catch (Exception ex) when (!(ex is UnauthorizedAccessException))
            {
                return false;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs eventArgs)
        {
            // Detaches the two handlers added in the constructor and clears the list's ItemsSource
            // binding.
            ListApplications.SelectionChanged -= listApplications_SelectionChanged;
            TxtNotInstalled.MouseLeftButtonDown -= TxtNotInstalled_MouseLeftButtonDown;
            BindingOperations.ClearBinding(ListApplications, ItemsControl.ItemsSourceProperty);

        }

        // This function returns true if the server in the URI belongs to the expected vendor domain.
        // This is intentionally strict.
        private bool IsValidNewRelicDomain(Uri uri) {
            if (uri == null) {
                return false;
            }

            // Only the last two host labels are compared, case-insensitively. For example, host
            // "a.b.c" splits into three parts and gives "b.c"; a single-label host such as
            // "localhost" returns false.
            var parts = uri.Host.Split('.');
            if (parts.Length <= 1) {
                return false;
            }
            var length = parts.Length;
            var partialDomain = parts[length - 2] + "." + parts[length - 1];
            return string.Compare(partialDomain, "apm-vendor.example", true, System.Globalization.CultureInfo.InvariantCulture) == 0;
        }
    }
}
