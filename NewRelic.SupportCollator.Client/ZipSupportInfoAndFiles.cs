using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NewRelic.SupportCollator.Client.Wrapper.Ionic.Zip;
using NewRelic.SupportCollator.Client.Wrapper.System.Environment;
using NewRelic.SupportCollator.Client.Wrapper.System.IO;
using Ninject;
using Ninject.Parameters;
using SystemInterface.IO;
using SystemWrapper.IO;
using NewRelic.SupportCollator.Client.Wrapper.System.Diagnostics;
using NewRelic.SupportCollator.Client.Wrapper.System.Security.Cryptography.X509Certificates;
using NewRelic.SupportCollator.Client.Wrapper.Microsoft.Win32;
using NewRelic.SupportCollator.Client.Wrapper.System.Management;
using SystemInterface.Microsoft.Win32;
using SystemWrapper.Microsoft.Win32;
using NewRelic.SupportCollator.Client.Wrapper.Microsoft.Web.Administration;

namespace NewRelic.SupportCollator.Client
{
	/// <summary>
	/// Builds the support archive from the newest log files, the agent config file (when present)
	/// and the collected system report. All file access goes through injected wrappers.
	/// </summary>
	public class ZipSupportInfoAndFiles : IZipSupportInfoAndFiles
	{
		private const string NEW_RELIC_EXTENSION = "\\New Relic\\.NET Agent\\";
		private const string LOGS_DIRECTORY = "\\Logs\\";
		private const string CONFIG_FILE_NAME = "\\newrelic.config";
		private const string COLLECTED_INFO_FILE = "System_Information.txt";

		private const int MAX_BYTES_TO_UPLOAD = 10*1024*1024; // 10MB
		private const int MAX_BYTES_PER_LOG_FILE = 1024*1024; // 1MB

		private readonly IZipFileStatic _zipFileStaticWrap;
		private readonly IEnvironmentWrap _environmentWrap;
		private readonly IFile _fileWrap;
		private readonly IDirectoryInfoStatic _directoryInfoStaticWrap;
		private readonly IStreamReaderStatic _streamReaderStaticWrap;
		private readonly CollectUserInfo _collectUserInfo;

		#region dependency injection
		// youch, this section is the still 
		// bad section of an otherwise 
		// dependency injected class
		
		#region private vars
		private string _commonAppData
		{
			get { return _environmentWrap.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); }
		}

		private string _newRelicPath
		{
			// The extension starts with a backslash, so this yields e.g. C:\ProgramData\New
			// Relic\.NET Agent\ when CommonApplicationData is C:\ProgramData.
			get { return _commonAppData + NEW_RELIC_EXTENSION; }
		}

		private string _logsDir
		{
			get { return _newRelicPath + LOGS_DIRECTORY; }
		}

		private string _configFilePath
		{
			// CONFIG_FILE_NAME also starts with a backslash, so the path contains a doubled
			// separator after ".NET Agent".
			get { return _newRelicPath + CONFIG_FILE_NAME; }
		}
		#endregion
		
		/// <summary>
		/// This is only used to collect support info.
		/// </summary>
		/// <param name="zipFileStaticWrap"></param>
		/// <param name="environmentWrap"></param>
		/// <param name="fileWrap"></param>
		/// <param name="directoryInfoStaticWrap"></param>
		/// <param name="streamReaderStaticWrap"></param>
		/// <param name="collectUserInfo"></param>
		public ZipSupportInfoAndFiles(IZipFileStatic zipFileStaticWrap, IEnvironmentWrap environmentWrap, IFile fileWrap, 
			IDirectoryInfoStatic directoryInfoStaticWrap, IStreamReaderStatic streamReaderStaticWrap, CollectUserInfo collectUserInfo)
		{
			_zipFileStaticWrap = zipFileStaticWrap;
			_environmentWrap = environmentWrap;
			_fileWrap = fileWrap;
			_directoryInfoStaticWrap = directoryInfoStaticWrap;
			_streamReaderStaticWrap = streamReaderStaticWrap;
			_collectUserInfo = collectUserInfo;
		}

        public void ZipAndSave(string filePath)
		{
			// http://dotnetzip.codeplex.com/
			using(var zipFile = _zipFileStaticWrap.CreateZipFile())
			{
				foreach (var item in FindMostRecentLogs())
				{
					zipFile.AddEntry(item.Key, item.Value);
				}
				if (_fileWrap.Exists(_configFilePath))
				{
					// Renaming the entry stores the config at the archive root instead of under
					// its full source directory path.
					zipFile.AddFile(_configFilePath).FileName = "newrelic.config";
				}
				// Added last, so a slow or failing info collection happens after the log entries
				// are already in the archive.
				zipFile.AddEntry(COLLECTED_INFO_FILE, GetCollectedInfo());
				
				// Nothing is written to disk until Save, so an exception earlier leaves no partial
				// archive.
				zipFile.Save(filePath);
			}
        }

		private string GetCollectedInfo()
		{
			return _collectUserInfo.CollectAllInfo();
		}

		#region ninject setup

		private static readonly IKernel _kernel = new StandardKernel();

		// because I didn't use ninject in the rest of the app,
		// the ints, bools, and strings are wonky, also
		// this is a short term solution.
		// the actual dependency being pulled is set close to the dependencies
		// they get injected in. i wish I could set them all up in one spot
		// but the job is reflective over the injected classes
		// static never really works with ninject
		static ZipSupportInfoAndFiles()
		{
			_kernel.Bind<IDirectory>().To<DirectoryWrap>();
			_kernel.Bind<IZipFileStatic>().To<ZipFileStatic>();
			_kernel.Bind<IEnvironmentWrap>().To<EnvironmentWrap>();
			_kernel.Bind<IFile>().To<FileWrap>();
			_kernel.Bind<IPath>().To<PathWrap>();
			_kernel.Bind<IStreamReaderStatic>().To<StreamReaderStatic>();
			_kernel.Bind<IProcessStatic>().To<ProcessStatic>();
			_kernel.Bind<ICertificateStoreStatic>().To<CertificateStoreStatic>();
			_kernel.Bind<IRegistry>().To<RegistryWrap>();
			_kernel.Bind<IManagementSearcher>().To<ManagementSearcher>();
			_kernel.Bind<IRegistryExtended>().To<RegistryExtended>();
			_kernel.Bind<IServerManager>().To<ServerManagerWrapIIS6>();
			// Ninject prefers the conditional binding when its condition holds, so the IIS 7
			// wrapper is chosen only when it can be constructed. Otherwise the IIS 6 wrapper is
			// used.
			_kernel.Bind<IServerManager>().To<ServerManagerWrap>().When(x => IISSevenCompatible());
			_kernel.Bind<IDirectoryInfoStatic>().To<DirectoryInfoStatic>();
		}

		public static void ZipAndSaveStatic(string filePath)
		{
			// ZipSupportInfoAndFiles itself is not bound. Ninject resolves it as a concrete class
			// using the bindings above.
			_kernel.Get<ZipSupportInfoAndFiles>().ZipAndSave(filePath);
		}

		/// <summary>
		/// Probes by construction: any exception while creating the IIS 7 server manager counts as
		/// not compatible.
		/// </summary>
		private static bool IISSevenCompatible()
		{
			try
			{
				new ServerManagerWrap();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
		#endregion
		#endregion

		private Dictionary<string, string> FindMostRecentLogs()
		{
			var entries = new Dictionary<string, string>();
			try
			{

				var dir = _directoryInfoStaticWrap.CreateDirectoryInfo(_logsDir);
				long total_bytes = 0;

				// Newest first, so the byte budget is spent on the most recent logs.
				foreach (var file in dir.GetFiles().OrderByDescending(x => x.LastWriteTime.DateTimeInstance))
				{
					// Checked before adding, so the total can exceed 10 MB by up to one file. For
					// example, at 9.5 MB a further 1 MB file is still taken, giving 10.5 MB.
					if (total_bytes >= MAX_BYTES_TO_UPLOAD) // limit of 10mb in files to upload.
					{
						break;
					}
					if (file.Length <= MAX_BYTES_PER_LOG_FILE)
					{
						// FileShare.ReadWrite lets the log be read while the agent still has it
						// open for writing.
						using (var stream = _fileWrap.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						using (var sr = _streamReaderStaticWrap.CreateStreamReader(stream))
						{
							// Dictionary.Add throws on a duplicate name. File names within one
							// directory are unique.
							entries.Add(file.Name, sr.ReadToEnd());
							total_bytes += file.Length;
						}

					}
					else
					{
						// Opened with FileShare.ReadWrite as above, since the newest log is the one the
						// agent is still writing.
						using (var streamReader = _streamReaderStaticWrap.CreateStreamReader(_fileWrap.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
						{
							// Keeps only the last 1 MB of an oversized log. The seek is counted in
							// bytes, not characters.
							streamReader.BaseStream.Seek(-MAX_BYTES_PER_LOG_FILE, System.IO.SeekOrigin.End);
							// Drops the first, probably partial, line that the seek landed in the
							// middle of.
							streamReader.ReadLine();

							entries.Add(file.Name, streamReader.ReadToEnd());
							// Counted as the full 1 MB even though the skipped partial line makes
							// the kept text slightly smaller.
							total_bytes += MAX_BYTES_PER_LOG_FILE;
						}
					}

				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Error accessing user logs at " + _logsDir);
				Console.WriteLine();
				Console.WriteLine(e.ToString());
			}

			return entries;
		}
	}

	public interface IZipSupportInfoAndFiles
	{
		void ZipAndSave(string filePath);
	}
}
