// Plain stand-in for IIS's management library (IIS is a host program and its package is not
// served here). It reads sites, applications, virtual directories and application pools from
// IIS's own applicationHost.config under %windir%, and fails where that file is absent, that is
// where IIS is not installed. Live worker processes are not in that file, so none are listed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public class ServerManager : IDisposable
    {
        private const string ApplicationHostConfigPath = @"%windir%\System32\inetsrv\config\applicationHost.config";

        public ServerManager()
        {
            var applicationHost = XDocument.Parse(File.ReadAllText(Environment.ExpandEnvironmentVariables(ApplicationHostConfigPath))).Root.Element("system.applicationHost");
            Sites = applicationHost.Elements("sites").Elements("site").Select(site => new Site(site)).ToList();
            ApplicationPools = applicationHost.Elements("applicationPools").Elements("add").Select(pool => new ApplicationPool(pool)).ToList();
        }

        public List<Site> Sites { get; private set; }
        public List<ApplicationPool> ApplicationPools { get; private set; }

        public void Dispose() { }
    }

    public class Site
    {
        internal Site(XElement site)
        {
            Id = (long)site.Attribute("id");
            Applications = site.Elements("application").Select(application => new Application(application)).ToList();
        }

        public long Id { get; private set; }
        /// <summary>
        /// Always Started in this stub, whereas the library reports the site's actual state.
        /// </summary>
        public ObjectState State { get { return ObjectState.Started; } }
        public List<Application> Applications { get; private set; }
    }

    public class Application
    {
        internal Application(XElement application)
        {
            Path = (string)application.Attribute("path");
            ApplicationPoolName = (string)application.Attribute("applicationPool");
            VirtualDirectories = application.Elements("virtualDirectory").Select(virtualDirectory => new VirtualDirectory((string)virtualDirectory.Attribute("physicalPath"))).ToList();
        }

        public string Path { get; private set; }
        public string ApplicationPoolName { get; private set; }
        public List<VirtualDirectory> VirtualDirectories { get; private set; }
    }

    public class VirtualDirectory
    {
        internal VirtualDirectory(string physicalPath)
        {
            PhysicalPath = physicalPath;
        }

        public string PhysicalPath { get; private set; }
    }

    public class ApplicationPool
    {
        internal ApplicationPool(XElement pool)
        {
            Name = (string)pool.Attribute("name");
        }

        public string Name { get; private set; }
        /// <summary>
        /// Always Started here, whereas the library reports the pool's actual state.
        /// </summary>
        public ObjectState State { get { return ObjectState.Started; } }
        public List<WorkerProcess> WorkerProcesses { get { return new List<WorkerProcess>(); } }
    }

    public class WorkerProcess
    {
        public int ProcessId { get; private set; }
        public List<ApplicationDomain> ApplicationDomains { get; private set; }
    }

    public class ApplicationDomain
    {
        public string Id { get; private set; }
    }
}
