// Plain stand-in for WMI, whose Mono assembly is not implemented. It answers
// Win32_OperatingSystem from this machine; any other class gives no objects (this machine has
// no IIS 6 provider).
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            // A property that was not supplied throws KeyNotFoundException here, unlike WMI, which
            // throws ManagementException.
            return _properties[propertyName];
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> properties) : base(properties)
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectSearcher(SelectQuery query) : this(query.QueryString)
        {
        }

        /// <summary>
        /// The scope is ignored, so queries always answer for this machine, unlike WMI, which uses
        /// the scope's machine and namespace.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query) : this(query.QueryString)
        {
        }

        public IEnumerable<ManagementObject> Get()
        {
            var className = Regex.Match(_queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            if (!className.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                return new ManagementObject[0];
            }

            return new[]
            {
                new ManagementObject(new Dictionary<string, object>
                {
                    { "CSName", Environment.MachineName },
                    { "Caption", RuntimeInformation.OSDescription },
                    { "CSDVersion", Environment.OSVersion.ServicePack },
                    { "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit" }
                })
            };
        }

        public void Dispose()
        {
        }
    }
}
