/*
 * Adapts a W3WorkerProcess for data binding. Each of four flags, taken from the process's
 * loaded-assembly and loaded-variable states, drives a sentence and a choice between the check and
 * cross images passed in. Every property is computed on each read from the wrapped process, so
 * bindings follow whatever state the model holds when they are read. InstallNeedsRepair combines
 * all four flags.
 */
using System.Windows.Media;
using PelnoNor.Models;

namespace PelnoNor
{
    /// <summary>
    /// Presents a worker process in the applications window: a text and an image for each of the
    /// four states that instrumentation needs.
    /// </summary>
    public class W3WorkerProcessDecorator
    {
        private readonly W3WorkerProcess _process;

        public W3WorkerProcessDecorator(W3WorkerProcess process, ImageSource checkmark, ImageSource xmark)
        {
            _process = process;
            Check = checkmark;
            Uncheck = xmark;
        }

        public ImageSource Check { get; private set; }
        public ImageSource Uncheck { get; private set; }

        public string ProcessName { get { return _process.ProcessName; } }
        public string AppDomainName { get { return _process.AppDomainName; } }
        /// <summary>
        /// For pid 1234 in pool DefaultAppPool this reads "w3wp.exe (pid: 1234) in application pool
        /// DefaultAppPool: " followed by the ProcessState value.
        /// </summary>
        public string ProcessDescription { get { return string.Format("w3wp.exe (pid: {0}) in application pool {1}: {2}", _process.ProcessId, _process.AppPoolName, _process.ProcessState); } }

        /// <summary>
        /// HasFlag tests only the named bit, so other bits set in the state do not change the
        /// result.
        /// </summary>
        private bool IsAgentLoaded { get { return _process.LoadedAssembliesState.HasFlag(NewRelicAssemblies.LoadedAssembliesState.Agent); } }
        private bool IsProfilerLoaded { get { return _process.LoadedAssembliesState.HasFlag(NewRelicAssemblies.LoadedAssembliesState.Profiler); } }
        private bool IsCorProfilerInstalled { get { return _process.LoadedVariablesState.HasFlag(NewRelicEnvironmentVariables.LoadedVariablesState.CorProfiler); } }
        private bool IsCorProfilerEnabled { get { return _process.LoadedVariablesState.HasFlag(NewRelicEnvironmentVariables.LoadedVariablesState.CorEnableProfiling); } }

        /// <summary>
        /// Each text and image pair reads the same flag, so the shown sentence and icon always
        /// agree.
        /// </summary>
        public string AgentAssemblyStatusText { get { return NewRelicAssemblies.AgentAssemblyName + (IsAgentLoaded ? " is loaded." : " is not loaded."); } }
        public ImageSource AgentAssemblyStatusImage { get { return IsAgentLoaded ? Check : Uncheck; } }

        public string ProfilerAssemblyStatusText { get { return NewRelicAssemblies.ProfilerAssemblyName + (IsProfilerLoaded ? " is loaded." : " is not loaded."); } }
        public ImageSource ProfilerAssemblyStatusImage { get { return IsProfilerLoaded ? Check : Uncheck; } }

        /// <summary>
        /// The sentence only says whether the variable matched. It never shows the value that was
        /// found.
        /// </summary>
        public string CorProfilerInstalledStatusText { get { return NewRelicEnvironmentVariables.CorProfilerKey + (IsCorProfilerInstalled ? " is set to the agent's profiler." : " is not set to the agent's profiler."); } }
        public ImageSource CorProfilerInstalledStatusImage { get { return IsCorProfilerInstalled ? Check : Uncheck; } }

        public string CorProfilerEnabledStatusText { get { return NewRelicEnvironmentVariables.CorEnableProfilingKey + (IsCorProfilerEnabled ? " is set to 1." : " is not set to 1."); } }
        public ImageSource CorProfilerEnabledStatusImage { get { return IsCorProfilerEnabled ? Check : Uncheck; } }

        /// <summary>
        /// True when any of the four states is missing.
        /// </summary>
        public bool InstallNeedsRepair { get { return !(IsAgentLoaded && IsProfilerLoaded && IsCorProfilerInstalled && IsCorProfilerEnabled); } }
    }
}
