/*
 * Exercises the support collator end to end against the real registry and file system. TestMachine
 * writes registry keys and files, and small fakes stand in for the special folders, the process
 * list, the certificate stores and the log reader. Each test builds a collator part, runs it, and
 * checks the text or zip it produces. ReadZip turns a finished archive into name-to-text pairs for
 * those checks. Tests that point windir at a temp folder clear it in a finally block, so it cannot
 * leak into later tests even if the call under test throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using NewRelic.SupportCollator.Client;
using NewRelic.SupportCollator.Client.Wrapper.Ionic.Zip;
using NewRelic.SupportCollator.Client.Wrapper.Microsoft.Web.Administration;
using NewRelic.SupportCollator.Client.Wrapper.Microsoft.Win32;
using NewRelic.SupportCollator.Client.Wrapper.System.Diagnostics;
using NewRelic.SupportCollator.Client.Wrapper.System.Environment;
using NewRelic.SupportCollator.Client.Wrapper.System.IO;
using NewRelic.SupportCollator.Client.Wrapper.System.Management;
using NewRelic.SupportCollator.Client.Wrapper.System.Security.Cryptography.X509Certificates;
using SystemWrapper.IO;
using SystemWrapper.Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class SupportCollatorTests
    {
        /// <summary>
        /// Registry paths under HKLM that the collator reads; the tests create and remove keys
        /// under them only through TestMachine.
        /// </summary>
        private const string InetStp = @"SOFTWARE\Microsoft\InetStp";
        private const string Ndp = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
        private const string W3svc = @"SYSTEM\CurrentControlSet\Services\W3SVC";
        private const string Was = @"SYSTEM\CurrentControlSet\Services\WAS";

        /// <summary>
        /// Maps every special folder to a subfolder of the given folder named after the enum value,
        /// so CommonApplicationData becomes &lt;folder&gt;\CommonApplicationData and agent files
        /// stay inside a temp folder.
        /// </summary>
        private class FolderEnvironment : IEnvironmentWrap
        {
            private readonly string _folder;
            public FolderEnvironment(string folder) { _folder = folder; }
            public string GetFolderPath(Environment.SpecialFolder specialFolder) { return Path.Combine(_folder, specialFolder.ToString()); }
        }

        /// <summary>
        /// Process list that the test fills directly; GetProcessesByName filters it by exact name,
        /// so FakeProcess entries match only a w3wp lookup.
        /// </summary>
        private class FakeProcesses : IProcessStatic
        {
            public List<IProcess> Processes = new List<IProcess>();
            public IEnumerable<IProcess> GetProcesses() { return Processes; }
            public IEnumerable<IProcess> GetProcessesByName(string processName) { return Processes.Where(p => p.ProcessName == processName); }
        }

        /// <summary>
        /// Opens files as Windows does while the agent writes its logs: a reader opened by path
        /// does not share writing and is refused.
        /// </summary>
        private class AgentHeldLogs : IStreamReaderStatic
        {
            /// <summary>
            /// Opening by path always fails, so any log text that reaches a report or zip must have
            /// come through the stream overload below, which delegates to the real reader.
            /// </summary>
            public SystemInterface.IO.IStreamReader CreateStreamReader(string path) { throw new IOException("The file is being used by another process."); }
            public SystemInterface.IO.IStreamReader CreateStreamReader(SystemInterface.IO.IStream stream) { return new StreamReaderStatic().CreateStreamReader(stream); }
        }

        /// <summary>
        /// Acts as process, main module and version info at once by returning itself, so every
        /// property the report reads has a fixed value to assert. Setting Exited makes HandleCount
        /// throw, as reading a real process that has ended does.
        /// </summary>
        private class FakeProcess : IProcess, IProcessModule, IFileVersionInfo
        {
            public bool Exited;
            public string ProcessName { get { return "w3wp"; } }
            public IProcessModule MainModule { get { return this; } }
            public IEnumerable<IProcessModule> Modules { get { return new[] { this }; } }
            public int HandleCount { get { return Exited ? throw new InvalidOperationException("Process has exited.") : 321; } }
            public long NonpagedSystemMemorySize64 { get { return 1; } }
            public long PagedMemorySize64 { get { return 2; } }
            public long WorkingSet64 { get { return 3; } }
            public long VirtualMemorySize64 { get { return 4; } }
            public TimeSpan TotalProcessorTime { get { return TimeSpan.FromSeconds(5); } }
            public int Id { get { return 4242; } }
            public string ModuleName { get { return "NewRelic.Profiler.dll"; } }
            public string FileName { get { return @"C:\Agent\NewRelic.Profiler.dll"; } }
            public IFileVersionInfo FileVersionInfo { get { return this; } }
            public string FileVersion { get { return "8.1.2.3"; } }
        }

        /// <summary>
        /// A store holding one certificate, itself; Certificates builds a new single-item list on
        /// each call, and the subject is the only thing the tests vary.
        /// </summary>
        private class FakeStore : ICertificateStore, ICertificate
        {
            public FakeStore(string subject) { Subject = subject; }
            public List<ICertificate> Certificates { get { return new List<ICertificate> { this }; } }
            public string Location { get { return "LocalMachine"; } }
            public string Name { get { return "Root"; } }
            public void Open(OpenFlags flags) { }
            public void Close() { }
            public string Subject { get; private set; }
            public DateTime NotAfter { get { return DateTime.MaxValue; } }
            public DateTime NotBefore { get { return DateTime.MinValue; } }
            public string FriendlyName { get { return "friendly"; } }
        }

        /// <summary>
        /// Writes the VersionString value that IISInfo reads; the config test switches it between
        /// 10.0 and 6.0 to change which config files are listed.
        /// </summary>
        private static void SetIisVersion(TestMachine machine, string version)
        {
            using (var key = machine.Key(InetStp))
            {
                key.SetValue("VersionString", version);
            }
        }

        /// <summary>
        /// Wires a CollectUserInfo from real wrappers except the three the tests control: the
        /// special-folder environment, the process list and the refusing log reader. The same
        /// environment, file wrapper and server manager are handed to ConfigFiles, so both parts
        /// see one machine.
        /// </summary>
        private static CollectUserInfo CollectUserInfo(IEnvironmentWrap environment, IProcessStatic processes)
        {
            var file = new FileWrap();
            var iisInfo = new IISInfo(new RegistryWrap());
            IServerManager serverManager = new ServerManagerWrapIIS6();
            return new CollectUserInfo(new DirectoryWrap(), environment, file, new PathWrap(), new AgentHeldLogs(), processes, new CertificateStoreStatic(), serverManager,
                new ConfigFiles(environment, file, serverManager, iisInfo), iisInfo, new OSInfo(new ManagementSearcher()), new EnvironmentVariables(new RegistryExtended()), new DotNETVersions(new RegistryExtended(), new PathWrap()));
        }

        /// <summary>
        /// Reads every entry fully into a string keyed by the entry's name; ToDictionary throws if
        /// two entries share a name, so a duplicate in the archive fails the test.
        /// </summary>
        private static Dictionary<string, string> ReadZip(string zipPath)
        {
            using (var zip = Ionic.Zip.ZipFile.Read(zipPath))
            {
                return zip.Entries.ToDictionary(entry => entry.FileName, entry =>
                {
                    using (var reader = new StreamReader(entry.OpenReader()))
                    {
                        return reader.ReadToEnd();
                    }
                });
            }
        }

        [Fact]
        public void ZipAndSaveStaticZipsTheLogsTheConfigAndTheReport()
        {
            using (var machine = new TestMachine())
            {
                SetIisVersion(machine, "Version 10.0");
                // Registers the NDP key itself so its whole tree, including the deeper v4\Full key
                // created next, is deleted on dispose.
                machine.Key(Ndp).Dispose();
                using (var key = machine.Key(Ndp + @"\v4\Full")) key.SetValue("Version", "4.8.04084");
                // Stored as a multi-string, the type the environment-variable report reads as a
                // list.
                using (var key = machine.Key(W3svc)) key.SetValue("Environment", new[] { "COR_ENABLE_PROFILING=1", "COR_PROFILER={71DA0A04-7777-4EC6-9643-7D28B46A8A41}" }, RegistryValueKind.MultiString);
                // Written under the real CommonApplicationData agent folder, because the static
                // entry point uses the real environment; the assertions below expect it in the zip
                // by file name alone, without the Logs folder.
                machine.AgentFile(@"Logs/newrelic_agent_test.log", "Metric harvest starting");
                machine.AgentFile("newrelic.config", "<configuration xmlns=\"urn:newrelic-config\"><service licenseKey=\"abc\" /></configuration>");
                // The temp folder stands in for windir: it holds the applicationHost.config whose
                // site points at the folder of the site config, which is how that config reaches
                // the SSL line of the report.
                var windir = machine.TempFolder();
                var site = machine.File(Path.Combine(windir, "site", "newrelic.config"), "<configuration><service ssl=\"false\" /></configuration>");
                machine.File(Path.Combine(windir, "System32", "inetsrv", "config", "applicationHost.config"),
                    "<configuration><system.applicationHost><sites><site name=\"Default\" id=\"1\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"" + Path.GetDirectoryName(site) + "\" /></application></site></sites></system.applicationHost></configuration>");
                Environment.SetEnvironmentVariable("windir", windir);
                var zipPath = Path.Combine(windir, "support.zip");
                try
                {
                    ZipSupportInfoAndFiles.ZipAndSaveStatic(zipPath);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("windir", null);
                }

                var entries = ReadZip(zipPath);
                Assert.Equal("Metric harvest starting", entries["newrelic_agent_test.log"]);
                Assert.Contains("licenseKey=\"abc\"", entries["newrelic.config"]);
                var report = entries["System_Information.txt"];
                Assert.Contains("VersionString\t: Version 10.0", report);
                Assert.Contains("OSArchitecture\t: " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"), report);
                // Line endings are normalized so the check holds whichever newline the report
                // writes.
                Assert.Contains("--.NET Framework Versions Detected--\r\n\r\n4.8.04084", report.Replace(Environment.NewLine, "\r\n"));
                Assert.Contains("COR_PROFILER={71DA0A04-7777-4EC6-9643-7D28B46A8A41}", report);
                Assert.Contains(site + "\t: ssl = False", report);
                // The assertion assumes no w3wp process is running on the test machine, since the
                // real process list is used here.
                Assert.Contains("!!! No W3WP Processes Detected !!!", report);
            }
        }

        [Fact]
        public void ZipKeepsTheNewestLogsWithinTenMegabytesAndTheTailOfALargeLog()
        {
            using (var machine = new TestMachine())
            {
                var environment = new FolderEnvironment(machine.TempFolder());
                var logs = Path.Combine(environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "New Relic", ".NET Agent", "Logs");
                var large = new StringBuilder();
                // Appends numbered lines until the text reaches 1536 KB, half again the 1 MB of
                // every other log, so only a tail of it can be kept.
                for (var line = 0; large.Length < 1536 * 1024; line++) large.AppendLine("line " + line);
                var newest = DateTime.Now;
                File.SetLastWriteTime(machine.File(Path.Combine(logs, "large.log"), large.ToString()), newest);
                // Each 1 MB log is one minute older than the one before: log0 is one minute behind
                // large.log and log9 ten minutes, which makes log9 the oldest.
                for (var i = 0; i < 10; i++)
                {
                    File.SetLastWriteTime(machine.File(Path.Combine(logs, "log" + i + ".log"), new string('x', 1024 * 1024)), newest.AddMinutes(-1 - i));
                }
                var zipPath = Path.Combine(logs, "..", "support.zip");

                // Built with the same environment and refusing reader as the collector, so logs
                // are found under the temp folder and can be read only through streams.
                new ZipSupportInfoAndFiles(new ZipFileStatic(), environment, new FileWrap(), new DirectoryInfoStatic(), new AgentHeldLogs(), CollectUserInfo(environment, new FakeProcesses())).ZipAndSave(zipPath);

                var entries = ReadZip(zipPath);
                // The large log counts as 1 MB, so nine of the ten 1 MB logs fit: the oldest does not.
                Assert.Equal(Enumerable.Range(0, 9).Select(i => "log" + i + ".log"), entries.Keys.Where(name => name.StartsWith("log")).OrderBy(name => name));
                var tail = entries["large.log"];
                // Together these pin the tail to a line start inside the file and to the file's
                // exact end, with the file's beginning dropped.
                Assert.True(tail.Length < 1024 * 1024);
                Assert.StartsWith("line ", tail);
                Assert.DoesNotContain("line 0" + Environment.NewLine, tail);
                Assert.EndsWith(large.ToString().Substring(large.Length - 100), tail);
            }
        }

        [Fact]
        public void CertificatesAreSearchedBySubjectAndRecordedOnceFromTheFirstStore()
        {
            // Counts the real LocalMachine Root certificates whose subject contains CN=, as the
            // expected size of the search result; the test needs at least one on the machine.
            var stores = new CertificateStoreStatic();
            var root = stores.CreateCertificateStore(StoreName.Root, StoreLocation.LocalMachine);
            root.Open(OpenFlags.ReadOnly);
            var rootCertificates = root.Certificates.Where(certificate => certificate.Subject.Contains("CN=")).Distinct().Count();
            root.Close();

            // The same store is passed twice, once already closed and once fresh; a count equal to
            // the single-store count shows each matching certificate is recorded once.
            var found = new CertificateInfo(new[] { root, stores.CreateCertificateStore(StoreName.Root, StoreLocation.LocalMachine) }).GetCertificatesContainingSubject("CN=");

            Assert.True(rootCertificates > 0);
            Assert.Equal(rootCertificates, found.Count);
            Assert.All(found.Values, location => Assert.Equal(Tuple.Create("LocalMachine", "Root"), location));

            // One fake store with one matching subject: the report lists it as loaded and flags
            // the other required authority as not loaded, while a store with no required subject
            // gets the missing-certificates warning.
            var report = new CertificateInfo(new ICertificateStore[] { new FakeStore("CN=GeoTrust Global CA, O=GeoTrust Inc.") }).ToString();
            Assert.Contains("--Certificates loaded for GeoTrust Global CA--", report);
            Assert.Contains("!!! Certificates not loaded for Equifax Secure Certificate Authority !!!", report);
            Assert.Contains("!!! Missing necessary certificates. SSL handshake will fail !!!", new CertificateInfo(new ICertificateStore[] { new FakeStore("CN=Other") }).ToString());
        }

        [Fact]
        public void DotNetVersionsComeFromLeafKeysOnly()
        {
            using (var machine = new TestMachine())
            {
                // v4 carries its own Version as well as subkeys; only the leaf keys Full and
                // Client count, and their equal versions appear once in the result.
                using (var key = machine.Key(Ndp + @"\v4")) key.SetValue("Version", "4.0.0-parent");
                using (var key = machine.Key(Ndp + @"\v4\Full")) key.SetValue("Version", "4.8.04084");
                using (var key = machine.Key(Ndp + @"\v4\Client")) key.SetValue("Version", "4.8.04084");
                using (var key = machine.Key(Ndp + @"\v3.5")) key.SetValue("Version", "3.5.30729.4926");
                // An empty leaf key with no Version adds nothing to the result.
                machine.Key(Ndp + @"\v2.0").Dispose();

                var versions = new DotNETVersions(new RegistryExtended(), new PathWrap()).GetVersions();

                // Sorted because the order of the returned versions is not part of what is
                // checked.
                Assert.Equal(new[] { "3.5.30729.4926", "4.8.04084" }, versions.OrderBy(v => v));
            }
        }

        [Fact]
        public void EnvironmentVariablesAreReportedAbsentPresentOrUnreadable()
        {
            using (var machine = new TestMachine())
            {
                var environmentVariables = new EnvironmentVariables(new RegistryExtended());
                // The same instance is reused after the keys are written, which shows the report
                // is built anew on each ToString.
                Assert.Contains("!!! No Environment Variables declared for New Relic !!!", environmentVariables.ToString());

                using (var key = machine.Key(W3svc)) key.SetValue("Environment", new[] { "COR_ENABLE_PROFILING=1" }, RegistryValueKind.MultiString);
                // WAS gets a plain string instead of a multi-string; the report catches the failed
                // cast and prints it under the trouble message rather than throwing.
                using (var key = machine.Key(Was)) key.SetValue("Environment", "not a list");
                var report = environmentVariables.ToString();

                // The lowercase services in the header is the report's own label; registry paths
                // are case-insensitive, so it still names the key written above.
                Assert.Contains(@"---Variables for HKLM:\SYSTEM\CurrentControlSet\services\W3SVC---" + Environment.NewLine + Environment.NewLine + "COR_ENABLE_PROFILING=1", report);
                Assert.Contains("Trouble getting WAS Environment Variables:" + Environment.NewLine + "System.InvalidCastException", report);
            }
        }

        [Fact]
        public void ConfigPathsIncludeWebApplicationsOutsideIis6AndSslIsReadFromEach()
        {
            using (var machine = new TestMachine())
            {
                var folder = machine.TempFolder();
                var environment = new FolderEnvironment(folder);
                // The agent config sets ssl true and the site config sets it false, so the order
                // of the values shows which file each came from.
                var agentConfig = machine.File(Path.Combine(environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\New Relic\.NET Agent\", "newrelic.config"), "<configuration xmlns=\"urn:newrelic-config\"><service ssl=\"true\" /></configuration>");
                var siteConfig = machine.File(Path.Combine(folder, "site", "newrelic.config"), "<configuration><service ssl=\"false\" /></configuration>");
                machine.File(Path.Combine(folder, "System32", "inetsrv", "config", "applicationHost.config"),
                    "<configuration><system.applicationHost><sites><site id=\"1\"><application path=\"/\"><virtualDirectory physicalPath=\"" + Path.GetDirectoryName(siteConfig) + "\" /></application></site></sites></system.applicationHost></configuration>");
                // ServerManagerWrap is built while windir points at the temp folder so it loads
                // that applicationHost.config; the later uses succeed after windir is cleared, so
                // the built wrapper keeps what it loaded.
                Environment.SetEnvironmentVariable("windir", folder);
                IServerManager serverManager;
                try
                {
                    serverManager = new ServerManagerWrap();
                }
                finally
                {
                    Environment.SetEnvironmentVariable("windir", null);
                }
                var iisInfo = new IISInfo(new RegistryWrap());

                // With IIS 10 the site's physical path is searched as well, giving the agent
                // config first and then the site config.
                SetIisVersion(machine, "Version 10.0");
                var ssl = new SSLConfigurations(new FileWrap(), environment, serverManager, iisInfo).GetSSLConfigurations();
                Assert.Equal(new[] { agentConfig, siteConfig }, ssl.Keys);
                Assert.Equal(new[] { true, false }, ssl.Values);

                // With IIS 6 only the agent config is listed.
                SetIisVersion(machine, "Version 6.0");
                Assert.Equal(new[] { agentConfig }, new ConfigFiles(environment, new FileWrap(), serverManager, iisInfo).GetNewRelicConfigFilePaths());
                // With windir cleared, a new server manager fails with an IOException.
                Assert.ThrowsAny<IOException>(() => new ServerManagerWrap());
            }
        }

        [Fact]
        public void WorkerProcessSectionReportsEachProcessWithItsLogs()
        {
            using (var machine = new TestMachine())
            {
                var environment = new FolderEnvironment(machine.TempFolder());
                var processes = new FakeProcesses();
                var collectUserInfo = CollectUserInfo(environment, processes);
                Assert.Equal("!!! No W3WP Processes Detected !!!\r\n", collectUserInfo.VerifyW3WPProcesses());

                // The exited process comes first; its exception is written into the report and the
                // live process after it is still reported, so one failure does not end the
                // section.
                processes.Processes.Add(new FakeProcess { Exited = true });
                processes.Processes.Add(new FakeProcess());
                var noLogs = collectUserInfo.VerifyW3WPProcesses();
                Assert.Contains("!!! Exception thrown while collecting process information !!!" + Environment.NewLine + "System.InvalidOperationException: Process has exited.", noLogs);
                Assert.Contains("!!! No logs found for process 4242 !!!", noLogs);

                machine.File(Path.Combine(environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "New Relic", ".NET Agent", "Logs", "NewRelic.Profiler.4242.log"), "profiler attached");
                // This name shares the prefix 4242 with the live process's log and must stay out,
                // so logs are matched on the whole id.
                machine.File(Path.Combine(environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "New Relic", ".NET Agent", "Logs", "NewRelic.Profiler.42421.log"), "another process");
                var report = collectUserInfo.VerifyW3WPProcesses();

                Assert.Contains("HandleCount\t\t\t\t\t: 321", report);
                Assert.Contains(@"C:\Agent\NewRelic.Profiler.dll" + "\t: 8.1.2.3", report);
                Assert.Contains("profiler attached", report);
                Assert.DoesNotContain("another process", report);
            }
        }
    }
}
