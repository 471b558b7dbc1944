/*
 * Runs a WMI query for the operating system class and returns the first result. That result is
 * exposed as an object whose properties are read by name as strings, so callers can use a fake
 * instead.
 */
using System.Linq;
using System.Management;

namespace NewRelic.SupportCollator.Client.Wrapper.System.Management
{
    public interface IManagementSearcher
    {
        /// <summary>
        /// Returns one management object. Callers then read its properties by name.
        /// </summary>
        IManagementBase GetManagementBaseObject();
    }
    public interface IManagementBase
    {
        string GetPropertyValue(string propertyName);
    }

    /// <summary>
    /// Searches the operating system object that OSInfo reads.
    /// </summary>
    public class ManagementSearcher : IManagementSearcher
    {
        public IManagementBase GetManagementBaseObject()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
            {
                // First throws InvalidOperationException when the query returns nothing. When
                // there are several results, only the first is kept.
                return new ManagementBase(searcher.Get().Cast<ManagementBaseObject>().First());
            }
        }
    }

    public class ManagementBase : IManagementBase
    {
        private readonly ManagementBaseObject _managementBaseObject;

        public ManagementBase(ManagementBaseObject managementBaseObject)
        {
            _managementBaseObject = managementBaseObject;
        }

        public string GetPropertyValue(string propertyName)
        {
            // Convert.ToString turns a null property value into an empty string and formats other
            // values with the current culture.
            return global::System.Convert.ToString(_managementBaseObject.GetPropertyValue(propertyName));
        }
    }
}
