/*
 * Reads IIS sites, their applications and application pools through WMI queries against the
 * root\microsoftiisv2 namespace, for IIS versions older than 7. Each access to Sites or Pools runs
 * fresh queries and builds new lists, and nothing is kept between calls. Sites pulls every
 * IIsWebServer and then, for each site, every virtual directory setting. Pools pulls every
 * IIsApplicationPool and then, for each pool, scans every w3wp.exe process on the machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace PelnoNor.Models
{
    public class IIS6ServerManager : IServerManager
    {
        public IEnumerable<Site> Sites
        {
            get
            {
                return GetSites();
            }            
        }

        public IEnumerable<Pool> Pools 
        {
            get
            {
                return GetPools();
            }            
        }

        private IEnumerable<Site> GetSites()
        {
            var managementScope = new ManagementScope(@"root\microsoftiisv2");
            var selectQuery = new SelectQuery(@"SELECT * FROM IIsWebServer");

            var list = new List<Site>();
            using (var objSearcher = new ManagementObjectSearcher(managementScope, selectQuery))
            {
                foreach (ManagementObject obj in objSearcher.Get())
                {
                    var name = Convert.ToString(obj.GetPropertyValue("Name"));
                    var state = Convert.ToUInt32(obj.GetPropertyValue("ServerState"));

                    // The Id is the text after the last slash, so "W3SVC/1" gives "1". A name with
                    // no slash gives -1 + 1 = 0 and keeps its full text. The full name, not the
                    // Id, is what GetApplications matches against.
                    var site = new Site
                        {
                            Id = name.Substring(name.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1),
                            State = GetState(state),
                            Applications = GetApplications(name)
                        };
                    list.Add(site);
                }
            }
            return list;
        }

        /// <summary>
        /// Maps the numeric ServerState to the same names the IIS7 manager reports for started and
        /// stopped sites. Any other value becomes "Unknown".
        /// </summary>
        private static string GetState(uint state)
        {
            switch (state)
            {
                case 2:
                    return "Started";
                case 4:
                    return "Stopped";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Queries every virtual directory setting on the server and keeps only those whose name
        /// begins with siteName followed by a slash. It runs once for each site.
        /// </summary>
        private static IEnumerable<Application> GetApplications(string siteName)
        {
            var managementScope = new ManagementScope(@"root\microsoftiisv2");
            var selectQuery = new SelectQuery(@"SELECT * FROM IIsWebVirtualDirSetting");

            var list = new List<Application>();
            using (var objSearcher = new ManagementObjectSearcher(managementScope, selectQuery))
            {
                foreach (var obj in objSearcher.Get().Cast<ManagementObject>())
                {
                    var name = (string)obj.GetPropertyValue("Name");
                    var poolName = (string)obj.GetPropertyValue("AppPoolId");
                    // The site name and a slash, so for site "W3SVC/1" the directories of
                    // "W3SVC/10" do not pass this check.
                    if (!name.StartsWith(siteName + "/"))
                    {
                        continue;
                    }

                    var application = new Application
                    {
                        ApplicationPoolName = poolName,
                        Path = name.Substring(name.LastIndexOf("/", StringComparison.OrdinalIgnoreCase))
                    };
                    list.Add(application);
                }
            }
            return list;
        }
 
        private static IEnumerable<Pool> GetPools()
        {
            var managementScope = new ManagementScope(@"root\microsoftiisv2");
            var selectQuery = new SelectQuery(@"SELECT * FROM IIsApplicationPool");

            var list = new List<Pool>();
            using (var objSearcher = new ManagementObjectSearcher(managementScope, selectQuery))
            {
                foreach (var managementBaseObject in objSearcher.Get())
                {
                    var obj = (ManagementObject) managementBaseObject;
                    var name = Convert.ToString(obj.GetPropertyValue("Name"));
                    // For "W3SVC/AppPools/DefaultAppPool" this gives "DefaultAppPool". That
                    // trimmed name is what the process scan compares with each -ap argument.
                    var poolName = name.Substring(name.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1);

                    var pool = new Pool
                        {
                            Name = poolName,
                            WorkerProcesses = GetWorkerProcesses(poolName),
                        };
                    list.Add(pool);
                }
            }
            return list;
        }

        private static IEnumerable<WorkerProcess> GetWorkerProcesses(string owningPoolName)
        {
            var workerProcesses = new List<WorkerProcess>();
            // No scope is given, so the query runs in the default WMI namespace rather than
            // root\microsoftiisv2. It returns every w3wp.exe on the machine, and the per-pool
            // filtering happens below on the command line.
            var selectQuery = new SelectQuery("SELECT * FROM Win32_Process where Name = 'w3wp.exe'");
            using (var objSearcher = new ManagementObjectSearcher(selectQuery))
            {
                foreach (var obj in objSearcher.Get())
                {
                    var commandLine = Convert.ToString(obj.GetPropertyValue("CommandLine"));
                    if (string.IsNullOrEmpty(commandLine))
                    {
                        continue;
                    }

                    // The lazy .*? stops at the first closing quote, so a command line containing
                    // -ap "DefaultAppPool" yields -ap "DefaultAppPool", which the Replace calls
                    // reduce to DefaultAppPool. When there is no match the value is empty, and the
                    // IsNullOrEmpty test drops the process.
                    var match = Regex.Match(commandLine, "-ap \".*?\"");
                    if (match.Groups.Count <= 0)
                    {
                        continue;
                    }

                    var applicationPoolName = match.Groups[0].Value;
                    applicationPoolName = applicationPoolName.Replace("\"", "").Replace("-ap ", "");
                    // Pool names are compared exactly and case-sensitively against the trimmed
                    // IIsApplicationPool name.
                    if (string.IsNullOrEmpty(applicationPoolName) || applicationPoolName != owningPoolName)
                    {
                        continue;
                    }

                    // ApplicationDomains here holds only the parsed pool name, not the application
                    // domain ids that the IIS7 manager supplies.
                    workerProcesses.Add(new WorkerProcess
                        {
                            Id = Convert.ToInt32(obj.GetPropertyValue("ProcessId")),
                            ApplicationDomains = new List<string> { applicationPoolName },
                        });
                }
                return workerProcesses;
            }
        }
    }
}
