using System;

namespace NewRelic.SupportCollator.Client.Wrapper.Microsoft.Win32 
{

    public interface IRegistryExtended
    {
        IRegistryKeyExtended LocalMachine { get; }
        /// <summary>
        /// Takes a full key name plus a value name, and returns defaultObject when the value is
        /// absent.
        /// </summary>
        Object GetValues(string keyName, string valueName, Object defaultObject);        
    }

    public interface IRegistryKeyExtended
    {
        int SubKeyCount { get; }
        /// <summary>
        /// Returns another extended key, so keys can be walked without touching the raw registry.
        /// </summary>
        IRegistryKeyExtended OpenSubKey(string subKeyName);
        string[] GetSubKeyNames();
        Object GetValue(string name);
    }
}
