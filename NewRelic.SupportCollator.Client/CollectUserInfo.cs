/*
 * Builds the full diagnostic text report by writing a fixed sequence of sections between separator
 * bars of 80 asterisks. The OS, IIS, .NET, environment and config sections are injected already
 * built, and each one contributes through its ToString. Their data is therefore read at the moment
 * CollectAllInfo writes them. The SSL, certificate and process sections are built here from the
 * injected wrappers. Exceptions thrown while formatting certificate or per-process information are
 * turned into report text instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SystemInterface.IO;
using NewRelic.SupportCollator.Client.Wrapper.System.Diagnostics;
using NewRelic.SupportCollator.Client.Wrapper.System.Security.Cryptography.X509Certificates;
using NewRelic.SupportCollator.Client.Wrapper.Microsoft.Web.Administration;
using NewRelic.SupportCollator.Client.Wrapper.System.Environment;
using NewRelic.SupportCollator.Client.Wrapper.System.IO;

namespace NewRelic.SupportCollator.Client
{
    public class CollectUserInfo
    {
        private readonly IDirectory _directoryWrap;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IFile _fileWrap;
        private readonly IPath _pathWrap;
        private readonly IStreamReaderStatic _streamReaderWrap;
        private readonly IProcessStatic _processStaticWrap;
        private readonly ICertificateStoreStatic _certificateStoreStaticWrap;
        private readonly IServerManager _serverManager;
        private readonly ConfigFiles _configFiles;
        private readonly IISInfo _iisInfo;
        private readonly OSInfo _osInfo;
        private readonly EnvironmentVariables _environmentVariables;
        private readonly DotNETVersions _dotNETVersions;

        public CollectUserInfo(IDirectory dirWrap, IEnvironmentWrap envWrap, IFile fileWrap, IPath pathWrap, IStreamReaderStatic streamReaderWrap, IProcessStatic processStaticWrap, ICertificateStoreStatic certificateStoreStaticWrap, IServerManager serverManager, ConfigFiles configFiles, IISInfo iisInfo, OSInfo osInfo, EnvironmentVariables environmentVariables, DotNETVersions dotNETVersions)
        {
            _directoryWrap = dirWrap;
            _environmentWrap = envWrap;
            _fileWrap = fileWrap;
            _pathWrap = pathWrap;
            _streamReaderWrap = streamReaderWrap;
            _processStaticWrap = processStaticWrap;
            _certificateStoreStaticWrap = certificateStoreStaticWrap;
            _serverManager = serverManager;
            _configFiles = configFiles;
            _iisInfo = iisInfo;
            _osInfo = osInfo;
            _environmentVariables = environmentVariables;
            _dotNETVersions = dotNETVersions;
        }

        public string CollectAllInfo()
        {
            var collectionOutput = new StringWriter();
            var separatorBar = new string('*', 80);

            collectionOutput.WriteLine(separatorBar);
            collectionOutput.WriteLine("Results of Collection Script");
            collectionOutput.WriteLine(separatorBar);

            // StringWriter.Write(object) writes each object's ToString. Sections are gathered in
            // this order: OS, IIS, .NET versions, SSL and certificates, environment variables,
            // config files, then worker processes after a separator.
            collectionOutput.Write(_osInfo);
            collectionOutput.Write(_iisInfo);
            collectionOutput.Write(_dotNETVersions);
            collectionOutput.Write(DetermineSSLConfiguration());
            collectionOutput.Write(_environmentVariables);
            collectionOutput.Write(_configFiles);
            collectionOutput.WriteLine();
            collectionOutput.WriteLine(separatorBar);
            collectionOutput.Write(VerifyW3WPProcesses());
            collectionOutput.WriteLine();
            collectionOutput.Write(separatorBar);

            return collectionOutput.ToString();
        }

        public string DetermineSSLConfiguration()
        {
            // The SSL section is created per call from the injected file, environment, server
            // manager and IIS objects.
            var sslConfigurations = new SSLConfigurations(_fileWrap, _environmentWrap, _serverManager, _iisInfo);

            var returnValue = new StringBuilder();

            returnValue.Append(sslConfigurations);

            // Certificate stores are inspected only when at least one SSL configuration value is
            // true. Otherwise the section holds just the SSL configuration text.
            if (sslConfigurations.GetSSLConfigurations().Values.Contains(true))
            {
                returnValue.Append(GetCertificateInfo());
            }

            return returnValue.ToString();
        }


        public string GetCertificateInfo()
        {
            var storeLocations = Enum.GetValues(typeof (StoreLocation)) as IEnumerable<StoreLocation>;
            var storeNames = Enum.GetValues(typeof (StoreName)) as IEnumerable<StoreName>;

            // Pairs every StoreLocation with every StoreName and creates one store wrapper per
            // pair. For example, 2 locations and 8 names give 16 stores. Only the exceptions
            // thrown by the ToString call in the try below become report text.
            var certificateStores = storeLocations.SelectMany(x => storeNames, (sl, sn) => new {sl, sn}).Select(pair => _certificateStoreStaticWrap.CreateCertificateStore(pair.sn, pair.sl)).ToList();

            var info = new CertificateInfo(certificateStores);

            try
            {
                // CertificateInfo.ToString is where the stores are actually opened and read, so
                // this is the step expected to throw.
                return info.ToString();
            }
            catch (Exception ex)
            {
                var returnValue = new StringBuilder();

                returnValue.AppendLine("!!! Exception thrown while collecting certification information !!!");
                returnValue.AppendLine();
                returnValue.AppendLine(ex.ToString());

                return returnValue.ToString();
            }
        }

        public string VerifyW3WPProcesses()
        {
            try
            {
                // The process name is given without the .exe extension, as a process-by-name
                // lookup expects.
                var processes = _processStaticWrap.GetProcessesByName("w3wp");

                // Peeks at a fresh enumerator to detect an empty result before any output is
                // built. The foreach below then enumerates the collection again.
                if (!processes.GetEnumerator().MoveNext())
                {
                    return "!!! No W3WP Processes Detected !!!\r\n";
                }

                var output = new StringBuilder();

                foreach (var process in processes)
                {
                    try
                    {
                        // Metrics and then logs are appended for each process. If the logs step
                        // throws after the metrics succeed, the metrics text is already in the
                        // output ahead of the exception text.
                        output.Append(new ProcessMetrics(process));
                        output.Append(new ProcessLogs(process.Id, _environmentWrap, _directoryWrap, _fileWrap, _pathWrap, _streamReaderWrap));
                    }
                    catch (Exception ex)
                    {
                        // A process that fails, for example because it has exited, is reported
                        // with its exception, and the other processes are still collected.
                        output.AppendLine("!!! Exception thrown while collecting process information !!!");
                        output.AppendLine(ex.ToString());
                    }
                }

                return output.ToString();
            }
            catch (Exception)
            {
                // Only a failure to list the processes ends up here.
                return "!!! Exception thrown while collecting process information !!!\r\n";
            }
        }
    }
}
