using System;

namespace CyvoNex
{
    /// <summary>
    /// What DiscoverDevice needs of a device object to find it again on the network.
    /// </summary>
    public interface IHPDevice
    {
        String Address { get; }

        String SetAddress { set; }

        String[] SetAddressListFromEnumeration { set; }

        String[] SetIPv4Addresses { set; }

        String[] SetIPv6Addresses { set; }

        String[] IPv6Addresses { get; set; }

        String PrinterName { get; }

        String HostName { get; }

        String MAC { get; }

        String[] DeviceAddressList { get; }

        bool MACSet();

        bool USBPing();

        bool UpdateDeviceIPAddressValues(String[] deviceAddressList, bool hasToUpdateTransportAddressStructureAddress);
    }
}
