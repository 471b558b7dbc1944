/*
 * Formats one process's name, id, handle count, memory sizes and processor time, then one line per
 * loaded module with its file version, as a tab-aligned text block. Every value is read from the
 * injected IProcess when ToString runs, so the report reflects the moment it is built.
 */
using System.Text;
using NewRelic.SupportCollator.Client.Wrapper.System.Diagnostics;

namespace NewRelic.SupportCollator.Client
{
    /// <summary>
    /// Reports one worker process: its figures and the modules it has loaded.
    /// </summary>
    public class ProcessMetrics
    {
        private readonly IProcess _process;

        public ProcessMetrics(IProcess process)
        {
            _process = process;
        }

        public override string ToString()
        {
            var output = new StringBuilder();

            output.AppendLine();
            // The heading names W3WP, but any IProcess passed in is reported the same way.
            output.AppendLine("--------------W3WP Process Metrics------------");
            output.AppendLine();
            output.AppendLine("ProcessName\t\t\t\t\t: " + _process.ProcessName);
            output.AppendLine("Id\t\t\t\t\t\t\t: " + _process.Id);
            output.AppendLine("HandleCount\t\t\t\t\t: " + _process.HandleCount);
            output.AppendLine("NonpagedSystemMemorySize64\t: " + _process.NonpagedSystemMemorySize64);
            output.AppendLine("PagedMemorySize64\t\t\t: " + _process.PagedMemorySize64);
            output.AppendLine("WorkingSet64\t\t\t\t: " + _process.WorkingSet64);
            output.AppendLine("VirtualMemorySize64\t\t\t: " + _process.VirtualMemorySize64);
            output.AppendLine("TotalProcessorTime\t\t\t: " + _process.TotalProcessorTime);
            output.AppendLine();
            output.AppendLine("--Loaded Modules--");
            output.AppendLine();

            // Modules are read at the time of the call. Each line is the module path, a tab and a
            // colon, then its FileVersion string.
            foreach (var module in _process.Modules)
            {
                output.AppendLine(module.FileName + "\t: " + module.FileVersionInfo.FileVersion);
            }

            output.AppendLine();

            return output.ToString();
        }
    }
}
