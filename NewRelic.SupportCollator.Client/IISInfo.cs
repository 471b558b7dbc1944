/*
 * Reads IIS setup values from a fixed machine registry key and prints four of them. Each property
 * opens the key again on every read through GetValue, so ToString performs four separate registry
 * reads.
 */
using SystemInterface.Microsoft.Win32;
using System;
using System.Text;

namespace NewRelic.SupportCollator.Client
{
    public class IISInfo
    {
        private const string IIS_REGISTRY_PATH = @"SOFTWARE\Microsoft\InetStp";
        private readonly IRegistry _registryWrap;

        public string IISProgramGroup { get { return GetValue("IISProgramGroup"); } }
        public string SetupString { get { return GetValue("SetupString"); } }
        public string VersionString { get { return GetValue("VersionString"); } }
        public string PathWWWRoot { get { return GetValue("PathWWWRoot"); } }

        public IISInfo(IRegistry registryWrap)
        {
            _registryWrap = registryWrap;
        }

        public override string ToString()
        {
            var collectionOutput = new StringBuilder();

            collectionOutput.AppendLine();
            collectionOutput.AppendLine(@"--IIS Version--");
            collectionOutput.AppendLine();
            collectionOutput.AppendLine("IISProgramGroup\t: " + IISProgramGroup);
            collectionOutput.AppendLine("SetupString\t\t: " + SetupString);
            collectionOutput.AppendLine("VersionString\t: " + VersionString);
            collectionOutput.AppendLine("PathWWWRoot\t\t: " + PathWWWRoot);
            collectionOutput.AppendLine();
            collectionOutput.AppendLine();

            return collectionOutput.ToString();
        }

        public string GetValue(string valueName)
        {
            object registryValObj;

            try
            {
                using (var registryKey = _registryWrap.LocalMachine.OpenSubKey(IIS_REGISTRY_PATH))
                {
                    // The value is read inside the using block, so the key is disposed before the
                    // value is converted to text.
                    registryValObj = registryKey.GetValue(valueName);
                }
            }catch(Exception ex)
            {
                // A failure returns the exception text as if it were the value, so callers such as
                // the ConfigFiles version check receive that text. A missing value returns null.
                return ex.ToString();
            }

            return registryValObj == null ? null : registryValObj.ToString();
        }
    }
}
