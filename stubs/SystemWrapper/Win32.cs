// Stand-in for the SystemWrapper package (not served here): the registry interfaces and
// wrappers this project calls, doing the real work over Microsoft.Win32.
using System;
using SystemInterface.Microsoft.Win32;
using Registry = Microsoft.Win32.Registry;
using RegistryKey = Microsoft.Win32.RegistryKey;

namespace SystemInterface.Microsoft.Win32
{
    public interface IRegistry
    {
        IRegistryKey LocalMachine { get; }
    }

    public interface IRegistryKey : IDisposable
    {
        IRegistryKey OpenSubKey(string name);
        object GetValue(string name);
    }
}

namespace SystemWrapper.Microsoft.Win32
{
    public class RegistryWrap : IRegistry
    {
        public IRegistryKey LocalMachine { get { return new RegistryKeyWrap(Registry.LocalMachine); } }
    }

    public class RegistryKeyWrap : IRegistryKey
    {
        private readonly RegistryKey _registryKey;

        public RegistryKeyWrap(RegistryKey registryKey)
        {
            _registryKey = registryKey;
        }

        /// <summary>
        /// Null when the key does not exist, as with RegistryKey.OpenSubKey.
        /// </summary>
        public IRegistryKey OpenSubKey(string name)
        {
            var subKey = _registryKey.OpenSubKey(name);
            return subKey == null ? null : new RegistryKeyWrap(subKey);
        }

        public object GetValue(string name) { return _registryKey.GetValue(name); }
        public void Dispose() { _registryKey.Dispose(); }
    }
}
