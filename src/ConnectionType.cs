/*
 * Lists the transports over which a device can be reached.
 */
namespace CyvoNex
{
    public enum ConnectionType
    {
        NETWORK,
        WSD,
        FILE,
        USB
    };
}
