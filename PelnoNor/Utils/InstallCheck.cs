/*
 * InstallCheck diagnoses a New Relic .NET agent installation by reading registry values, looking
 * for leftover files from an older install, and checking IIS worker processes for loaded agent
 * assemblies. Each finding goes to the injected logger as a success or an error. The public Check
 * methods are independent and can run in any order, and after their argument checks each one
 * catches its own exceptions. Registry reads go through a chain that opens the subkey, checks the
 * value kind, then fetches the value. Any step that finds a problem logs it and throws
 * LoggedException, which the CheckRegistryValue overloads swallow. The static IsNewRelicInstalled
 * only tests that a home value exists and does not use an instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using PelnoNor.Models;
using System.Linq;

namespace PelnoNor.Utils
{
	/// <summary>
	/// Read-only diagnosis: every problem is reported through the logger and nothing is thrown to
	/// the caller except a null argument.
	/// </summary>
	public class InstallCheck
	{
		private readonly ILog _logger;
		/// <summary>
		/// Ends in a backslash and is compared by exact, case-sensitive string equality, so a
		/// registry value without the trailing backslash is reported as wrong.
		/// </summary>
		private readonly string _newRelicInstallPath = (CommonEnvironment.ProgramFiles + @"\New Relic\.NET Agent\");
		private readonly string _newRelicProfilerPath = (CommonEnvironment.ProgramFiles + @"\New Relic\.NET Agent\NewRelic.Profiler.dll");
		/// <summary>
		/// Used only on the 64-bit branch of CheckRegistry, for the Wow6432Node profiler
		/// registration.
		/// </summary>
		private readonly string _newRelicProfilerX86Path = (CommonEnvironment.ProgramFilesX86 + @"\New Relic\.NET Agent\NewRelic.Profiler.dll");
		/// <summary>
		/// Expected in NewRelicHome under both the native and the Wow6432Node agent keys.
		/// </summary>
		private readonly string _newRelicHomePath = (CommonEnvironment.CommonAppData + @"\New Relic\.NET Agent\");
		/// <summary>
		/// Shared by the W3SVC and WAS checks, so both services must carry the same three entries.
		/// </summary>
		private readonly string[] _registryEnvironmentStrings;
		public InstallCheck(ILog logger)
		{
			// Each entry is "NAME=value"; the checker splits on the first '=' only by position, so
			// values must not contain '='.
			this._registryEnvironmentStrings = new string[]
			{
				"COR_ENABLE_PROFILING=1",
				"COR_PROFILER={71DA0A04-7777-4EC6-9643-7D28B46A8A41}",
				"NEWRELIC_INSTALL_PATH=" + this._newRelicInstallPath
			};
			if (logger == null)
			{
				throw new ArgumentNullException("logger");
			}
			this._logger = logger;
		}
		public void CheckRegistry()
		{
			try
			{
				// The empty value name addresses the key's default value, which in an
				// InprocServer32 registration holds the COM server DLL path.
				this.CheckRegistryValue(Registry.ClassesRoot, "CLSID\\{71DA0A04-7777-4EC6-9643-7D28B46A8A41}\\InprocServer32", "", this._newRelicProfilerPath);
				// Each CheckRegistryValue call handles its own failures, so a missing key here
				// does not skip the checks after it.
				this.CheckRegistryValue(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\W3SVC", "Environment", this._registryEnvironmentStrings);
                this.CheckRegistryValue(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\WAS", "Environment", this._registryEnvironmentStrings);
				this.CheckRegistryValue(Registry.LocalMachine, "SOFTWARE\\New Relic\\.NET Agent", "NewRelicHome", this._newRelicHomePath);
				// An 8-byte pointer means a 64-bit process, where the 32-bit profiler registration
				// and home key under Wow6432Node must also be present.
				if (IntPtr.Size == 8)
				{
					this.CheckRegistryValue(Registry.ClassesRoot, "Wow6432Node\\CLSID\\{71DA0A04-7777-4EC6-9643-7D28B46A8A41}\\InprocServer32", "", this._newRelicProfilerX86Path);
					this.CheckRegistryValue(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\New Relic\\.NET Agent", "NewRelicHome", this._newRelicHomePath);
				}
			}
			catch (Exception ex)
			{
				this._logger.LogError("An unexpected exception was thrown while checking registry keys.");
				this._logger.LogError(ex.ToString());
			}
		}
		public void CheckFiles()
		{
			try
			{
				// This old folder name is "New Relic .NET Agent" with spaces, not the current "New
				// Relic\.NET Agent" path, so the live install is never flagged.
				this.CheckFolderDoesNotExist(CommonEnvironment.ProgramFiles + "\\New Relic .NET Agent\\");
				// Nothing is logged when the file is absent, so a clean machine produces no output
				// from CheckFiles.
				this.CheckFileDoesNotExist(CommonEnvironment.WindowsSystem + "\\NewRelic.Agent.IL.dll");
				this.CheckFileDoesNotExist(CommonEnvironment.ProgramFiles + "\\NewRelic.Agent.IL.dll");
                // On a 32-bit OS ProgramFilesX86 may be empty or equal ProgramFiles; skipping
                // avoids checking the same paths twice or checking rooted paths.
                if (!string.IsNullOrEmpty(CommonEnvironment.ProgramFilesX86) && CommonEnvironment.ProgramFiles != CommonEnvironment.ProgramFilesX86) {
					this.CheckFolderDoesNotExist(CommonEnvironment.ProgramFilesX86 + "\\New Relic .NET Agent\\");
					this.CheckFileDoesNotExist(CommonEnvironment.ProgramFilesX86 + "\\NewRelic.Agent.IL.dll");
					this.CheckFileDoesNotExist(CommonEnvironment.WindowsSystemX86 + "\\NewRelic.Agent.IL.dll");
				}
			}
			catch (Exception ex)
			{
				this._logger.LogError("An unexpected exception was thrown while checking files.");
				this._logger.LogError(ex.ToString());
			}
		}
		public void CheckW3wpProcess(W3WorkerProcess process)
		{
			if (process == null)
			{
				throw new ArgumentNullException("process");
			}
			// The null guard sits outside the try, so a null process reaches the caller instead of
			// being logged.
			try
			{
				// Both flags must be set; a process with only one of the two assemblies is
				// reported as an error.
				if (process.LoadedAssembliesState.HasFlag(NewRelicAssemblies.LoadedAssembliesState.Agent) && process.LoadedAssembliesState.HasFlag(NewRelicAssemblies.LoadedAssembliesState.Profiler))
				{
					this._logger.LogSuccess(string.Format("Found NewRelic.Profiler.dll and NewRelic.Agent.Core.dll in {0} (pid: {1}).", process.ProcessName, process.ProcessId));
				}
				else
				{
					this._logger.LogError(string.Format("NewRelic.Profiler.dll and NewRelic.Agent.Core.dll are not loaded into {0} (pid: {1}).", process.ProcessName, process.ProcessId));
				}
			}
			catch (Exception ex)
			{
				// process is known to be non-null here, so reading its id inside the catch cannot
				// fail on null.
				this._logger.LogError("Exception thrown while checking w3wp.exe (pid: " + process.ProcessId + ")");
				this._logger.LogError(ex.ToString());
			}
		}
		public void CheckW3WpProcesses()
		{
			try
			{
				// A null result is treated as no worker processes.
				var w3WorkerProcesses = W3WorkerProcessManager.GetW3WorkerProcesses(W3WorkerProcessProvider.OS) ?? new List<W3WorkerProcess>();
                // Without the null skip, CheckW3wpProcess would throw ArgumentNullException, the
                // outer catch would take it, and the remaining processes would go unchecked.
                foreach (var process in w3WorkerProcesses)
                {
                    if (process != null)
                    {
                        this.CheckW3wpProcess(process);
                    }
                }
			}
			catch (Exception ex)
			{
				this._logger.LogError("Exception thrown while checking w3wp.exe for NewRelic DLLs.");
				this._logger.LogError(ex.ToString());
			}
		}
		/// <summary>
		/// Opens the subkey read-only, and the caller owns and must dispose the returned key.
		/// </summary>
		private RegistryKey OpenSubkey(RegistryKey rootKey, string path)
		{
			if (rootKey == null)
			{
				throw new ArgumentNullException("rootKey");
			}
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			RegistryKey registryKey = rootKey.OpenSubKey(path);
			if (registryKey == null)
			{
				// Formatting rootKey writes its name, such as HKEY_LOCAL_MACHINE, into the
				// message.
				string message = string.Format("Registry key at {0}\\{1} was not found.", rootKey, path);
				this._logger.LogError(message);
				// The message is already logged, so callers catch LoggedException silently to
				// avoid a second report.
				throw new LoggedException();
			}
			return registryKey;
		}
		private void ValidateRegistryValueKind(RegistryKey key, string valueName, RegistryValueKind kind)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (valueName == null)
			{
				throw new ArgumentNullException("valueName");
			}
			// A value that does not exist makes GetValueKind throw an IOException rather than
			// return a kind, and the CheckRegistryValue overloads catch that exception.
			if (key.GetValueKind(valueName) != kind)
			{
				string message = string.Format("Registry value at {0}\\{1} is not a {2}.", key.Name, valueName, kind);
				this._logger.LogError(message);
				throw new LoggedException();
			}
		}
		private object GetRegistryValue(RegistryKey key, string valueName)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (valueName == null)
			{
				throw new ArgumentNullException("valueName");
			}
			// The kind check runs first, so a null here means the value exists but holds no data.
			object value = key.GetValue(valueName);
			if (value == null)
			{
				string message = string.Format("Registry value at {0}\\{1} is null.", key.Name, valueName);
				this._logger.LogError(message);
				throw new LoggedException();
			}
			return value;
		}
		private object GetRegistryValue(RegistryKey rootKey, string path, string valueName, RegistryValueKind kind)
		{
			if (rootKey == null)
			{
				throw new ArgumentNullException("rootKey");
			}
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (valueName == null)
			{
				throw new ArgumentNullException("valueName");
			}
			// The key handle is disposed when the block ends. The value was already read into a
			// separate object, so returning from inside the using is fine.
			using (RegistryKey key = this.OpenSubkey(rootKey, path))
			{
				this.ValidateRegistryValueKind(key, valueName, kind);
				return this.GetRegistryValue(key, valueName);
			}
		}
		private void CheckRegistryValue(RegistryKey rootKey, string path, string valueName, string expectedValue)
		{
			try
			{
				// The cast cannot fail because the kind was validated as String. A match logs
				// nothing, so single-string checks only ever report errors.
				string actualValue = (string)this.GetRegistryValue(rootKey, path, valueName, RegistryValueKind.String);
				if (actualValue != expectedValue)
				{
					string message = string.Format("Registry value at {0}\\{1}\\{2} expected to contain {3} but actually contains {4}.", rootKey, path, valueName, expectedValue, actualValue);
					this._logger.LogError(message);
				}
			}
			catch (LoggedException)
			{
			}
			catch (IOException ex)
			{
				// The exception is classified by its English message text, so on a localized OS
				// this falls to the generic branch.
				if (ex.Message == "The specified registry key does not exist.")
				{
					string message = string.Format("Registry key at {0}\\{1}\\{2} was not found.", rootKey, path, valueName);
					this._logger.LogError(message);
				}
				else
				{
					string message = string.Format("Exception thrown while attempting to validate the contents of the registry key at {0}\\{1}\\{2}:", rootKey, path, valueName);
					this._logger.LogError(message);
					this._logger.LogError(ex.ToString());
				}
			}
			catch (Exception ex)
			{
				string message = string.Format("Exception thrown while attempting to validate the contents of the registry key at {0}\\{1}\\{2}:", rootKey, path, valueName);
				this._logger.LogError(message);
				this._logger.LogError(ex.ToString());
			}
		}
		/// <summary>
		/// Each expected "NAME=value" must appear among the multi-string entries. The first
		/// mismatched or missing name logs one error and stops, so later names are not checked;
		/// success is logged only when all match.
		/// </summary>
		private void CheckRegistryValue(RegistryKey rootKey, string path, string valueName, string[] expectedValues)
		{
			try
			{
				// MultiString was validated first, so the value is a string array.
				var actualValues = (string[])this.GetRegistryValue(rootKey, path, valueName, RegistryValueKind.MultiString);
				foreach (var expectedValue in expectedValues)
				{
					bool found = false;
					// Every expected entry contains '=', so expected[1] exists. For example,
					// "COR_ENABLE_PROFILING=1" gives the name "COR_ENABLE_PROFILING" and the value
					// "1".
					var expected = expectedValue.Split('=');
					foreach (var actualValue in actualValues)
					{
						// Entries without '=' are skipped, which guarantees actual[1] exists after
						// the split below.
						if (actualValue.IndexOf('=') != -1)
						{
							var actual = actualValue.Split('=');
							// Only the text between the first and second '=' is compared, e.g.
							// "A=b=c" compares as value "b".
							if (actual[0] == expected[0])
							{
								if (actual[1] == expected[1])
								{
									found = true;
									break;
								}
								this._logger.LogError(string.Format("Environment variable set through the registry at {0}\\{1}\\{2} expected to have {3} set to {4} but found it set to {5}", rootKey, path, valueName, expected[0], expected[1], actual[1]));
								// Returning here also skips the success message below.
								return;
							}
						}
					}
					// found stays false only when no entry carries the expected name. A present
					// but wrong value has already returned above.
					if (!found)
					{
						this._logger.LogError(string.Format("Environment variable set through the registry at {0}\\{1}\\{2} expected to have {3} set to {4} but did not find it set at all.", rootKey, path, valueName, expected[0], expected[1]));
						return;
					}
				}
				// The expected entries are joined with ';' into one readable list, for example
				// "COR_ENABLE_PROFILING=1;COR_PROFILER={...};NEWRELIC_INSTALL_PATH=...".
				this._logger.LogSuccess(string.Format("Registry key found at {0}\\{1} with {2} containing the expected values of {3}", rootKey, path, valueName, string.Join(";", expectedValues)));
			}
			catch (LoggedException)
			{
			}
			catch (IOException ex)
			{
				// This branch covers the IOException that GetValueKind throws for a value that is
				// not present.
				if (ex.Message == "The specified registry key does not exist.")
				{
					string message = string.Format("Missing registry key at {0}\\{1}\\{2}", rootKey, path, valueName);
					this._logger.LogError(message);
				}
				else
				{
					string message = string.Format("Exception thrown while attempting to validate the contents of the registry key at {0}\\{1}\\{2}:", rootKey, path, valueName);
					this._logger.LogError(message);
					this._logger.LogError(ex.ToString());
				}
			}
			catch (Exception ex)
			{
				string message = string.Format("Exception thrown while attempting to validate the contents of the registry key at {0}\\{1}\\{2}:", rootKey, path, valueName);
				this._logger.LogError(message);
				this._logger.LogError(ex.ToString());
			}
		}
		private void CheckFolderDoesNotExist(string path)
		{
			try
			{
				// Finding the folder is an error because it marks an older installation; its
				// absence is the expected state and logs nothing.
				if (Directory.Exists(path))
				{
					this._logger.LogError(string.Format("Old installation folder found at {0}", path));
				}
			}
			catch (Exception ex)
			{
				string message = string.Format("Exception thrown while checking for folder existance at {0}:", path);
				this._logger.LogError(message);
				this._logger.LogError(ex.ToString());
			}
		}
		private void CheckFileDoesNotExist(string path)
		{
			try
			{
				// Same rule as for folders, so only leftover files produce output.
				if (File.Exists(path))
				{
					this._logger.LogError(string.Format("Old install artifact found at {0}", path));
				}
			}
			catch (Exception ex)
			{
				string message = string.Format("Exception thrown while checking for file existance at {0}:", path);
				this._logger.LogError(message);
				this._logger.LogError(ex.ToString());
			}
		}
        /// <summary>
        /// The three lookups short-circuit, with the current-user key tried first, then the native
        /// machine key, then Wow6432Node. The first one that has a NewRelicHome value ends the
        /// search.
        /// </summary>
        public static Boolean IsNewRelicInstalled()
        {
            // Also caches the result in CurrentTrayInstance so other screens need not query the
            // registry again.
            CurrentTrayInstance.NewRelicAgentIsInstalled =
                ExistsInSubKey(Registry.CurrentUser,    @"SOFTWARE\New Relic\.NET Agent", "NewRelicHome") ||
                ExistsInSubKey(Registry.LocalMachine,   @"SOFTWARE\New Relic\.NET Agent", "NewRelicHome") ||
                ExistsInSubKey(Registry.LocalMachine,   @"SOFTWARE\Wow6432Node\New Relic\.NET Agent", "NewRelicHome");
            return CurrentTrayInstance.NewRelicAgentIsInstalled;
        }

        /// <summary>
        /// Tests only whether a value named valueName exists, case-insensitively; its content is
        /// not examined.
        /// </summary>
        private static Boolean ExistsInSubKey(RegistryKey root, string keyName, string valueName)
        {
            bool res = false;
            // OpenSubKey returns null for a missing key, which leaves res false instead of
            // throwing.
            using (RegistryKey key = root.OpenSubKey(keyName))
            {
                if (key != null)
                {
                    // Only the value names are enumerated, so an empty or wrong NewRelicHome still
                    // counts as installed.
                    res = key.GetValueNames().Any(name => valueName.Equals(name, StringComparison.OrdinalIgnoreCase));
                }
            }
            return res;
        }
	}
}
