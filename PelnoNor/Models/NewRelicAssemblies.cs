using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Collections;
using System.Linq;
using TrayManager;

namespace PelnoNor.Models
{
    /// <summary>
    /// Detects whether the agent's profiler and agent DLLs are loaded, matching on the end of the
    /// module file name.
    /// </summary>
    public static class NewRelicAssemblies
    {
        public const string ProfilerAssemblyName = @"NewRelic.Profiler.dll";
        public const string AgentAssemblyName = @"NewRelic.Agent.Core.dll";
        public static readonly string[] AssemblyNames = { ProfilerAssemblyName, AgentAssemblyName };
        
        /// <summary>
        /// An enumeration of states that a process' loaded assemblies can be in
        /// </summary>
        [Flags]
        public enum LoadedAssembliesState
        {
            /// <summary>
            /// No New Relic DLLs are loaded
            /// </summary>
            None = 0,

            /// <summary>
            /// The New Relic .NET Profiler is loaded
            /// </summary>
            Profiler = 1,
            
            /// <summary>
            /// The New Relic .NET Agent is loaded
            /// </summary>
            Agent = 2,
        }

        /// <summary>
        /// Inspects a process looking for New Relic Assemblies. If the process has not loaded all New Relic Assemblies
        /// and the <paramref name="allowExtraChecks"/> flag is set attempts to search the process memory directly.
        /// </summary>
        /// <param name="process">The process to inspect</param>
        /// <param name="allowExtraChecks">Allow extra checks for assemblies such as searching memory when the process has not already loaded New Relic assemblies</param>
        /// <returns>The New Relic Assembly load state for the process</returns>
        public static LoadedAssembliesState GetLoadedAssembliesState(Process process, bool allowExtraChecks = true)
        {
            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            var state = GetLoadedAssembliesState(process.Modules.OfType<ProcessModule>());

            // HasFlag on a combined value is true only when both flags are set. Anything less
            // falls through to the memory search, unless allowExtraChecks is false.
            if (state.HasFlag(LoadedAssembliesState.Profiler | LoadedAssembliesState.Agent) || !allowExtraChecks)
            {
                return state;
            }

            // Sometimes the .NET 4.0 CLR doesn't load profiling and managed modules into running processes.
            // In those cases we need to do a memory dump, which can time out, and search through memory
            var assemblyNamesAndLoadState = new HybridDictionary
                {
                    {ProfilerAssemblyName, false},
                    {AgentAssemblyName, false},
                };
            // This result replaces the module-list result entirely. The extra checks do not merge
            // the two.
            state = GetLoadedAssembliesState(WindowsApi.GetModulesByQuery(process.Handle, assemblyNamesAndLoadState));
            
            return state;
        }
        
        public static LoadedAssembliesState GetLoadedAssembliesState(IEnumerable<ProcessModule> modules)
        {
            if (modules == null)
            {
                throw new ArgumentNullException("modules");
            }
            
            return GetLoadedAssembliesState(modules.Select(m => m.FileName).ToList());
        }

        public static LoadedAssembliesState GetLoadedAssembliesState(IEnumerable<string> moduleNames)
        {
            if (moduleNames == null)
            {
                throw new ArgumentNullException("moduleNames");
            }

            // EndsWith is ordinal and case-sensitive, so "newrelic.profiler.dll" does not match.
            return
                LoadedAssembliesState.None |
                (moduleNames.Any(n => n.EndsWith(AgentAssemblyName)) ? LoadedAssembliesState.Agent : LoadedAssembliesState.None) |
                (moduleNames.Any(n => n.EndsWith(ProfilerAssemblyName)) ? LoadedAssembliesState.Profiler : LoadedAssembliesState.None);
        }
    }
}
