/*
 * xUnit tests that run the installation check and repair against the real registry and Program
 * Files, using a TestMachine helper for keys and files. They cover registry repair and its
 * messages, removal of old install files, agent and IIS detection, and the single-instance lock.
 * They also cover log and config parsing, and the rules that turn module paths and environment
 * variables into state flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using PelnoNor.Models;
using PelnoNor.Utils;
using TrayManager;
using Xunit;

namespace Tests
{
    public class PelnoNorTests
    {
        private const string ProfilerClsid = @"CLSID\{71DA0A04-7777-4EC6-9643-7D28B46A8A41}\InprocServer32";
        private const string W3svc = @"SYSTEM\CurrentControlSet\Services\W3SVC";
        private const string Was = @"SYSTEM\CurrentControlSet\Services\WAS";
        private const string AgentKey = @"SOFTWARE\New Relic\.NET Agent";
        private static readonly string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// Registers the cleanup of every key that the repair writes.
        /// </summary>
        private static void RepairKeys(TestMachine machine)
        {
            // Each key is opened only so that TestMachine records it. The handle is disposed at
            // once because nothing is written through it here.
            machine.Key(Registry.ClassesRoot, @"CLSID\{71DA0A04-7777-4EC6-9643-7D28B46A8A41}").Dispose();
            machine.Key(Registry.ClassesRoot, "Wow6432Node").Dispose();
            machine.Key(@"SOFTWARE\New Relic").Dispose();
            machine.Key(@"SOFTWARE\Wow6432Node").Dispose();
            machine.Key(W3svc).Dispose();
            machine.Key(Was).Dispose();
        }

        [Fact]
        public void RepairCreatesMissingKeysAndMergesTheEnvironmentSoTheCheckPasses()
        {
            using (var machine = new TestMachine())
            {
                RepairKeys(machine);
                // WAS is deleted entirely so that the repair has to recreate it. The final check
                // then reports it as found.
                Registry.LocalMachine.DeleteSubKeyTree(Was);
                // W3SVC starts with a foreign entry and profiling switched off. The expected
                // result keeps FOREIGN=1 first, changes COR_ENABLE_PROFILING to 1 in place, and
                // appends COR_PROFILER and NEWRELIC_INSTALL_PATH.
                using (var key = machine.Key(W3svc)) key.SetValue("Environment", new[] { "FOREIGN=1", "COR_ENABLE_PROFILING=0" }, RegistryValueKind.MultiString);
                var before = new Logger();
                new InstallCheck(before).CheckRegistry();
                Assert.Contains(@"Registry key at HKEY_CLASSES_ROOT\" + ProfilerClsid + " was not found.", before.ToString());

                new InstallRepair(new Logger()).FixRegistry();

                // The install path is Program Files plus New Relic\.NET Agent\ with a trailing
                // backslash. The profiler's InprocServer32 default value is that path plus
                // NewRelic.Profiler.dll.
                var installPath = ProgramFiles + @"\New Relic\.NET Agent\";
                using (var key = Registry.LocalMachine.OpenSubKey(W3svc))
                {
                    Assert.Equal(new[] { "FOREIGN=1", "COR_ENABLE_PROFILING=1", "COR_PROFILER={71DA0A04-7777-4EC6-9643-7D28B46A8A41}", "NEWRELIC_INSTALL_PATH=" + installPath }, (string[])key.GetValue("Environment"));
                }
                using (var key = Registry.ClassesRoot.OpenSubKey(ProfilerClsid))
                {
                    Assert.Equal(installPath + "NewRelic.Profiler.dll", key.GetValue(""));
                }
                var after = new Logger();
                new InstallCheck(after).CheckRegistry();
                // After the repair, no line may report a missing key or a mismatch, and WAS must
                // be reported as found.
                Assert.DoesNotContain("not found", after.ToString());
                Assert.DoesNotContain("expected to", after.ToString());
                Assert.Contains(@"Registry key found at HKEY_LOCAL_MACHINE\" + Was, after.ToString());
            }
        }

        [Fact]
        public void CheckRegistryReportsWrongValuesKindsAndEnvironmentEntries()
        {
            using (var machine = new TestMachine())
            {
                RepairKeys(machine);
                // The test starts from a repaired registry, then breaks one thing per key so that
                // each kind of message appears.
                new InstallRepair(new Logger()).FixRegistry();
                // NewRelicHome is expected to be the common application data folder plus New
                // Relic\.NET Agent\, not the install path.
                using (var key = Registry.LocalMachine.OpenSubKey(AgentKey, true)) key.SetValue("NewRelicHome", "wrong");
                using (var key = Registry.ClassesRoot.OpenSubKey(ProfilerClsid, true)) key.SetValue("", new[] { "a list" }, RegistryValueKind.MultiString);
                using (var key = Registry.LocalMachine.OpenSubKey(W3svc, true)) key.SetValue("Environment", new[] { "COR_ENABLE_PROFILING=0" }, RegistryValueKind.MultiString);
                // WAS has profiling on but no COR_PROFILER, which is reported as not set at all.
                // W3SVC's wrong value is reported together with the value found.
                using (var key = Registry.LocalMachine.OpenSubKey(Was, true)) key.SetValue("Environment", new[] { "COR_ENABLE_PROFILING=1" }, RegistryValueKind.MultiString);
                var logger = new Logger();

                new InstallCheck(logger).CheckRegistry();

                var log = logger.ToString();
                Assert.Contains("NewRelicHome expected to contain " + TestMachine.CommonAppData + @"\New Relic\.NET Agent\ but actually contains wrong.", log);
                Assert.Contains(@"\ is not a String.", log);
                Assert.Contains(W3svc + @"\Environment expected to have COR_ENABLE_PROFILING set to 1 but found it set to 0", log);
                Assert.Contains(Was + @"\Environment expected to have COR_PROFILER set to {71DA0A04-7777-4EC6-9643-7D28B46A8A41} but did not find it set at all.", log);
            }
        }

        [Fact]
        public void OldInstallFilesAreReportedAndRemoved()
        {
            // These paths are created directly in Program Files rather than through TestMachine,
            // so the finally block removes them whatever the assertions do.
            var oldFolder = ProgramFiles + @"\New Relic .NET Agent\";
            var oldFile = ProgramFiles + @"\NewRelic.Agent.IL.dll";
            try
            {
                Directory.CreateDirectory(oldFolder);
                File.WriteAllText(oldFolder + "old.dll", "");
                File.WriteAllText(oldFile, "");
                var logger = new Logger();
                new InstallCheck(logger).CheckFiles();
                Assert.Contains("Old installation folder found at " + oldFolder, logger.ToString());
                Assert.Contains("Old install artifact found at " + oldFile, logger.ToString());

                new InstallRepair(new Logger()).FixFiles();

                Assert.False(Directory.Exists(oldFolder));
                Assert.False(File.Exists(oldFile));
                var after = new Logger();
                new InstallCheck(after).CheckFiles();
                // Once the old files are gone, CheckFiles logs nothing at all.
                Assert.Equal("", after.ToString());
            }
            finally
            {
                if (Directory.Exists(oldFolder)) Directory.Delete(oldFolder, true);
                File.Delete(oldFile);
            }
        }

        [Fact]
        public void AgentIsInstalledWhenAnyHomeKeyNamesNewRelicHome()
        {
            using (var machine = new TestMachine())
            {
                var key = machine.Key(AgentKey);
                // With the agent key present but no NewRelicHome value, the agent counts as not
                // installed.
                Assert.False(InstallCheck.IsNewRelicInstalled());
                Assert.False(CurrentTrayInstance.NewRelicAgentIsInstalled);

                // The value name is written in lower case and still counts, because registry value
                // names are case-insensitive.
                key.SetValue("newrelichome", "");
                key.Dispose();

                Assert.True(InstallCheck.IsNewRelicInstalled());
                Assert.True(CurrentTrayInstance.NewRelicAgentIsInstalled);
            }
        }

        [Fact]
        public void IisIsDetectedFromItsMajorVersion()
        {
            using (var machine = new TestMachine())
            {
                Assert.False(WindowsApi.IsIisInstalled());
                Assert.False(WindowsApi.IsIis7OrGreater());

                var key = machine.Key(@"SOFTWARE\Microsoft\InetStp");
                key.SetValue("MajorVersion", 6, RegistryValueKind.DWord);
                Assert.True(WindowsApi.IsIisInstalled());
                Assert.False(WindowsApi.IsIis7OrGreater());

                key.SetValue("MajorVersion", 10, RegistryValueKind.DWord);
                key.Dispose();
                Assert.True(WindowsApi.IsIis7OrGreater());
            }
        }

        [Fact]
        public void OnlyOneInstanceStartsUntilItStops()
        {
            // A second Start fails while the first instance holds. After Stop a new Start
            // succeeds, and the final Stop releases it again for other tests.
            Assert.True(SingleInstance.Start());
            try
            {
                Assert.False(SingleInstance.Start());
            }
            finally
            {
                SingleInstance.Stop();
            }
            Assert.True(SingleInstance.Start());
            SingleInstance.Stop();
        }

        [Fact]
        public void LogParserFindsTheLastHarvestAndTheApplicationUri()
        {
            using (var machine = new TestMachine())
            {
                var appData = machine.TempFolder();
                // The test expects the application path /LM/W3SVC/1/ROOT/, trailing slash
                // included, to locate this file, and /LM/W3SVC/2/ROOT to locate none.
                machine.File(Path.Combine(appData, "New Relic", ".NET Agent", "Logs", "newrelic_agent__LM_W3SVC_1_ROOT.log"), string.Join(Environment.NewLine,
                    "2020-01-02 03:04:05,000 INFO Metric harvest starting",
                    "2020-01-02 03:05:00,000 INFO Reporting to: https://rpm.apm-vendor.example/accounts/1/applications/2 ",
                    "2020-01-02 04:05:06,000 INFO Metric harvest starting",
                    "2020-01-02 04:06:00,000 INFO Harvest done"));

                var parser = new LogParser(new LogFile(appData, "/LM/W3SVC/1/ROOT/"));
                // The last "Metric harvest starting" line wins, and only its date and time to the
                // second are returned. The URI comes back without its trailing space.
                Assert.Equal("2020-01-02 04:05:06", parser.FindLastHarvest());
                Assert.Equal("https://rpm.apm-vendor.example/accounts/1/applications/2", parser.FindAppUri());

                // A path with no log file gives empty strings rather than an exception.
                var missing = new LogParser(new LogFile(appData, "/LM/W3SVC/2/ROOT"));
                Assert.Equal("", missing.FindLastHarvest());
                Assert.Equal("", missing.FindAppUri());
            }
        }

        [Fact]
        public void LicenseKeyIsReadFromTheAgentConfig()
        {
            using (var machine = new TestMachine())
            {
                // Only the licenseKey attribute of the service element, in the newrelic-config
                // namespace, is expected back.
                machine.AgentFile("newrelic.config", "<configuration xmlns=\"urn:newrelic-config\"><service licenseKey=\"0123abcd\" ssl=\"true\" /></configuration>");

                Assert.Equal("0123abcd", ConfigParser.GetLicenseKey());
            }
        }

        [Fact]
        public void AssemblyAndVariableStatesFollowTheirRules()
        {
            // The second case shows that the profiler match is case-sensitive. A lower-case
            // newrelic.profiler.dll does not set Profiler, while NewRelic.Agent.Core.dll still
            // sets Agent. Other modules are ignored.
            Assert.Equal(NewRelicAssemblies.LoadedAssembliesState.Agent | NewRelicAssemblies.LoadedAssembliesState.Profiler,
                NewRelicAssemblies.GetLoadedAssembliesState(new[] { @"C:\Windows\System32\ntdll.dll", @"C:\Agent\NewRelic.Profiler.dll", @"C:\Agent\NewRelic.Agent.Core.dll" }));
            Assert.Equal(NewRelicAssemblies.LoadedAssembliesState.Agent, NewRelicAssemblies.GetLoadedAssembliesState(new[] { @"C:\Agent\newrelic.profiler.dll", @"C:\Agent\NewRelic.Agent.Core.dll" }));

            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "cor_enable_profiling", "1" }, { "COR_PROFILER", "{71da0a04-7777-4ec6-9643-7d28b46a8a41}" } };
            Assert.Equal(NewRelicEnvironmentVariables.LoadedVariablesState.CorEnableProfiling | NewRelicEnvironmentVariables.LoadedVariablesState.CorProfiler, NewRelicEnvironmentVariables.GetLoadedVariablesState(variables));
            variables["COR_ENABLE_PROFILING"] = "true";
            variables["COR_PROFILER"] = "{00000000-0000-0000-0000-000000000000}";
            Assert.Equal(NewRelicEnvironmentVariables.LoadedVariablesState.None, NewRelicEnvironmentVariables.GetLoadedVariablesState(variables));
        }
    }
}
