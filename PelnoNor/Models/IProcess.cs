/*
 * Read-only contract exposing a process's numeric id, name and state text.
 */
namespace PelnoNor.Models
{
    public interface IProcess
    {
        int ProcessId { get; }
        string ProcessName { get; }
        string ProcessState { get; }
    }
}
