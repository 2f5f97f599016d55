namespace CyvoNex
{
    /// <summary>
    /// Which kind of address a device's address list was renewed with.
    /// </summary>
    public enum RenewedIPType
    {
        Unknown,
        IPV4,
        IPV6,
        IPV4andIPV6
    };
}
