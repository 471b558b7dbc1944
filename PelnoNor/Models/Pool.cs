/*
 * An application pool by name, with its worker processes, filled by either server manager.
 */
using System.Collections.Generic;

namespace PelnoNor.Models
{
    public class Pool
    {
        public string Name { get; set; }
        public IEnumerable<WorkerProcess> WorkerProcesses { get; set; }
    }
}
