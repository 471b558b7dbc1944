/*
 * Numbers worker-process sources explicitly; Default is zero, so an unassigned field reads as
 * Default.
 */
namespace PelnoNor.Models
{
    public enum W3WorkerProcessProvider
    {
        Default = 0,
        IIS7 = 1,
        IIS6 = 2,
        OS = 3
    }
}
