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
}
