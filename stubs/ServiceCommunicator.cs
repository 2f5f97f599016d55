// Stand-in for HP's service communicator library (HPServiceCommunicator): the data types the device layer exchanges with it.
using System;

namespace HPServiceCommunicator
{
    public class ServiceCommunicator
    {
        public enum ConnectionState
        {
            HPDeviceConnected,
            HPDeviceDisconnected
        };
    }

    public class ServiceCommunicationObjects
    {
        [Serializable]
        public struct PRINTER_INFORMATION_TRANSPORT_STRUCT
        {
            public String GUID;
            public uint Attributes;
            public uint dwPortNum;
            public String[] FriendlyNames;
            public String[] IPv6Addresses;
            public String[] IPv4Addresses;
            public String MacAddress;
            public String szDriverName;
            public String szHostName;
            public String[] AddressListFromEnumeration;
            public String Address;
            public String szPortName;
            public String szPrinterName;
            public bool IsNetworked;
            public bool Connected;
        }
    }

    [Serializable]
    public class PRINTER_INFO
    {
        public uint Attributes;
        public uint dwPortNum;
        public String szPrinterName;
        public String[] IPv6Addresses;
        public String MacAddress;
        public String szDriverName;
        public String szHostName;
        public String[] AddressList;
        public String szPortName;
    }
}
