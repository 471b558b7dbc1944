/*
 * Locates and reads an agent log file. The path is built from a data folder and an app domain id.
 * ReadLines returns the whole file as a list, or an empty sequence if the file is missing or
 * cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace PelnoNor.Utils
{
    public class LogFile
	{
		private const string LogFileFormat = "{0}\\New Relic\\.NET Agent\\Logs\\newrelic_agent_{1}.log";
        private const string LogFileDir = "{0}\\New Relic\\.NET Agent\\Logs\\";

		private readonly string _path;
		private readonly string _folder;

		public LogFile(string appDataPath, string appDomainId)
		{
			if (appDataPath == null)
			{
				throw new ArgumentNullException("appDataPath");
			}
			if (appDomainId == null)
			{
				throw new ArgumentNullException("appDomainId");
			}
			// Both paths are computed once here, and Path and Folder only return them.
			_path = FormatLogFilePath(appDataPath, appDomainId);
            _folder = FormatLogDirectoryPath(appDataPath);
		}
		public string Path
		{
			get
			{
				return _path;
			}
		}

        public string Folder
        {
            get
            {
                return _folder;
            }
        }

		public IEnumerable<string> ReadLines()
		{
			try
			{
				if (File.Exists(_path))
				{
					// FileShare.ReadWrite lets the log be read while the agent still writes it.
					var lines = new List<string>();
					using (var reader = new StreamReader(File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
					{
						string line;
						while ((line = reader.ReadLine()) != null)
						{
							lines.Add(line);
						}
					}
					return lines;
				}
			}
			catch
			{
			}
			// A missing file and any read error both end here, so callers cannot tell them apart
			// from an empty log.
			return Enumerable.Empty<string>();
		}
		private static string FormatLogFilePath(string appDataPath, string appDomainId)
		{
			if (appDataPath == null)
			{
				throw new ArgumentNullException("appDataPath");
			}
			if (appDomainId == null)
			{
				throw new ArgumentNullException("appDomainId");
			}
			// Only trailing slashes are trimmed. Inner and leading ones become underscores, e.g.
			// "/LM/W3SVC/1/ROOT/" yields newrelic_agent__LM_W3SVC_1_ROOT.log.
			appDomainId = appDomainId.TrimEnd('/');
			return string.Format(LogFileFormat, appDataPath, appDomainId.Replace("/", "_"));
		}
        private static string FormatLogDirectoryPath(string appDataPath)
        {
            return string.Format(LogFileDir, appDataPath);
        }
	}
}
