using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SystemInterface.IO;
using NewRelic.SupportCollator.Client.Wrapper.Microsoft.Web.Administration;
using NewRelic.SupportCollator.Client.Wrapper.System.Environment;

namespace NewRelic.SupportCollator.Client
{
    /// <summary>
    /// Reports, for each agent config file that ConfigFiles finds, whether its service element has
    /// ssl="true".
    /// </summary>
    public class SSLConfigurations
    {
        private readonly IFile _fileWrap;
        private readonly ConfigFiles _configFiles;

        public SSLConfigurations(IFile fileWrap, IEnvironmentWrap envWrap, IServerManager serverManager, IISInfo iisInfo)
        {
            _fileWrap = fileWrap;
            _configFiles = new ConfigFiles(envWrap, fileWrap, serverManager, iisInfo);
        }

        public Dictionary<string, bool> GetSSLConfigurations()
        {
            var sslConfigurations = new Dictionary<string, bool>();

            // The indexer, not Add, so a path listed twice (ProgramFiles equal to ProgramFilesX86
            // on a 32-bit OS) is recorded once.
            foreach (var filePath in _configFiles.GetNewRelicConfigFilePaths())
            {
                sslConfigurations[filePath] = IsSSLEnabled(filePath);
            }

            return sslConfigurations;
        }

        /// <summary>
        /// A file that cannot be read or parsed counts as not using SSL.
        /// </summary>
        private bool IsSSLEnabled(string filePath)
        {
            try
            {
                var service = XDocument.Parse(_fileWrap.ReadAllText(filePath)).Descendants().FirstOrDefault(element => element.Name.LocalName == "service");

                return service != null && "true".Equals((string)service.Attribute("ssl"), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override string ToString()
        {
            var output = new StringBuilder();

            output.AppendLine();
            output.AppendLine("------------SSL Configurations-----------");
            output.AppendLine();

            foreach (var sslConfiguration in GetSSLConfigurations())
            {
                output.AppendLine(sslConfiguration.Key + "\t: ssl = " + sslConfiguration.Value);
            }

            output.AppendLine();

            return output.ToString();
        }
    }
}
