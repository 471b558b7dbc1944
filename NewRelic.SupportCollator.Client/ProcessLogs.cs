/*
 * Builds a text report of the agent log files that belong to one process id. All environment and
 * file-system access goes through the injected wrappers, so ToString can run against substitutes.
 * ToString resolves the Logs folder under the common application data folder, picks the files
 * ending in ".<pid>.log", and appends each file's full text under its path.
 */
using System.IO;
using System.Text;
using SystemInterface.IO;
using NewRelic.SupportCollator.Client.Wrapper.System.Environment;
using NewRelic.SupportCollator.Client.Wrapper.System.IO;

namespace NewRelic.SupportCollator.Client
{
    /// <summary>
    /// Reports the agent logs of one process: the files in the agent's Logs folder whose name
    /// carries the process id, such as NewRelic.Profiler.1234.log.
    /// </summary>
    public class ProcessLogs
    {
        /// <summary>
        /// Relative path, combined in ToString with the common application data folder of this
        /// machine.
        /// </summary>
        private const string LOGS_DIRECTORY = @"New Relic\.NET Agent\Logs";

        private readonly int _pid;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IDirectory _directoryWrap;
        private readonly IFile _fileWrap;
        private readonly IPath _pathWrap;
        private readonly IStreamReaderStatic _streamReaderWrap;

        public ProcessLogs(int pid, IEnvironmentWrap envWrap, IDirectory dirWrap, IFile fileWrap, IPath pathWrap, IStreamReaderStatic streamReaderWrap)
        {
            _pid = pid;
            _environmentWrap = envWrap;
            _directoryWrap = dirWrap;
            _fileWrap = fileWrap;
            _pathWrap = pathWrap;
            _streamReaderWrap = streamReaderWrap;
        }

        public override string ToString()
        {
            var output = new StringBuilder();
            var logsDirectory = _pathWrap.Combine(_environmentWrap.GetFolderPath(global::System.Environment.SpecialFolder.CommonApplicationData), LOGS_DIRECTORY);
            // A missing folder gives an empty array instead of a failing GetFiles call, which
            // leads to the not-found line below. For pid 1234 the search pattern is "*.1234.log".
            var logFiles = _directoryWrap.Exists(logsDirectory) ? _directoryWrap.GetFiles(logsDirectory, "*." + _pid + ".log") : new string[0];

            output.AppendLine();
            output.AppendLine("--Logs for process " + _pid + "--");
            output.AppendLine();

            if (logFiles.Length == 0)
            {
                output.AppendLine("!!! No logs found for process " + _pid + " !!!");
            }

            foreach (var logFile in logFiles)
            {
                // Each file's text is headed by its full path as GetFiles returned it.
                output.AppendLine("-" + logFile + "-");
                // FileShare.ReadWrite lets the log be read while the process still writes it.
                using (var streamReader = _streamReaderWrap.CreateStreamReader(_fileWrap.Open(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    // The whole file is read into memory, so a large log makes the report just as
                    // large.
                    output.AppendLine(streamReader.ReadToEnd());
                }
            }

            output.AppendLine();

            return output.ToString();
        }
    }
}
