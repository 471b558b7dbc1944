/*
 * Holds an application's pool name and path as plain settable values.
 */
namespace PelnoNor.Models
{
    public class Application
    {
        public string ApplicationPoolName { get; set; }
        public string Path { get; set; }
    }
}
