/*
 * Gathers the distinct framework version strings recorded under a machine registry path by walking
 * its subkey tree depth-first. GetVersions seeds the walk and ToString prints one version per
 * line. Any exception during the walk is reported as a single failure line rather than as partial
 * results.
 */
using NewRelic.SupportCollator.Client.Wrapper.Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;
using SystemInterface.IO;

namespace NewRelic.SupportCollator.Client
{
    public class DotNETVersions
    {
        private const string DOT_NET_VERSIONS_REGISTRY_PATH = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
        private const string DESIRED_VALUE = "Version";
        private readonly IRegistryExtended _registryWrapExtended;
        private readonly IPath _pathWrap;

        public DotNETVersions(IRegistryExtended registryWrapExtended, IPath pathWrap)
        {
            _registryWrapExtended = registryWrapExtended;
            _pathWrap = pathWrap;
        }

        public HashSet<string> GetVersions()
        {
            var versionSet = new HashSet<string>();

            try
            {
                // If the walk throws partway through, the versions already added are dropped,
                // because null is returned instead of the set.
                RecursiveRegistrySearch(DOT_NET_VERSIONS_REGISTRY_PATH, versionSet);
            }
            catch (Exception)
            {
                return null;
            }

            return versionSet;
        }

        private void RecursiveRegistrySearch(String currentKey, ISet<string> versions)
        {
            using (var registryKey = _registryWrapExtended.LocalMachine.OpenSubKey(currentKey))
            {
                //Go Through all the keys for the current key
                foreach (var subKeyName in registryKey.GetSubKeyNames())
                {
                    // The path wrapper joins registry key names with a backslash; for example, NDP
                    // and v4 give NDP\v4.
                    var currentRegistryPath = _pathWrap.Combine(currentKey, subKeyName);
                    using (var subKey = _registryWrapExtended.LocalMachine.OpenSubKey(currentRegistryPath))
                    {
                        //If there are subkeys open them and recurse.
                        if (subKey.SubKeyCount > 0)
                        {
                            RecursiveRegistrySearch(currentRegistryPath, versions);
                        }
                        else if (subKey.GetValue(DESIRED_VALUE) != null)
                        { //Only add versions that are declared.
                            // The HashSet drops a version that appears under several keys.
                            versions.Add(subKey.GetValue(DESIRED_VALUE).ToString());
                        }
                    }
                }
            }
        }

        public override string ToString()
        {
            var collectionOutput = new StringBuilder();

            collectionOutput.AppendLine();
            collectionOutput.AppendLine(@"--.NET Framework Versions Detected--");
            collectionOutput.AppendLine();

            var versions = GetVersions();

            if (versions == null)
            {
                collectionOutput.AppendLine("!!! Exception thrown retrieving .NET Framework Versions !!!");
            }
            else
            {
                // HashSet enumeration order is not guaranteed, so versions may not print in
                // registry order.
                foreach (var version in versions)
                {
                    collectionOutput.AppendLine(version);
                }
            }
            collectionOutput.AppendLine();

            return collectionOutput.ToString();
        }
    }
}
