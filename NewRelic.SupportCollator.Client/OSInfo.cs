/*
 * Prints operating system details taken from one management object, which the searcher wrapper
 * supplies when OSInfo is constructed. Each property reads its named property from that object on
 * every access. A failure is returned as exception text in place of the value.
 */
using System;
using System.Text;
using NewRelic.SupportCollator.Client.Wrapper.System.Management;

namespace NewRelic.SupportCollator.Client
{
    public class OSInfo
    {
        public string CSName { get { return GetPropertyValue("CSName"); }}
        public string Caption { get { return GetPropertyValue("Caption"); } }
        public string CSDVersion { get { return GetPropertyValue("CSDVersion"); } }
        public string OSArchitecture { get { return GetPropertyValue("OSArchitecture"); } }

        private readonly IManagementBase _managementBaseWrap;

        public OSInfo(IManagementSearcher managementSearcherWrap)
        {
            // Fetched once here, so every later property read uses this same object. An exception
            // from the searcher propagates out of the constructor.
            _managementBaseWrap = managementSearcherWrap.GetManagementBaseObject();
        }

        public string GetPropertyValue(string property)
        {
            try
            {
                return _managementBaseWrap.GetPropertyValue(property);
            }
            catch(Exception ex)
            {
                return ex.ToString();
            }
        }

        public override string ToString()
        {
            var collectionOutput = new StringBuilder();

            collectionOutput.AppendLine();
            collectionOutput.AppendLine(@"--------------System Information------------");
            collectionOutput.AppendLine();
            collectionOutput.AppendLine(@"--OS Version--");
            collectionOutput.AppendLine();
            collectionOutput.AppendLine("CSName\t\t\t: " + CSName);
            collectionOutput.AppendLine("Caption\t\t\t: " + Caption);
            collectionOutput.AppendLine("CSDVersion\t\t: " + CSDVersion);
            collectionOutput.AppendLine("OSArchitecture\t: " + OSArchitecture);
            collectionOutput.AppendLine();
            collectionOutput.AppendLine();

            return collectionOutput.ToString();
        }
    }
}
