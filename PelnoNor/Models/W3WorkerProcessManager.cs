using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TrayManager;

namespace PelnoNor.Models
{
    /// <summary>
    /// Builds one W3WorkerProcess for each application that has a live worker process. The OS
    /// provider instead builds one for each running w3wp process.
    /// </summary>
    public static class W3WorkerProcessManager
    {
        /// <summary>
        /// Retrieves all relevant W3 web platform process data, using the given IServerManager implementation as a data 
        /// source.
        /// </summary>
        /// <param name="provider">The W3 process provider</param>
        public static List<W3WorkerProcess> GetW3WorkerProcesses(W3WorkerProcessProvider provider = W3WorkerProcessProvider.Default)
        {
            switch (provider)
            {
                case W3WorkerProcessProvider.IIS7:
                    {
                        return GetFromServerManager(new IIS7ServerManager());
                    }
                case W3WorkerProcessProvider.IIS6:
                    {
                        return GetFromServerManager(new IIS6ServerManager());
                    }
                case W3WorkerProcessProvider.OS:
                    {
                        return GetFromOs();
                    }
                case W3WorkerProcessProvider.Default:
                default:
                    {
                        // Default chooses the provider by the installed IIS version: IIS 6 goes
                        // through WMI, and 7 or later through Microsoft.Web.Administration.
                        if (!WindowsApi.IsIis7OrGreater())
                        {
                            return GetFromServerManager(new IIS6ServerManager());
                        }
                        return GetFromServerManager(new IIS7ServerManager());
                    }
            }
        }
		
		// "/" paths are weird, at least on x64 IIS7
        private static string GetAppNameFromAppPoolPath(string path)
        {
			if (path == null)
			{
				return "Root";
			}
			// Every slash is removed, so "/ROOT" gives "ROOT" and "/a/b" gives "ab". A null path,
			// or one that was all slashes, gives "Root".
			var name = path.Replace("/", "");
			if (string.IsNullOrWhiteSpace(name))
			{
				return "Root";
			}
			return name;
        }

        /// <summary>
        /// Constructs a new W3WorkerProcess
        /// </summary>
        /// <param name="poolPath">The application pool path. Equivalent to Microsoft.Web.Administration.Application.Path</param>
        /// <param name="poolName">The application pool name. Equivalent to Microsoft.Web.Administration.ApplicationPool.Name</param>
        /// <param name="siteId">The IIS7 Site Id. Equivalent to Microsoft.Web.Administration.Site.Id</param>
        /// <param name="siteState">The site state. Equivalent to Microsoft.Web.Administration.Site.StateEntry</param>
        /// <param name="workerProcesses">Collection of worker processes whose application domains will be examined</param>
        /// <returns>A newly constructed W3WorkerProcess instance</returns>
        /// <exception cref="ArgumentNullException"></exception>
        private static W3WorkerProcess W3WorkerProcessFactory(
            string poolPath,
            string poolName,
            string siteId,
            string siteState,
            IEnumerable<PelnoNor.Models.WorkerProcess> workerProcesses)
        {
            if (poolPath == null)
            {
                throw new ArgumentNullException("poolPath");
            }
            if (poolName == null)
            {
                throw new ArgumentNullException("poolName");
            }
            if (siteId == null)
            {
                throw new ArgumentNullException("siteId");
            }
            if (siteState == null)
            {
                throw new ArgumentNullException("siteState");
            }
            if (workerProcesses == null)
            {
                throw new ArgumentNullException("workerProcesses");
            }

            var appName = GetAppNameFromAppPoolPath(poolPath);

            // Takes the first process with a domain ending in poolPath, otherwise the first
            // process of all. First throws if workerProcesses is empty, but callers only pass
            // pools that have processes.
            var correctWorkerProcess = 
                workerProcesses
                    // Defensive: Microsoft sample code does this...
                    .Where(workerProcess => workerProcess != null)
                    // Filter out invalid application domains
                    .Where(workerProcess => workerProcess.ApplicationDomains != null)
                    // Filter out processes that don't have an appropriate app domain
                    .Where(workerProcess => workerProcess.ApplicationDomains
                        .Where(applicationDomain => applicationDomain != null)
                        .Any(applicationDomain => applicationDomain.EndsWith(poolPath)))
                    .FirstOrDefault() ??
                workerProcesses
                    .First();


            if (correctWorkerProcess == null)
            {
                throw new NullReferenceException("correctWorkerProcess");
            }
            if (correctWorkerProcess.ApplicationDomains == null)
            {
                throw new NullReferenceException("appDomains");
            }

            // Defensive: If app domain mapping fails for some reason use a hack instead. The domain
            // of "/" ends in "/ROOT" and that of "/a/b" in "/ROOT/a/b", in any case.
            var appDomain = 
                correctWorkerProcess.ApplicationDomains.FirstOrDefault(domain => domain.EndsWith("/ROOT" + poolPath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            appDomain = appDomain ?? string.Format("/LM/W3SVC/{0}/ROOT/{1}", siteId, appName);

            // Get the process, the process id, and the calculated stuff
            using (var process = Process.GetProcessById(correctWorkerProcess.Id))
            {
                var processId = process.Id;
                var loadedAssembliesState = NewRelicAssemblies.GetLoadedAssembliesState(process);
                var loadedVariablesState = NewRelicEnvironmentVariables.GetLoadedVariablesState(process);

                return new W3WorkerProcess(processId, siteState, poolName, appName, appDomain, loadedAssembliesState, loadedVariablesState);
            }
        }

        private static List<W3WorkerProcess> GetFromServerManager(IServerManager manager)
        {
            var processes = new List<W3WorkerProcess>();

            // Gather the correct process information on a per-pool, per-site basis
            var sites = manager.Sites;
            if (sites == null)
            {
                throw new NullReferenceException("sites");
            }
            var pools = manager.Pools;
            if (pools == null)
            {
                throw new NullReferenceException("pools");
            }

            foreach (var site in sites)
            {
                // This is an inner join on pool name, so applications whose pool has no match
                // yield nothing. A pool that has several applications yields one entry for each
                // application.
                foreach (var application in pools
                    .Join(                    // Join the pools to the applications
                        site.Applications,
                        pool => pool.Name,
                        app => app.ApplicationPoolName,
                        (pool, app) => new {pool, app})
                    .Where(a => a.pool.WorkerProcesses.Any())   // Filter by pools that have processes
                    .Select(a => new                            // Select the relevant data as a single anonymous object
                        {
                            a.pool.WorkerProcesses,
                            a.app.Path,
                            a.app.ApplicationPoolName
                        }))
                {
                    var workerProcess = W3WorkerProcessFactory(application.Path, application.ApplicationPoolName, site.Id, site.State, application.WorkerProcesses);

                    processes.Add(workerProcess);
                }
            }
            
            return processes;
        }

        private static W3WorkerProcess W3WorkerProcessFactory(Process process)
        {
            var processId = process.Id;
            // Pool, site and domain are unknown from the process list alone, so fixed placeholders
            // are used.
            var siteState = "Running";
            var poolName = ""; // We don't know the pool for these
            var appName = "w3wp";
            var appDomain = string.Empty;

            var loadedAssembliesState = NewRelicAssemblies.GetLoadedAssembliesState(process);
            var loadedVariablesState = NewRelicEnvironmentVariables.GetLoadedVariablesState(process);

            return new W3WorkerProcess(processId, siteState, poolName, appName, appDomain, loadedAssembliesState, loadedVariablesState);
        }

        private static List<W3WorkerProcess> GetFromOs()
        {
            // Look at live processes. This gets _all_ processes, and each is disposed after.
            var processes = Process.GetProcesses();
            try
            {
                return processes
                    .Where(p => p != null)
                    .Where(p => p.ProcessName.Equals("w3wp"))
                    .Select(W3WorkerProcessFactory)
                    .ToList();
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
    }
}
