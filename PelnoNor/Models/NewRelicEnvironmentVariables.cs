using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace PelnoNor.Models
{
    /// <summary>
    /// Checks whether the CLR profiling environment variables of a process point at the agent's
    /// profiler.
    /// </summary>
    public static class NewRelicEnvironmentVariables
    {
        public const string CorEnableProfilingKey = @"COR_ENABLE_PROFILING";
        public const string CorProfilerKey = @"COR_PROFILER";
        public const string CorProfilerId = @"{71DA0A04-7777-4EC6-9643-7D28B46A8A41}";
        public static readonly string[] Variables = { CorEnableProfilingKey, CorProfilerKey };

        /// <summary>
        /// An enumeration of the environment variables of a process that has been injected with the agent
        /// </summary>
        [Flags]
        public enum LoadedVariablesState
        {
            /// <summary>
            /// The process has no loaded New Relic Environment Variables
            /// </summary>
            None = 0,
            /// <summary>
            /// The process has the COR_ENABLE_PROFILING variable set to 1
            /// </summary>
            CorEnableProfiling = 1,
            /// <summary>
            /// The process has the COR_PROFILER variable set to our profiler GUID
            /// </summary>
            CorProfiler = 2,
        }

        /// <summary>
        /// Returns the environment variables of a process that have been injected with the agent
        /// </summary>
        /// <param name="process">The process to inspect</param>
        /// <returns>The environment variables that are pertinent to the loader for this process</returns>
        public static LoadedVariablesState GetLoadedVariablesState(Process process)
        {
            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            // Keys are case-insensitive, as Windows environment names are. Add throws if two
            // entries differ only in case.
            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DictionaryEntry entry in TrayManager.ProcessEnvironment.GetEnvironmentVariables(process))
            {
                variables.Add((string) entry.Key, (string) entry.Value);
            }

            return GetLoadedVariablesState(variables);
        }

        public static LoadedVariablesState GetLoadedVariablesState(IDictionary<string, string> variables)
        {
            if (variables == null)
            {
                throw new ArgumentNullException("variables");
            }

            var currentVariableState = LoadedVariablesState.None;
            // The value must be exactly "1". A value such as "true" or " 1" leaves the flag unset.
            if (variables.TryGetValue(CorEnableProfilingKey, out var enableProfilingValue))
            {
                currentVariableState |= (enableProfilingValue.Equals("1", StringComparison.OrdinalIgnoreCase) ? LoadedVariablesState.CorEnableProfiling : LoadedVariablesState.None);
            }
            if (variables.TryGetValue(CorProfilerKey, out var profilerValue))
            {
                // The profiler id must equal CorProfilerId, braces included, ignoring case.
                // Missing keys simply leave their flag unset.
                currentVariableState |= (profilerValue.Equals(CorProfilerId, StringComparison.OrdinalIgnoreCase) ? LoadedVariablesState.CorProfiler : LoadedVariablesState.None);
            }
            return currentVariableState;
        }
    }
}
