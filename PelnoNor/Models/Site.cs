/*
 * A site id, its state text and its applications, as filled by either server manager.
 */
using System.Collections.Generic;

namespace PelnoNor.Models
{
    public class Site
    {
        public string Id { get; set; }
        public string State { get; set; }

        public IEnumerable<Application> Applications { get; set; }
    }
}
