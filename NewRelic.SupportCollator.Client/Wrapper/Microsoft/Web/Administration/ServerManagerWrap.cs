/*
 * Mirrors the IIS configuration as a tree of plain interfaces (sites, then their applications,
 * then the physical paths of their virtual directories), so callers can walk it without touching
 * Microsoft.Web.Administration types. Each wrapper's constructor converts its children straight
 * into lists, so the whole tree is read once when ServerManagerWrap is built.
 * ServerManagerWrapIIS6 meets the same interface with no sites.
 */
using System.Collections.Generic;
using System.Linq;
using WebAdministration = Microsoft.Web.Administration;

namespace NewRelic.SupportCollator.Client.Wrapper.Microsoft.Web.Administration
{
    public interface IServerManager
    {
        List<ISite> Sites { get; }
    }

    public interface ISite
    {
        List<IApplication> Applications { get; }
    }

    public interface IApplication
    {
        List<IVirtualDirectory> VirtualDirectories { get; }
    }

    public interface IVirtualDirectory
    {
        string PhysicalPath { get; }
    }

    /// <summary>
    /// IIS 7 and later. IIS is read at construction, so construction fails where IIS cannot be
    /// reached.
    /// </summary>
    public class ServerManagerWrap : IServerManager
    {
        public ServerManagerWrap()
        {
            // A new ServerManager is read here, and ToList materialises every level at once, so
            // later IIS changes are not seen by this object.
            Sites = new WebAdministration::ServerManager().Sites.Select(site => (ISite)new SiteWrap(site)).ToList();
        }

        public List<ISite> Sites { get; private set; }
    }

    /// <summary>
    /// IIS 6. ConfigFiles never lists web-application paths under IIS 6, so it holds no sites.
    /// </summary>
    public class ServerManagerWrapIIS6 : IServerManager
    {
        /// <summary>
        /// Each read returns a fresh empty list, so additions by a caller never show up in later
        /// reads.
        /// </summary>
        public List<ISite> Sites { get { return new List<ISite>(); } }
    }

    public class SiteWrap : ISite
    {
        public SiteWrap(WebAdministration::Site site)
        {
            Applications = site.Applications.Select(application => (IApplication)new ApplicationWrap(application)).ToList();
        }

        public List<IApplication> Applications { get; private set; }
    }

    public class ApplicationWrap : IApplication
    {
        public ApplicationWrap(WebAdministration::Application application)
        {
            // Only the physical path string is kept from each virtual directory, so no wrapper in
            // this tree holds IIS objects after construction.
            VirtualDirectories = application.VirtualDirectories.Select(virtualDirectory => (IVirtualDirectory)new VirtualDirectoryWrap(virtualDirectory.PhysicalPath)).ToList();
        }

        public List<IVirtualDirectory> VirtualDirectories { get; private set; }
    }

    public class VirtualDirectoryWrap : IVirtualDirectory
    {
        public VirtualDirectoryWrap(string physicalPath)
        {
            PhysicalPath = physicalPath;
        }

        public string PhysicalPath { get; private set; }
    }
}
