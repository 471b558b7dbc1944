/*
 * Repairs an agent install by rewriting registry entries and deleting leftover files. FixRegistry
 * points the profiler CLSID, the W3SVC and WAS Environment values and NewRelicHome at the expected
 * paths. In a 64-bit process it also sets the Wow6432Node copies. FixFiles removes old folders and
 * DLLs. Every step logs its success or failure through the injected logger and swallows its own
 * exception, so one failure never stops the steps after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace PelnoNor.Utils
{
	public class InstallRepair
	{
        private readonly ILog _logger;

        /// <summary>
        /// The 64-bit profiler and install paths come from ProgramFiles, and the x86 profiler path
        /// comes from ProgramFilesX86.
        /// </summary>
        private readonly string _newRelicInstallPath = (CommonEnvironment.ProgramFiles + @"\New Relic\.NET Agent\");
        private readonly string _newRelicProfilerPath = (CommonEnvironment.ProgramFiles + @"\New Relic\.NET Agent\NewRelic.Profiler.dll");
        private readonly string _newRelicProfilerX86Path = (CommonEnvironment.ProgramFilesX86 + @"\New Relic\.NET Agent\NewRelic.Profiler.dll");
        private readonly string _newRelicHomePath = (CommonEnvironment.CommonAppData + @"\New Relic\.NET Agent\");
        /// <summary>
        /// NAME=value entries merged into the service Environment multi-strings, where the text
        /// before '=' identifies which existing entry each one replaces.
        /// </summary>
        private readonly string[] _registryEnvironmentStrings;
		    
		public InstallRepair(ILog logger)
		{
            _registryEnvironmentStrings = new string[]
            {
                "COR_ENABLE_PROFILING=1",
                "COR_PROFILER={71DA0A04-7777-4EC6-9643-7D28B46A8A41}",
                "NEWRELIC_INSTALL_PATH=" + _newRelicInstallPath
            };

            // The check runs after the array is built, and the exception carries no parameter
            // name.
            if (logger == null)
            {
                throw new ArgumentNullException();
            }
            _logger = logger;
		}

		/// <summary>
		/// Writes happen in this order, and each FixRegistryValue call catches its own errors. The
		/// outer catch only logs what escapes those calls.
		/// </summary>
		public void FixRegistry()
		{
			try
			{
				FixRegistryValue(Registry.ClassesRoot, @"CLSID\{71DA0A04-7777-4EC6-9643-7D28B46A8A41}\InprocServer32", "", _newRelicProfilerPath);
                FixRegistryValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\W3SVC", "Environment", _registryEnvironmentStrings);
                FixRegistryValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\WAS", "Environment", _registryEnvironmentStrings);
                FixRegistryValue(Registry.LocalMachine, @"SOFTWARE\New Relic\.NET Agent", "NewRelicHome", _newRelicHomePath);
				// An 8-byte pointer means a 64-bit process, which also needs the Wow6432Node
				// entries so 32-bit processes find the x86 profiler.
				if (IntPtr.Size == 8)
				{
					FixRegistryValue(Registry.ClassesRoot, @"Wow6432Node\CLSID\{71DA0A04-7777-4EC6-9643-7D28B46A8A41}\InprocServer32", "", _newRelicProfilerX86Path);
					FixRegistryValue(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\New Relic\.NET Agent", "NewRelicHome", _newRelicHomePath);
				}
			}
			catch (Exception ex)
			{
				_logger.LogError("An unexpected exception was thrown while fixing registry values.");
				_logger.LogError(ex.ToString());
			}
		}

        /// <summary>
        /// The folders removed are named "New Relic .NET Agent", not the current "New Relic\.NET
        /// Agent" install folder, so the active install is left in place.
        /// </summary>
        public void FixFiles()
		{
			try
			{
                DeleteFolder(CommonEnvironment.ProgramFiles + @"\New Relic .NET Agent\");
                DeleteFile(CommonEnvironment.WindowsSystem + @"\NewRelic.Agent.IL.dll");
                DeleteFile(CommonEnvironment.ProgramFiles + @"\NewRelic.Agent.IL.dll");
                // The x86 pass runs only when ProgramFilesX86 is non-empty and differs from
                // ProgramFiles, so identical paths are not processed twice.
                if (!string.IsNullOrEmpty(CommonEnvironment.ProgramFilesX86) && CommonEnvironment.ProgramFiles != CommonEnvironment.ProgramFilesX86)
				{
                    DeleteFolder(CommonEnvironment.ProgramFilesX86 + @"\New Relic .NET Agent\");
                    DeleteFile(CommonEnvironment.WindowsSystemX86 + @"\NewRelic.Agent.IL.dll");
                    DeleteFile(CommonEnvironment.ProgramFilesX86 + @"\NewRelic.Agent.IL.dll");
				}
			}
			catch (Exception ex)
			{
				_logger.LogError("An unexpected exception was thrown while deleting old files.");
				_logger.LogError(ex.ToString());
			}
		}
		/// <summary>
		/// Opens the key writable, or creates it if opening returns null. A null result from both
		/// means the key could not be obtained, which is logged. Otherwise the value is overwritten
		/// as a REG_SZ string.
		/// </summary>
		private void FixRegistryValue(RegistryKey rootKey, string path, string valueName, string correctValue)
		{
			try
			{
				using (var registryKey = (rootKey.OpenSubKey(path, true) ?? rootKey.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree)))
				{
					if (registryKey == null)
					{
						_logger.LogError(string.Format("Unable to create a key at {0} in {1}.", path, rootKey));
						return;
					}
					registryKey.SetValue(valueName, correctValue, RegistryValueKind.String);
					_logger.LogSuccess(string.Format("Successfully set registry key {0}\\{1}\\{2} to {3}.", rootKey, path, valueName, correctValue));
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(string.Format("Exception thrown while attempting to set registry key {0}\\{1}\\{2} to {3}", rootKey, path, valueName, correctValue));
				_logger.LogError(ex.ToString());
			}
		}

		/// <summary>
		/// Merges NAME=value entries into a multi-string value. Existing entries whose name matches
		/// one of correctValues are dropped, others are kept, and correctValues are appended.
		/// Example: existing {"COR_ENABLE_PROFILING=0","FOO=bar"} becomes
		/// {"FOO=bar","COR_ENABLE_PROFILING=1","COR_PROFILER=...","NEWRELIC_INSTALL_PATH=..."}.
		/// </summary>
		private void FixRegistryValue(RegistryKey rootKey, string path, string valueName, string[] correctValues)
		{
			try
			{
				using (var registryKey = rootKey.OpenSubKey(path, true) ?? rootKey.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					if (registryKey == null)
					{
						_logger.LogError(string.Format("Unable to create a key at {0} in {1}.", path, rootKey));
					}
					else
					{
						object value = registryKey.GetValue(valueName);
						// A missing value or one of another kind is replaced wholesale by
						// correctValues, discarding whatever it held.
						if (value == null || registryKey.GetValueKind(valueName) != RegistryValueKind.MultiString)
						{
							registryKey.SetValue(valueName, correctValues, RegistryValueKind.MultiString);
						}
						else
						{
							List<string> list = new List<string>();
							foreach (string existingValue in (string[])value)
							{
								bool replaced = false;
								// Only the text before the first '=' is compared. An entry with no
								// '=' is compared as a whole.
								var existing = existingValue.Split('=');
								foreach (string correctValue in correctValues)
								{
									var correct = correctValue.Split('=');
									if (existing[0] == correct[0])
									{
										replaced = true;
									}
								}
								if (!replaced)
								{
									list.Add(existingValue);
								}
							}
							// The correct entries always end up at the end, after the kept
							// entries, whatever their earlier position.
							list.AddRange(correctValues);
							registryKey.SetValue(valueName, list.ToArray(), RegistryValueKind.MultiString);
						}
	                    _logger.LogSuccess(string.Format("Successfully set registry key {0}\\{1}\\{2} to {3}", rootKey, path, valueName, string.Join(";", correctValues)));
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(string.Format("Exception thrown while attempting to set registry key {0}\\{1}\\{2} to {3}", rootKey, path, valueName, string.Join(";", correctValues)));
				_logger.LogError(ex.ToString());
			}
		}

		/// <summary>
		/// Deletes recursively. A folder that is already absent is logged as success, and failures
		/// are logged rather than rethrown.
		/// </summary>
		private void DeleteFolder(string path)
		{
			try
			{
				if (Directory.Exists(path))
				{
					Directory.Delete(path, true);
					_logger.LogSuccess(string.Format("Folder deleted at '{0}'.", path));
				}
				else
				{
					_logger.LogSuccess(string.Format("Folder does not exist at '{0}', as expected.", path));
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(string.Format("Exception thrown while attempting to delete folder at '{0}'", path));
				_logger.LogError(ex.ToString());
			}
		}

		/// <summary>
		/// Same pattern as DeleteFolder: an absent file counts as success and errors are only
		/// logged.
		/// </summary>
		private void DeleteFile(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					File.Delete(path);
					_logger.LogSuccess(string.Format("File deleted at '{0}'.", path));
				}
				else
				{
					_logger.LogSuccess(string.Format("File does not exist at '{0}', as expected.", path));
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(string.Format("Exception thrown while attempting to delete file at '{0}'", path));
				_logger.LogError(ex.ToString());
			}
		}
	}
}
