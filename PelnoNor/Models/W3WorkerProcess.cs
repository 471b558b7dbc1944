/*
 * Models a worker process tied to an application pool and domain, adding those two settable names
 * to what BaseProcess holds.
 */
using PelnoNor.Utils;

namespace PelnoNor.Models
{
    public class W3WorkerProcess : BaseProcess, IProcess
    {
      public string AppPoolName { get; set; }
      public string AppDomainName { get; set; }

      /// <summary>
      /// appName is not stored here; it goes to the base constructor with the id, state and both
      /// load-state values, while appDomain becomes AppDomainName.
      /// </summary>
      public W3WorkerProcess(int processId, 
                              string processState, 
                              string appPoolName,
                              string appName,
                              string appDomain,
                              NewRelicAssemblies.LoadedAssembliesState assemblyLoadedStatus, 
                              NewRelicEnvironmentVariables.LoadedVariablesState variablesLoadedState) : base(processId, appName, processState, assemblyLoadedStatus, variablesLoadedState)
      {
          this.AppPoolName = appPoolName;
          this.AppDomainName = appDomain;
      }
    }
}
