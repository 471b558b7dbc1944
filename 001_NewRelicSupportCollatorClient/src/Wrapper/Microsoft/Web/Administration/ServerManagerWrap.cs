using System.Collections.Generic;

namespace NewRelic.SupportCollator.Client.Wrapper.Microsoft.Web.Administration
{
    /// <summary>
    /// Has two implementations, IIS 7 and IIS 6. Binding decides which one is used.
    /// </summary>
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
        /// <summary>
        /// Lists stand in for the IIS collections so they can be mocked.
        /// </summary>
        string PhysicalPath { get; }
    }
}
