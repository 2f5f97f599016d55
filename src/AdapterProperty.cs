namespace CyvoNex
{
    /// <summary>
    /// A value persisted per port in the settings file.
    /// </summary>
    public enum AdapterProperty
    {
        IpAddress,
        MacAddress
    };
}
