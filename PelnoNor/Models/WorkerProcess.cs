using System.Collections.Generic;

namespace PelnoNor.Models
{
    /// <summary>
    /// One process id together with the application domain ids it hosts. Under IIS 6 that is the
    /// pool name.
    /// </summary>
    public class WorkerProcess
    {
        public int Id { get; set; }

        /// <summary>
        /// Can be null. The factory skips such processes, and throws if the chosen one has none.
        /// </summary>
        public IEnumerable<string> ApplicationDomains { get; set; }
    }

    /// <summary>
    /// Base process class
    /// </summary>
    public class BaseProcess
    {
        /// <summary>
        /// Stores the values exactly as given. Nothing is validated, and the properties cannot be
        /// changed after construction.
        /// </summary>
        public BaseProcess(int processId, string processName, string processState, NewRelicAssemblies.LoadedAssembliesState loadedAssembliesState, NewRelicEnvironmentVariables.LoadedVariablesState loadedVariablesState)
        {
            ProcessId = processId;
            ProcessName = processName;
            ProcessState = processState;
            LoadedAssembliesState = loadedAssembliesState;
            LoadedVariablesState = loadedVariablesState;
        }

        /// <summary>
        /// The unique identifier of the process.
        /// </summary>
        public int ProcessId { get; private set; }

        /// <summary>
        /// The name of the process
        /// </summary>
        public string ProcessName { get; private set; }

        /// <summary>
        /// The process state. Typically that the process is (e.g. Running, Stopped, etc...)
        /// </summary>
        public string ProcessState { get; private set; }

        /// <summary>
        /// Whether the process has the New Relic managed and native assemblies loaded
        /// </summary>
        public NewRelicAssemblies.LoadedAssembliesState LoadedAssembliesState { get; private set; }

        /// <summary>
        /// Whether the process has the New Relic environment variables loaded
        /// </summary>
        public NewRelicEnvironmentVariables.LoadedVariablesState LoadedVariablesState { get; private set; }
    }
}
