/*
 * Puts the Windows registry behind interfaces. RegistryExtended hands out the local-machine root
 * and reads single values by full key path. RegistryKeyExtended wraps one open RegistryKey, passes
 * each call through, and wraps every opened subkey the same way.
 */
using System;
using Registry = Microsoft.Win32.Registry;
using RegistryKey = Microsoft.Win32.RegistryKey;

namespace NewRelic.SupportCollator.Client.Wrapper.Microsoft.Win32 
{

    public interface IRegistryExtended
    {
        IRegistryKeyExtended LocalMachine { get; }
        Object GetValues(string keyName, string valueName, Object defaultObject);        
    }

    public interface IRegistryKeyExtended : IDisposable
    {
        int SubKeyCount { get; }
        IRegistryKeyExtended OpenSubKey(string subKeyName);
        string[] GetSubKeyNames();
        Object GetValue(string name);
    }

    public class RegistryExtended : IRegistryExtended
    {
        /// <summary>
        /// Each read makes a new wrapper around the same root key.
        /// </summary>
        public IRegistryKeyExtended LocalMachine { get { return new RegistryKeyExtended(Registry.LocalMachine); } }

        public Object GetValues(string keyName, string valueName, Object defaultObject)
        {
            // keyName must be a full path that starts with a root name such as HKEY_LOCAL_MACHINE.
            // A missing value gives defaultObject, while a missing key gives null.
            return Registry.GetValue(keyName, valueName, defaultObject);
        }
    }

    public class RegistryKeyExtended : IRegistryKeyExtended
    {
        /// <summary>
        /// The wrapper owns this key, and Dispose passes straight through to it.
        /// </summary>
        private readonly RegistryKey _registryKey;

        public RegistryKeyExtended(RegistryKey registryKey)
        {
            _registryKey = registryKey;
        }

        public int SubKeyCount { get { return _registryKey.SubKeyCount; } }

        /// <summary>
        /// Null when the key does not exist, as with RegistryKey.OpenSubKey.
        /// </summary>
        public IRegistryKeyExtended OpenSubKey(string subKeyName)
        {
            var subKey = _registryKey.OpenSubKey(subKeyName);
            // The subkey is opened read-only. The returned wrapper owns it, so the caller should
            // dispose it.
            return subKey == null ? null : new RegistryKeyExtended(subKey);
        }

        public string[] GetSubKeyNames() { return _registryKey.GetSubKeyNames(); }
        public Object GetValue(string name) { return _registryKey.GetValue(name); }
        public void Dispose() { _registryKey.Dispose(); }
    }
}
