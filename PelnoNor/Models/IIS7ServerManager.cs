/*
 * Adapts Microsoft.Web.Administration data into the program's own Site, Application, Pool and
 * WorkerProcess models. Sites and Pools read the ServerManager created in the constructor and
 * convert its entries into fresh lists on every access. Null collections from the library are
 * replaced with empty ones at each level. A site whose state cannot be read is reported as
 * "Unknown" instead of failing the whole listing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Web.Administration;
using ApplicationPool = Microsoft.Web.Administration.ApplicationPool;

namespace PelnoNor.Models
{
    /// <summary>
    /// A wrapper class around the Microsoft.Web.Administration.ServerManager class that provides better abstractions and test seams
    /// </summary>
    public class IIS7ServerManager : IServerManager
    {
        /// <summary>
        /// Created once per instance, and both Sites and Pools read from this same ServerManager.
        /// </summary>
        private readonly ServerManager _manager;

        /// <summary>
        /// Returns the IIS Sites
        /// </summary>
        private IEnumerable<Microsoft.Web.Administration.Site> MicrosoftSites
        {
            get
            {
                IEnumerable<Microsoft.Web.Administration.Site> sites = _manager.Sites;
                // A null Sites collection becomes an empty array, so the LINQ chain in Sites can
                // run without its own null check.
                return sites ?? new Microsoft.Web.Administration.Site[] { };
            }            
        }

        /// <summary>
        /// Returns the IIS Application Pools
        /// </summary>
        private IEnumerable<ApplicationPool> MicrosoftApplicationPools
        {
            get
            {
                IEnumerable<ApplicationPool> applicationPools = _manager.ApplicationPools;
                return applicationPools ?? new ApplicationPool[] { };
            }            
        }

        public IEnumerable<PelnoNor.Models.Site> Sites 
        {
            get
            {
                // ToList converts every site right away, so any exception from CreateSite surfaces
                // here rather than during later enumeration.
                return MicrosoftSites.Where(site => site != null).Select(CreateSite).ToList();
            }
        }
        
        public IEnumerable<PelnoNor.Models.Pool> Pools
        {
            get
            {
                return MicrosoftApplicationPools.Select(CreatePool).ToList();
            }
        }
        
        public IIS7ServerManager()
        {
            _manager = new ServerManager();
        }

        // "/" paths are weird, at least on x64 IIS7.
        private static string FixPath(string path)
        {
            // Only the exact path "/" is rewritten, to "/ROOT", so that it shares a suffix with a
            // domain id such as "/LM/W3SVC/1/ROOT". Paths such as "/app" pass through unchanged.
            return path.Equals("/") ? "/ROOT" : path;
        }

        /// <summary>
        /// State names come from the ObjectState enum, such as "Started" or "Stopped". Any
        /// exception while reading the state yields "Unknown".
        /// </summary>
        private static string GetSiteState(Microsoft.Web.Administration.Site site)
        {
            try
            {
                return site.State.ToString();
            }
            catch (Exception)
            {
                return ObjectState.Unknown.ToString();
            }
        }

        private static PelnoNor.Models.Application CreateApplication(Microsoft.Web.Administration.Application application)
        {
            return new PelnoNor.Models.Application
                {
                    ApplicationPoolName = application.ApplicationPoolName,
                    Path = FixPath(application.Path ?? "Unkown")
                };
        }

        private static IEnumerable<PelnoNor.Models.Application> CreateApplications(IEnumerable<Microsoft.Web.Administration.Application> applications)
        {
            return applications == null ? (IEnumerable<PelnoNor.Models.Application>) new PelnoNor.Models.Application[] { } : applications.Select(CreateApplication).ToList();
        }

        private static PelnoNor.Models.Site CreateSite(Microsoft.Web.Administration.Site site)
        {
            return new PelnoNor.Models.Site
                {
                    Id = site.Id.ToString(CultureInfo.InvariantCulture),
                    State = GetSiteState(site),
                    Applications = CreateApplications(site.Applications)
                };
        }
        
        private static PelnoNor.Models.Pool CreatePool(ApplicationPool applicationPool)
        {
            return new Pool
                {
                    Name = applicationPool.Name,
                    WorkerProcesses = CreateWorkerProcesses(applicationPool)
                };
        }
        
        private static PelnoNor.Models.WorkerProcess CreateWorkerProcess(Microsoft.Web.Administration.WorkerProcess workerProcess)
        {
            return new PelnoNor.Models.WorkerProcess
                {
                    Id = workerProcess.ProcessId,
                    ApplicationDomains = GetApplicationDomainIds(workerProcess),
                };
        }
        
        private static IEnumerable<PelnoNor.Models.WorkerProcess> CreateWorkerProcesses(ApplicationPool applicationPool)
        {
            var microsoftWorkerProcesses = applicationPool.WorkerProcesses;
            // A null collection becomes an empty array, and otherwise every worker process is
            // converted at once into a list.
            return microsoftWorkerProcesses == null ? (IEnumerable<PelnoNor.Models.WorkerProcess>) new PelnoNor.Models.WorkerProcess[] { } : microsoftWorkerProcesses.Select(CreateWorkerProcess).ToList();
        }
        
        private static IEnumerable<string> GetApplicationDomainIds(Microsoft.Web.Administration.WorkerProcess workerProcess)
        {
            var applicationDomains = workerProcess.ApplicationDomains;
            // Null domains are skipped. Unlike the other helpers, this result is not copied to a
            // list, so the query runs only when the caller enumerates it.
            return applicationDomains == null ? new string[] { } : applicationDomains.Where(applicationDomain => applicationDomain != null).Select(applicationDomain => applicationDomain.Id);
        }
    }
}
