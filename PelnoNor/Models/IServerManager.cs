/*
 * Exposes enumerable collections of Site and Pool objects, with no members for changing them.
 */
using System.Collections.Generic;

namespace PelnoNor.Models
{   
    public interface IServerManager
    {
        IEnumerable<Site> Sites { get; }
        IEnumerable<Pool> Pools { get; }
    }
}
