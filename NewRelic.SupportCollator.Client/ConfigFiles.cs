/*
 * Lists the config files that exist on disk among a set of candidate locations.
 * PossibleConfigDirectoryPaths lazily yields fixed install and common application data folders.
 * Unless the IIS version string contains 6.0, it then yields every virtual directory's physical
 * path from the server manager. Each directory is expanded to two candidate file names, and a name
 * is kept only if the file wrapper says it exists. ToString prints the surviving paths one per
 * line.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using SystemInterface.IO;
using NewRelic.SupportCollator.Client.Wrapper.Microsoft.Web.Administration;
using NewRelic.SupportCollator.Client.Wrapper.System.Environment;

namespace NewRelic.SupportCollator.Client
{
    public class ConfigFiles
    {
        private const string NEW_RELIC_EXTENSION = @"\New Relic\.NET Agent\";
        private const string NEW_RELIC_EXTENSION_NO_SLASH = @"\New Relic .NET Agent\";

        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IFile _fileWrap;
        private readonly IServerManager _serverManager;
        private readonly IISInfo _iisInfo;

        /// <summary>
        /// These folder paths are read from the environment wrapper on every access and are not
        /// cached.
        /// </summary>
        private string _programFiles{ get { return _environmentWrap.GetFolderPath(global::System.Environment.SpecialFolder.ProgramFiles); }}
        private string _programFilesX86 { get { return _environmentWrap.GetFolderPath(global::System.Environment.SpecialFolder.ProgramFilesX86); } }
        private string _commonAppData { get { return _environmentWrap.GetFolderPath(global::System.Environment.SpecialFolder.CommonApplicationData); } }
        /// <summary>
        /// Ends in a backslash because the extension constant does, so Path.Combine appends a file
        /// name directly.
        /// </summary>
        private string _newRelicPath { get { return _commonAppData + NEW_RELIC_EXTENSION; } }
        
        public ConfigFiles(IEnvironmentWrap envWrap, IFile fileWrap, IServerManager serverManager, IISInfo iisInfo)
        {
            _environmentWrap = envWrap;
            _fileWrap = fileWrap;
            _serverManager = serverManager;
            _iisInfo = iisInfo;
        }

        public override string ToString()
        {
            var output = new StringBuilder();

            output.AppendLine("------------Config File locations-----------");
            output.AppendLine();
            
            GetNewRelicConfigFilePaths().ToList().ForEach(filePath => output.AppendLine(filePath));

            output.AppendLine();

            return output.ToString();
        }

        public virtual IEnumerable<string> GetNewRelicConfigFilePaths()
        {
            // Evaluated lazily. The directory list, the IIS version read and each Exists check
            // happen only when the result is enumerated, and again on each new enumeration.
            return PossibleConfigDirectoryPaths().SelectMany(GetPossibleFileConfigPathsForDirectory).Where(filePath => _fileWrap.Exists(filePath));
        }

        private IEnumerable<string> GetPossibleFileConfigPathsForDirectory(string directoryPath)
        {
            // Path.Combine adds a separator only when directoryPath lacks one. Both the
            // backslash-terminated install folders and bare physical paths therefore give valid
            // file paths.
            yield return Path.Combine(directoryPath, "newrelic.config");
            yield return Path.Combine(directoryPath, "newrelic.xml");
        }

        private IEnumerable<string> PossibleConfigDirectoryPaths()
        {
            yield return _programFiles + NEW_RELIC_EXTENSION;
            yield return _programFilesX86 + NEW_RELIC_EXTENSION;

            //Scenario where there is no slash before .NET (Previous installation)
            yield return _programFiles + NEW_RELIC_EXTENSION_NO_SLASH;
            yield return _programFilesX86 + NEW_RELIC_EXTENSION_NO_SLASH;
            
            yield return _newRelicPath;

            var version = _iisInfo.VersionString;
            // The test is Contains, not equality: a matching version skips the site scan, and only
            // the five fixed folders are checked.
            if (version.Contains("6.0")) yield break;
            
            foreach (var configPath in GetPossibleWebAppConfigFilePaths())
            {
                yield return configPath;
            }
        }
        
        private IEnumerable<string> GetPossibleWebAppConfigFilePaths()
        {
            var configDirectoryPaths = new List<string>();

            // Paths are collected eagerly into a list, so every site is read once when this method
            // runs. The expansion below calls System.Environment directly, not _environmentWrap.
            foreach (var site in _serverManager.Sites)
            {
                foreach (var application in site.Applications)
                {
                    foreach (var virtDir in application.VirtualDirectories)
                    {
                        // PhysicalPath may be stored with environment variables, such as
                        // %SystemDrive%\inetpub\wwwroot, so they are expanded first.
                        configDirectoryPaths.Add(global::System.Environment.ExpandEnvironmentVariables(virtDir.PhysicalPath));
                    }
                    
                }
            }

            return configDirectoryPaths;
        }
    }
}
