/*
 * Models a printer reached through a USB, WSD, file or network port. The constructor copies raw
 * enumeration data into a transport struct and picks the connection type from the port name. It
 * also subscribes to host address changes, so AddressChangedCallback can switch the persisted
 * device IP between IPv4 and IPv6. DeviceDiscovery decides whether the device answers, retries the
 * MAC lookup and refreshes the address lists through UpdateDeviceIPAddressValues, then hands the
 * result to NotifyClientofConnectionState, which fires DeviceConnectionChangeEvent when the result
 * differs from the last reported state. The single and batch request methods either serve files
 * from an emulation folder or queue ProcessDeviceRequest work items, passing them the static
 * per-GUID mutex dictionary, and block until those signal; a 904 response marks the device
 * disconnected. GetConnectionStream opens a USB, TCP or TLS stream and turns any failure into a
 * 904 response and a disconnect report.
 */
using System;
using System.Runtime.Remoting;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Com.HP.App.HPTools.HPDebug;
using Com.HP.App.HPToolkit.HPStreams;
using Com.HP.App.HPToolkit.HPProxy;
using HPServiceCommunicator;



namespace CyvoNex
{
    /// <summary>
    /// Base for concrete device classes, which supply model-info gathering, MAC lookup, USB ping
    /// and event listening through the abstract members. Deriving from MarshalByRefObject lets
    /// instances be used by reference across remoting boundaries, and InitializeLifetimeService
    /// makes that lease endless.
    /// </summary>
    public abstract class HPDevice : MarshalByRefObject, IHPDevice
    {
        public enum AdapterType
        {
            EthernetAdapter, /* Ethernet Type */
            WifiAdapter,     /* Wireless Adapter */
            AccessPointAdapter,     /* Access Point - Hardware client */
            UnkownState          /* Set default value at the begining of service */
        };

        /// <summary>
        /// Handler signature for DeviceConnectionChangeEvent. The string is this device's _guid,
        /// and the state is HPDeviceConnected or HPDeviceDisconnected as chosen in
        /// NotifyClientofConnectionState.
        /// </summary>
        public delegate void DeviceConnectionChange(String Guid, ServiceCommunicator.ConnectionState connectionState);

        /// <summary>
        /// Host address families, worked out by UpdateDeviceIPAddressValues from the host's own DNS
        /// entry. UnknownState there means the entry held neither a non-loopback IPv4 address nor
        /// any IPv6 address.
        /// </summary>
        public enum HostNetworkStatus
        {
            V4Enabled,       /* Host is connected to network with v4 stack enabled*/
            V6Enabled,       /* Host is connected to network with v6 stack enabled*/
            V4AndV6Enabled,  /* Host is connected to network with V4 and V6 enabled*/
            UnknownState     /* Default Mode: means the host is not connected to network. */
        };

        /// <summary>
        /// Tells ProcessDeviceRequest which verb the calling public method stands for. GetRequest
        /// and MultipleGetRequest pass the GET value, while PostRequest, PutRequest and
        /// DeleteRequest each pass their own.
        /// </summary>
        public enum HttpRequestType
        {
            HttpGetRequest,       /* URL FROM THE CLIENT APP IS EQUAL TO HTTP GET COMMAND*/
            HttpPutRequest,       /* URL FROM THE CLIENT APP IS EQUAL TO HTTP PUT COMMAND*/
            HttpPostRequest,      /* URL FROM THE CLIENT APP IS EQUAL TO HTTP POST COMMAND*/
            HttpDeleteRequest     /* URL FROM THE CLIENT APP IS EQUAL TO HTTP DELETE COMMAND*/
        };

        /// <summary>
        /// Backing delegate for DeviceConnectionChangeEvent. It is written only through the
        /// compare-and-swap loops in the event accessors and read by FireConnectionChangeEvent.
        /// </summary>
        private DeviceConnectionChange _connectionChangeHandler;

        /// <summary>
        /// Assigned a new Guid in the constructor before ProcessRawEnumData runs, so the transport
        /// struct receives the same value. It is also the key under which AddDeviceGuid stores this
        /// device's Mutex, and the id passed to connection-change handlers.
        /// </summary>
        protected String _guid; /* unique id for each device */

        /// <summary>
        /// While this stays Unknown, UpdateDeviceIPAddressValues leaves the address lists and
        /// Address untouched and returns false.
        /// </summary>
        protected RenewedIPType _renewedIPValueType = RenewedIPType.Unknown;

        /// <summary>
        /// Holds almost all device data; most public properties below read or write its fields. Its
        /// Connected flag is kept in step with _deviceConnected by NotifyClientofConnectionState
        /// and is cleared on 904 responses.
        /// </summary>
        protected ServiceCommunicationObjects.PRINTER_INFORMATION_TRANSPORT_STRUCT _transportStruct;

        /// <summary>
        /// Static and shared by every device instance: one Mutex per device GUID, added on first
        /// request by AddDeviceGuid and handed as state to each queued ProcessDeviceRequest.
        /// volatile covers only the dictionary reference, not its contents.
        /// </summary>
        static  public volatile Dictionary<String, Mutex> MutexPerDeviceList = new Dictionary<string, Mutex>();

        /// <summary>
        /// Serializes the contains-then-add sequence in AddDeviceGuid, so two threads cannot both
        /// try to add the same GUID key.
        /// </summary>
        static private volatile Mutex AddGuidMutex = new Mutex();

        /// <summary>
        /// enum Notified respnse, thru service status, to client application.
        /// </summary>
        public enum NotifiedConnectionState
        {
            DeviceConnected,    /* Network is connected - Client app should start pinging device */
            DeviceDisconnected, /* Network is lost - Client should stop pinging device */
            UnknownState,       /* Default Mode: means Service restarted, Client should initate enumeration */
        };

        /// <summary>
        /// Last state reported to clients. NotifyClientofConnectionState counts UnknownState as
        /// disconnected, so the first successful discovery after start fires a Connected event.
        /// </summary>
        private volatile NotifiedConnectionState _notifiedConnectionStateValue = NotifiedConnectionState.UnknownState;

        /// <summary>
        /// Set in the constructor from the port name. It routes connections: USB to
        /// OpenUsbConnection, NETWORK and WSD to OpenNetworkConnection, and anything else to no
        /// stream.
        /// </summary>
        protected ConnectionType _connection;
        
        /// <summary>
        /// Null or empty makes OpenNetworkConnection use port 80. HandleRedirect sets it to "443"
        /// on an https redirect, and no member of this class sets it back, so later connections of
        /// this instance go over TLS.
        /// </summary>
        protected String _port = null;

        protected String _ipAddressOfHost;  // context

        /// <summary>
        /// Becomes true when NotifyClientofConnectionState reports a change to connected. The
        /// request methods clear it directly on a 904 response without firing the event.
        /// </summary>
        protected volatile bool _deviceConnected;

        /// <summary>
        /// Non-null puts GetRequest, MultipleGetRequest, PostRequest, PutRequest and DeleteRequest
        /// into file emulation, where no network traffic happens.
        /// </summary>
        protected String _emulationFolderLocation;

        /// <summary>
        /// contains all addresses scanned. Can include ipv4 and ipv6 both
        /// </summary>
        protected String[] _deviceAddressList;

        /// <summary>
        /// While false, DeviceDiscovery takes the model-info path instead of the rediscovery path.
        /// </summary>
        protected bool _modelInfoGathered;

        /// <summary>
        /// Set by MACSet. While false, each successful DeviceDiscovery on a non-USB port tries to
        /// fetch the MAC again.
        /// </summary>
        protected bool _macAddressDiscovered;

        protected bool _isRegisteredForEvents;

        protected bool _canReceiveKickEvents;

        /// <summary>
        /// Only logged by the constructor in this class.
        /// </summary>
        protected bool _is64bit;

        /// <summary>
        /// DeviceDiscovery reads true as proof that the device answered at the current Address, and
        /// then persists that address.
        /// </summary>
        protected abstract bool DoModelInfoGathering();

        /// <summary>
        /// MACSet treats null as no MAC found and stores any other string, including an empty one.
        /// </summary>
        protected abstract String MACPing();

        public abstract bool USBPing();

        public abstract bool RegisterEventListener();

        public abstract bool ProcessEvents();

        public abstract bool UnregisterEventListener();

        /// <summary>
        /// Order matters here. _guid is set before ProcessRawEnumData so the struct carries it, and
        /// ProcessRawEnumData must fill szPortName before DetectConnectionType reads it. A null
        /// EnumData throws before any field or subscription is set up.
        /// </summary>
        public HPDevice(PRINTER_INFO EnumData, String IPAddressOfHost, String emulate)
        {
            DebugOutput.WriteLine("HPDevice: Constructor - Entering.", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

            if (EnumData != null)
            {
                DebugOutput.WriteLine("HPDevice: Constructor - Enum Data isn't null continue.", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                _guid = Guid.NewGuid().ToString();

                // Runs before _connection is assigned, so the IsNetworked it writes comes from the
                // enum's default value. DetectConnectionType on the next line sets IsNetworked
                // again from the port name.
                _transportStruct = ProcessRawEnumData(EnumData);
                _connection      = DetectConnectionType();
                ConnectionType = _connection;
                _ipAddressOfHost = IPAddressOfHost;

                EmitEnumData();

                // A null emulate keeps live network mode. The subscription after this line lets
                // the static NetworkChange event hold a reference to this instance, and
                // AddressChangedCallback then runs on a system thread at each host address change
                // until it is unsubscribed.
                EmulationFolderLocation = emulate;
                // add network change event
                NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
                
                DebugOutput.WriteLine(" Network address changed event added ", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                String msg = "HPDevice() constructor - _is64bit = {0}";
                DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _is64bit.ToString());
            }
            else
            {
                DebugOutput.WriteLine("HPDevice: Constructor - Exiting.", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                // Only the debug lines run before this, and the caller gets no instance.
                throw new NullReferenceException("HPDevice: Constructor() - EnumData cannot be null");
            }
            DebugOutput.WriteLine("HPDevice: Constructor - Exiting.", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
        }


        /// <summary>
        /// Keeps the persisted device IP for this port usable after the host's addresses change.
        /// First pass: if the host has a non-loopback IPv4 address and the persisted IP is IPv6, it
        /// switches to _deviceAddressList[0] when that entry is IPv4 and answers a ping. Second
        /// pass, run only when the first found no IPv4 host address with a persisted value: if the
        /// host has IPv6 and the persisted IP is IPv4, it switches to the first IPv6 entry of
        /// _deviceAddressList.
        /// </summary>
        public void AddressChangedCallback(Object sender, EventArgs e)
        {
            DebugOutput.WriteLine("HPDevice: AddressChangedCallback entering ", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            String hostName;

            // Gets host name.
            hostName = Dns.GetHostName();
            // An empty host name skips all DNS work and only logs.
            if (!String.IsNullOrEmpty(hostName))
            {
                try
                {
                    IPHostEntry ipEntry = Dns.GetHostEntry(hostName);

                    bool isHostAddrFound = false;
                    //Dns Query for Ipv4
                    foreach (IPAddress item in ipEntry.AddressList)
                    {
                        String currIpAddr = item.ToString();
                        String msg = "HPDevice: AddressChangedCallback looking for IP addr: {0}";
                        DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, currIpAddr);

                        if (item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !currIpAddr.Equals("127.0.0.1"))
                        {
                            // Re-read for every IPv4 host address. An empty result does not set
                            // isHostAddrFound, so the loop moves on; if no later address
                            // qualifies, control passes to the IPv6 pass.
                            String currDeviceIPAddr = AppUtilities.GetPersistedValue(PortName, AdapterProperty.IpAddress);
                            if (!String.IsNullOrEmpty(currDeviceIPAddr))
                            {
                                msg = "HPDevice: AddressChangedCallback HPDevice  curr addr in settings file: {0}";
                                DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, currDeviceIPAddr);

                                // we need to updated the current device address from IPv6 to IPv4, if such
                                // a transition is required.
                                if (IPAddress.Parse(currDeviceIPAddr).AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                                {
                                    if (_deviceAddressList != null && _deviceAddressList.Length > 0)
                                    {
                                        // Only index 0 is tested, so an IPv6 first entry means no
                                        // switch even when a later entry is IPv4. IPAddress.Parse
                                        // throws FormatException on malformed text, and none of
                                        // the handlers below catches that type.
                                        if (IPAddress.Parse(_deviceAddressList[0]).AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                        {
                                            // Ping.Send blocks this callback thread until a reply
                                            // arrives or its default timeout expires.
                                            Ping pingSender = new Ping();
                                            PingReply reply = pingSender.Send(_deviceAddressList[0]);
                                            if (reply.Status == IPStatus.Success)
                                            {
                                                DebugOutput.WriteLine("HPDevice: AddressChangedCallback Curr IP is IPv6 changing to V4 ", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                                                AppUtilities.SetPersistedValue(PortName, AdapterProperty.IpAddress, _deviceAddressList[0]);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        DebugOutput.WriteLine("HPDevice: AddressChangedCallback _device address list is null ", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                                    }
                                }

                                // Set even when nothing was rewritten, for example when the
                                // persisted IP is already IPv4. So the IPv6 pass is skipped
                                // whenever an IPv4 host address meets a persisted value.
                                isHostAddrFound = true;
                                break;
                            }
                            else
                            {
                                DebugOutput.WriteLine("HPDevice: AddressChangedCallback IP in Settings file is Null", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                            }

                        }
                    }
                    // In v4 disabled mode we need to update the device IP address
                    // with the v6 address for the device, if a transition from v4 --> V6 is required.
                    if (!isHostAddrFound)
                    {
                        // Every host address is visited, but the loop stops at the first IPv6 host
                        // address for which a persisted value exists, whether or not anything was
                        // rewritten.
                        foreach (IPAddress item in ipEntry.AddressList)
                        {
                            String currentIpAddress = item.ToString();
                            String msg = "HPDevice: AddressChangedCallback looking for IPv6 addr: {0}";
                            DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, currentIpAddress);

                            if (item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                            {
                                // Strips the zone suffix from link-local text, e.g. "fe80::1%12"
                                // becomes "fe80::1".
                                if (item.IsIPv6LinkLocal)
                                {
                                    int zoneIndex = currentIpAddress.IndexOf('%');
                                    if (zoneIndex != -1)
                                    {
                                        currentIpAddress = currentIpAddress.Remove(zoneIndex);
                                    }
                                }
                                // Check for the transition of the device's IPv4 to IPv6 if any....
                                String currDeviceIP = AppUtilities.GetPersistedValue(PortName, AdapterProperty.IpAddress);
                                if (!String.IsNullOrEmpty(currDeviceIP))
                                {
                                    // if current IP is in v4 then we will need to replace it with v6 address.
                                    if (IPAddress.Parse(currDeviceIP).AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    {
                                        if (_deviceAddressList != null && _deviceAddressList.Length > 0)
                                        {
                                            foreach (String address in _deviceAddressList)
                                            {
                                                if (IPAddress.Parse(address).AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                                                {
                                                    DebugOutput.WriteLine("HPDevice: AddressChangedCallback v4 is disabled changing to v6 ", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                                                    AppUtilities.SetPersistedValue(PortName, AdapterProperty.IpAddress, address);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    // Ends the IPv6 pass after the first IPv6 host address that
                                    // had a persisted value, so at most one rewrite happens per
                                    // callback.
                                    break;
                                }
                                else
                                {
                                    DebugOutput.WriteLine("HPDevice: AddressChangedCallback v6 section in Settings file is Null", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                                }
                            }
                            else
                            {
                                DebugOutput.WriteLine("HPDevice: AddressChangedCallback Address family is not V6", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                            }
                        }
                    }
                    // Logs at most the first two device addresses.
                    if (_deviceAddressList != null && _deviceAddressList.Length > 1)
                    {
                        String msg = " device addresses {0}, {1}";
                        DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _deviceAddressList[0], _deviceAddressList[1]);
                    }
                    else if (_deviceAddressList != null && _deviceAddressList.Length > 0)
                    {
                        String msg = " device addresses {0}";
                        DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _deviceAddressList[0]);
                    }
                }
                catch (SocketException e1)
                {
                    // The Dns calls raise SocketException when the host name cannot be resolved.
                    // This handler only logs, so the persisted IP stays as it was.
                    DebugOutput.WriteLine("HPDevice: AddressChangedCallback - SocketException caught", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                    String msg = "Source {0}: ";
                    DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, e1.Source);

                    msg = "Message {0} : ";
                    DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, e1.Message);

                }
                catch (ArgumentNullException e2)
                {
                    DebugOutput.WriteLine("HPDevice: AddressChangedCallback ArgumentNullException caught!!!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

                    String msg = "Source {0}: ";
                    DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, e2.Source);

                    msg = "Message {0} : ";
                    DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, e2.Message);
                }
                catch (ArgumentOutOfRangeException e3)
                {
                    DebugOutput.WriteLine("HPDevice: AddressChangedCallback ArgumentOutOfRangeException caught!!!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

                    String msg = "Source {0}: ";
                    DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, e3.Source);

                    msg = "Message {0} : ";
                    DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, e3.Message);
                }
                catch (ArgumentException e4)
                {
                    // ArgumentNullException and ArgumentOutOfRangeException derive from
                    // ArgumentException, so this broader handler has to stay after them; C#
                    // rejects a catch clause that an earlier clause already covers.
                    DebugOutput.WriteLine("HPDevice: AddressChangedCallback hostNameOrAddress is an invalid IP address", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

                    String msg = "Source {0}: ";
                    DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, e4.Source);

                    msg = "Message {0} : ";
                    DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, e4.Message);
                }
            }
            else
            {
                String msg = "HPDevice: AddressChangedCallback Hostname is {0}";
                DebugOutput.WriteLine(msg, (int)DebugOutput.DebugType.LOW_DETAIL_INFO, hostName);

            }
        }



        /// <summary>
        /// Decides the device's current connection state and reports it. There are three cases. If
        /// model info was never gathered, it gathers it, and on failure locates the device through
        /// DiscoverDevice and gathers again. If info was gathered but the device is disconnected,
        /// it rediscovers from _deviceAddressList or the enumeration list. If info was gathered and
        /// the device is connected, it assumes the device is still connected without probing. The
        /// result then drives MAC retrieval and NotifyClientofConnectionState, and is returned.
        /// </summary>
        public bool DeviceDiscovery()
        {
            DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - Entering.", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName);
            bool latestDeviceConnectionState = false;
            DiscoverDevice DDObject;
            DiscoverDevice tempDDObject;

            //We need to check this just in case, port sniffing rediscovery somehow matches two
            //ports on a printer.  The person calling this should have checked for proper
            //counts before calling, but to make 100% sure do the ping test again.  The count
            //was lost and we redid enumeration for multiple ports (resetting the count)
            //circumventing the check into this point, so it's possible a user could be
            //redirected away from the ports folder.
            DebugOutput.WriteLine("HPDevice: DeviceDiscovery device connected value = {0}",
                            (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _deviceConnected.ToString());
            if (!_modelInfoGathered)
            {
                DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - gathering model info",
                    (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName);
                // A failed first gather means the stored Address may not answer, so DiscoverDevice
                // gets the enumeration addresses and the MAC to find one that does.
                if (!DoModelInfoGathering())
                {
                    DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - discovering device.",
                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName);
                    DDObject = new DiscoverDevice(this, _connection, PortName, _transportStruct.AddressListFromEnumeration, MAC);
                    latestDeviceConnectionState  = DDObject.Discover();
                    //re-verify that after finding the IP address of the device, there's a successful
                    //model info gather from that address.  Previous failures may be the way the 
                    //address was encountered, the live address may be good.  This gives us one more
                    //chance to detect the model info at least
                    if (latestDeviceConnectionState)
                    {
                        // Discovery alone is not enough: the state counts as connected only if
                        // model info can then be read as well.
                        if (!DoModelInfoGathering())
                        {
                            latestDeviceConnectionState = false;
                        }
                    }

                }
                else
                {
                    // Success here proves the current Address works, so it becomes the persisted
                    // IpAddress for this port.
                    AppUtilities.SetPersistedValue(PortName, AdapterProperty.IpAddress, Address);
                    DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - model info gathered",
                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName);
                    latestDeviceConnectionState = true;
                }

            }
            else if (!_deviceConnected)
            {
                DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - device previously discovered, but now disconnected",
                    (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName);
                DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - re-discovering device.",
                    (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName);
                tempDDObject = null;

                // A non-empty _deviceAddressList is used; otherwise discovery falls back to the
                // addresses from enumeration.
                if (_deviceAddressList != null &&
                    _deviceAddressList.Length > 0)
                {
                    tempDDObject = new DiscoverDevice(this, _connection, PortName, _deviceAddressList, MAC);
                }
                else
                {
                    tempDDObject = new DiscoverDevice(this, _connection, PortName, _transportStruct.AddressListFromEnumeration, MAC);
                }

                latestDeviceConnectionState  = tempDDObject.Discover();

            }
            else latestDeviceConnectionState  = true;

            // Also reached with true in the already-connected case, where no probing happened. The
            // MAC lookup is retried only for a connected, non-USB device whose MAC is still
            // unknown.
            if (latestDeviceConnectionState && !_macAddressDiscovered)
            {
                if (_connection != CyvoNex.ConnectionType.USB)
                {
                    // if mac was not set during senseMode routine then retry it;
                    if (MACSet())
                    {
                        DebugOutput.WriteLine("HPDevice: DeviceDiscovery Setting Mac addr in setting file {0}",
                            (int)DebugOutput.DebugType.LOW_DETAIL_INFO, MAC);
                        // Once a MAC is found it is persisted. UpdateDeviceIPAddressValues may
                        // then refresh the address lists and Address from _deviceAddressList,
                        // according to RenewedIPValueType and the host's address families.
                        AppUtilities.SetPersistedValue(PortName, AdapterProperty.MacAddress, MAC);

                        // we need to update the transport struct ipaddress and ipaddresslistfrom enumeration based
                        // on user's network configration.
                        UpdateDeviceIPAddressValues(DeviceAddressList, true);

                        // If deviceconnected via a combo of ipv4/ipv6, then ensure to persist the ip address.
                        String prevDeviceIPAddr = AppUtilities.GetPersistedValue(PortName, AdapterProperty.IpAddress);
                        // The persisted IP is overwritten only when one already exists and differs
                        // from Address; an empty persisted value stays empty here.
                        if (!String.IsNullOrEmpty(prevDeviceIPAddr))
                        {
                            DebugOutput.WriteLine("HPDevice: DeviceDiscovery curr addr {0} Persisted value {1}",
                            (int)DebugOutput.DebugType.LOW_DETAIL_INFO, Address, prevDeviceIPAddr);
                            if (Address != prevDeviceIPAddr)
                            {
                                AppUtilities.SetPersistedValue(PortName, AdapterProperty.IpAddress, Address);
                            }
                        }
                        else
                        {
                            DebugOutput.WriteLine("HPDevice: DeviceDiscovery PresistedIP value is null or empty",
                            (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                        }

                    }
                }
            }

            DebugOutput.WriteLine("HPDevice: DeviceDiscovery Notifyingclientof connection change {0}",
                            (int)DebugOutput.DebugType.LOW_DETAIL_INFO, latestDeviceConnectionState.ToString());
            // Called after every discovery. It fires the event only on a change, so repeated equal
            // results stay silent.
            NotifyClientofConnectionState(latestDeviceConnectionState);

            DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - Exiting.", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName);
            return latestDeviceConnectionState;
        }

        /// <summary>
        /// Compares the new result with the last reported state, treating UnknownState as
        /// disconnected. Worked case: at start the state is UnknownState and discovery returns
        /// true; false differs from true, so _deviceConnected becomes true, the state becomes
        /// DeviceConnected and HPDeviceConnected is fired. A second true changes nothing. Returns
        /// whether a change was reported.
        /// </summary>
        protected bool NotifyClientofConnectionState(bool latestDeviceConnectionState)
        {
            // Keeps its default value unless a change is found, and is passed on only in that
            // case.
            ServiceCommunicator.ConnectionState deviceConnectionState = new ServiceCommunicator.ConnectionState();
            bool isDeviceConnectionStateChanged = false;
            bool currentDeviceConnectionState = true;

            DebugOutput.WriteLine("HPDevice:NotifyClientofConnectionState latestDeviceConnectionState {0}",
                                                       (int)DebugOutput.DebugType.LOW_DETAIL_INFO, latestDeviceConnectionState);
            if (NotifiedConnectionStateValue == NotifiedConnectionState.DeviceConnected)
            {
                DebugOutput.WriteLine("HPDevice:NotifyClientofConnectionState Connection is Connected",
                                                    (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                currentDeviceConnectionState = true;
            }
            else if (NotifiedConnectionStateValue == NotifiedConnectionState.DeviceDisconnected)
            {
                DebugOutput.WriteLine("HPDevice:NotifyClientofConnectionState Connection is Disconnected",
                                                    (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                currentDeviceConnectionState = false;
            }
            else
            {
                DebugOutput.WriteLine("HPDevice:NotifyClientofConnectionState Connection At Start of service",
                                                    (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                currentDeviceConnectionState = false;
            }

            if (currentDeviceConnectionState != latestDeviceConnectionState)
            {
                DebugOutput.WriteLine("HPDEVICE: DEVICEDISCOVERY({0}) - discovery returned a different value than _deviceConnected flag: " +
                    "RV == {1}, _deviceConnected == {2} at {3}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO,
                    PortName, latestDeviceConnectionState.ToString(), _deviceConnected.ToString(),
                    DateTime.Now.ToString("HH:mm:ss.f"));

                isDeviceConnectionStateChanged = true;
                DebugOutput.WriteLine("HPDevice: NotifyClientofConnectionState device connected value = {0} latestDeviceConnectionState - {1}",
                                                 (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _deviceConnected.ToString(),latestDeviceConnectionState.ToString());
                // The flag and the reported state move together here, so the next comparison
                // starts from the value just fired.
                _deviceConnected = latestDeviceConnectionState;
                if (latestDeviceConnectionState == true)
                {
                    deviceConnectionState = ServiceCommunicator.ConnectionState.HPDeviceConnected;
                    NotifiedConnectionStateValue = NotifiedConnectionState.DeviceConnected;
                }
                else
                {
                    deviceConnectionState = ServiceCommunicator.ConnectionState.HPDeviceDisconnected;
                    NotifiedConnectionStateValue = NotifiedConnectionState.DeviceDisconnected;
                }
            }

            // We need to set the connect value in the transport struct so that enum functionality
            // will work after new clients start and subsequently give us EnumOnStartup messages
            // during initialization.
            DebugOutput.WriteLine("HPDevice: NotifyClientofConnectionState _transportStruct.Connected value = {0} ",
                                                                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _transportStruct.Connected.ToString());
            // Copied on every call, changed or not, so the struct exposed through
            // InternalPrinterStruct matches _deviceConnected.
            _transportStruct.Connected = _deviceConnected;

            if (isDeviceConnectionStateChanged)
            {
                DebugOutput.WriteLine("HPDevice: DeviceRediscovery({0}) - Firing ConnectionChange Event.",
                    (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName);
               FireConnectionChangeEvent(_guid, deviceConnectionState);
            }
            DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - Exiting.", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName);
            return isDeviceConnectionStateChanged;
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread in subscription order. An exception
        /// from one handler stops the rest and propagates into NotifyClientofConnectionState and
        /// its caller.
        /// </summary>
        protected void FireConnectionChangeEvent(String Guid, ServiceCommunicator.ConnectionState connectionState)
        {
            if (_connectionChangeHandler != null && _connectionChangeHandler.GetInvocationList().Length > 0)
                _connectionChangeHandler(Guid, connectionState);
        }

        /// <summary>
        /// Custom accessors update _connectionChangeHandler without a lock.
        /// </summary>
        public event DeviceConnectionChange DeviceConnectionChangeEvent
        {
            // The loop reads the current delegate, builds a combined one and stores it only if the
            // field still holds what was read. If another thread changed the field meanwhile,
            // CompareExchange returns that newer value and the combine is retried on top of it.
            add
            {
                /* We are thread safe in case two threads try to add remove their call back using interlock. We 
                are still not sure if client is calling add or remove in two different thread simultaneously, 
                if yes then its there are some client application issue, which they will get back to us 
                with the steps.*/
                DeviceConnectionChange localCall = this._connectionChangeHandler;
                DeviceConnectionChange oldCall;
                do
                {
                    oldCall = localCall;
                    DeviceConnectionChange newcall = (DeviceConnectionChange)Delegate.Combine(oldCall, value);
                    localCall = Interlocked.CompareExchange<DeviceConnectionChange>(ref this._connectionChangeHandler, newcall, oldCall);
                }
                while (localCall != oldCall);
            }
            // Same retry loop using Delegate.Remove, which drops the last matching occurrence.
            // Removing a handler that was never added leaves the field as it was.
            remove
            {

                /* We are thread safe in case two threads try to addremove their call back using interlock. We 
                still not sure if client is calling add or remove in two different thread simultaneously, 
                if yes then its there are some client application issue, which they will get back to us 
                with the steps.*/
                DeviceConnectionChange localCall = this._connectionChangeHandler;
                DeviceConnectionChange oldCall;
                do
                {
                    oldCall = localCall;
                    DeviceConnectionChange newcall = (DeviceConnectionChange)Delegate.Remove(oldCall, value);
                    localCall = Interlocked.CompareExchange<DeviceConnectionChange>(ref this._connectionChangeHandler, newcall, oldCall);
                }
                while (localCall != oldCall);
            }
        }

        /// <summary>
        /// The private setter is used only by the constructor, which assigns the value from
        /// DetectConnectionType.
        /// </summary>
        public ConnectionType ConnectionType
        {
          get { return _connection; }
          private set { _connection = value; }
        }

        /// <summary>
        /// Asks the subclass for the MAC through MACPing. Any non-null string, including an empty
        /// one, is stored in the transport struct and marks the MAC as discovered, which stops
        /// DeviceDiscovery from retrying. Null leaves both unchanged and returns false.
        /// </summary>
        public bool MACSet()
        {
            DebugOutput.WriteLine("HPDevice: MACSet({0}) - Entering Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName);
            bool setMAC = false;
            String tempMAC;

            tempMAC = MACPing();

            if (tempMAC != null)
            {
                if (!String.IsNullOrEmpty(tempMAC))
                {
                    DebugOutput.WriteLine("HPDevice: MACSet Mac string is not empty {0} ", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, tempMAC);
                }
                DebugOutput.WriteLine("HPDevice: MACSet({0}) - Setting MAC to {1}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName, tempMAC);
                _transportStruct.MacAddress = tempMAC;
                _macAddressDiscovered = true;
                setMAC = true;
            }
            else
            {
                DebugOutput.WriteLine("HPDevice: MACSet Mac is Null", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            }

            DebugOutput.WriteLine("HPDevice: MACSet({0}) - Exiting Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, PortName);

            return setMAC;
        }

        protected ServiceCommunicationObjects.PRINTER_INFORMATION_TRANSPORT_STRUCT ProcessRawEnumData(PRINTER_INFO EnumData)
        {
            DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Entering.", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            ServiceCommunicationObjects.PRINTER_INFORMATION_TRANSPORT_STRUCT printerInform = new ServiceCommunicationObjects.PRINTER_INFORMATION_TRANSPORT_STRUCT();

            printerInform.GUID       = _guid;
            printerInform.Attributes = EnumData.Attributes;
            printerInform.dwPortNum  = EnumData.dwPortNum;

            // Two slots are allocated, but only index 0 is filled, with the printer name.
            printerInform.FriendlyNames = new String[2];
            printerInform.FriendlyNames[0] = EnumData.szPrinterName;

            // ipv6 address can also appear in printer info...

            printerInform.IPv6Addresses                 = EnumData.IPv6Addresses;
            printerInform.MacAddress                    = EnumData.MacAddress;
            printerInform.szDriverName                  = EnumData.szDriverName;
            printerInform.szHostName                    = EnumData.szHostName;
            printerInform.AddressListFromEnumeration    = EnumData.AddressList;

            DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Before IP Addresses.", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

            // A persisted value takes precedence over enumeration, so an address written earlier
            // by DeviceDiscovery or AddressChangedCallback is the one used.
            String deviceIPAddress = AppUtilities.GetPersistedValue(EnumData.szPortName, AdapterProperty.IpAddress);
            if (!String.IsNullOrEmpty(deviceIPAddress))
            {
                DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - using persisted IP address: {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, deviceIPAddress);
                printerInform.Address = deviceIPAddress;
            }
            else if (EnumData.AddressList != null && printerInform.AddressListFromEnumeration != null && printerInform.AddressListFromEnumeration.Length > 0)
            {
                DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - using first IP address from enumeration: {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, printerInform.AddressListFromEnumeration[0]);
                printerInform.Address = printerInform.AddressListFromEnumeration[0];
            }

            printerInform.szPortName = EnumData.szPortName;
            printerInform.szPrinterName = EnumData.szPrinterName;

            if ((_connection == CyvoNex.ConnectionType.WSD) ||
                (_connection == CyvoNex.ConnectionType.NETWORK))
            {
                printerInform.IsNetworked = true;
            }
            else
            {
                printerInform.IsNetworked = false;
            }
            DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Exiting.", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            return printerInform;
        }

        protected ConnectionType DetectConnectionType()
        {
            ConnectionType conType;
            String portName = _transportStruct.szPortName.ToLower(CultureInfo.InvariantCulture);

            if (-1 != portName.IndexOf("usb"))
            {
                conType = ConnectionType.USB;
                _transportStruct.IsNetworked = false;
            }
            else if (-1 != portName.IndexOf("wsd"))
            {
                conType = ConnectionType.WSD;
                _transportStruct.IsNetworked = true;
            }
            else if (-1 != portName.IndexOf("file"))
            {
                conType = ConnectionType.FILE;
                _transportStruct.IsNetworked = false;
            }
            else
            {
                conType = ConnectionType.NETWORK;
                _transportStruct.IsNetworked = true;
            }
            return conType;
        }


        private void AddNewFriendlyName(String newFriendly)
        {
        }


        protected bool DetectInvalidIPv4Address()
        {
            DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - Entering Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            bool haveInvalidIP = false;
            if (_transportStruct.Address != null)
            {
                _transportStruct.Address = _transportStruct.Address.Trim();
                if (Address.Equals("0.0.0.0"))
                {
                    DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - 0.0.0.0. address detected", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                    haveInvalidIP = true;
                    SetAddress = null;
                }
            }
            DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - Exiting Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            return haveInvalidIP;
        }

        /// <summary>
        /// Logs every enumeration field. FriendlyNames must be non-null, which ProcessRawEnumData
        /// ensures.
        /// </summary>
        protected void EmitEnumData()
        {
            DebugOutput.WriteLine("HPDevice: EmitEnumData - Starting the output of enum data", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - GUID {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _transportStruct.GUID);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - Attributes {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _transportStruct.Attributes);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - dwPortNum {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _transportStruct.dwPortNum);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - FriendlyName {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _transportStruct.FriendlyNames[0]);
            // ipv6 can also occur in print info
            if (_transportStruct.IPv6Addresses != null)
            {
                foreach (String value in _transportStruct.IPv6Addresses)
                {
                    DebugOutput.WriteLine("HPDevice: EmitEnumData - IPv6Addresses {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, value);
                }
            }

            DebugOutput.WriteLine("HPDevice: EmitEnumData - MacAddress {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _transportStruct.MacAddress);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - szPrinterName {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _transportStruct.szPrinterName);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - szDriverName {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _transportStruct.szDriverName);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - szHostName {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _transportStruct.szHostName);
            if (_transportStruct.AddressListFromEnumeration != null)
            {
                foreach (String value in _transportStruct.AddressListFromEnumeration)
                {
                    DebugOutput.WriteLine("HPDevice: EmitEnumData - IPv4Addresses {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, value);
                }
            }
            DebugOutput.WriteLine("HPDevice: EmitEnumData - szPortName {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _transportStruct.szPortName);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - szPrinterName {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _transportStruct.szPrinterName);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - Connection Type {0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, _connection.ToString());

            DebugOutput.WriteLine("HPDevice: EmitEnumData - Done outputting enum data", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
        }

        /// <summary>
        /// AddressList and SetAddressListFromEnumeration write the same struct field.
        /// </summary>
        public String[] AddressList
        {
            get { return _transportStruct.AddressListFromEnumeration; }
            set { _transportStruct.AddressListFromEnumeration = value; }
        }

        /// <summary>
        /// Comes from enumeration or from MACSet; DeviceDiscovery passes it to DiscoverDevice.
        /// </summary>
        public String MAC
        {
            get { return _transportStruct.MacAddress; }
        }

        /// <summary>
        /// Write-only. DetectInvalidIPv4Address uses it to clear the address, and
        /// UpdateDeviceIPAddressValues uses it to choose the address that GetTreeDataBegin connects
        /// to.
        /// </summary>
        public String SetAddress
        {
            set { _transportStruct.Address = value; }
        }

        public String[] SetAddressListFromEnumeration
        {
            set { _transportStruct.AddressListFromEnumeration = value; }
        }

        public String[] SetIPv6Addresses
        {
            set { _transportStruct.IPv6Addresses = value; }
        }

        /// <summary>
        /// Set in this class only by UpdateDeviceIPAddressValues, on an IPv4 renewal.
        /// </summary>
        public String[] SetIPv4Addresses
        {
            set { _transportStruct.IPv4Addresses = value; }
        }

        /// <summary>
        /// Decides which renewal branch UpdateDeviceIPAddressValues takes.
        /// </summary>
        public RenewedIPType RenewedIPValueType
        {
            get { return _renewedIPValueType;}
            set { _renewedIPValueType = value;}
        }

        /// <summary>
        /// Setting null after construction switches the request methods back to live mode on their
        /// next call.
        /// </summary>
        public String EmulationFolderLocation
        {
            get { return _emulationFolderLocation; }
            set { _emulationFolderLocation = value; }
        }

        /// <summary>
        /// Primary connect address for NETWORK and WSD ports, and the value DeviceDiscovery
        /// persists.
        /// </summary>
        public String Address
        {
            get { return _transportStruct.Address; }
        }

        public String DriverName
        {
            get { return _transportStruct.szDriverName; }
        }

        public String HostName
        {
            get { return _transportStruct.szHostName; }
        }

        /// <summary>
        /// Key for every AppUtilities persisted value read or written in this class.
        /// </summary>
        public String PortName
        {
            get { return _transportStruct.szPortName; }
        }

        public String PrinterName
        {
            get { return _transportStruct.szPrinterName; }
        }

        /// <summary>
        /// GetTreeDataBegin uses element 0 only when Address is null.
        /// </summary>
        public String[] IPv6Addresses
        {
            get { return _transportStruct.IPv6Addresses;}
            set { _transportStruct.IPv6Addresses = value;}
        }

        public String DeviceGUID
        {
            get { return _guid; }
        }

        /// <summary>
        /// Exposes the transport struct, including its Connected flag.
        /// </summary>
        public ServiceCommunicationObjects.PRINTER_INFORMATION_TRANSPORT_STRUCT InternalPrinterStruct
        {
            get { return _transportStruct; }
        }

        public String[] DeviceAddressList
        {
            get { return _deviceAddressList; }
        }

        /// <summary>
        /// Read without locking; the field is volatile, so each read sees the latest write.
        /// </summary>
        public bool IsDeviceConnected
        {
            get { return _deviceConnected; }
        }


        /// <summary>
        /// The host IP handed to the constructor.
        /// </summary>
        public String GetHostIP
        {
            get { return _ipAddressOfHost; }
        }

        /// <summary>
        /// The public setter lets outside code reset the state. Setting UnknownState or
        /// DeviceDisconnected makes the next true discovery fire a Connected event again.
        /// </summary>
        public NotifiedConnectionState NotifiedConnectionStateValue
        {
            get { return _notifiedConnectionStateValue; }
            set { _notifiedConnectionStateValue = value; }
        }

        /// <summary>
        /// Has no setter here; only this class and its subclasses can change
        /// _isRegisteredForEvents.
        /// </summary>
        public bool IsRegisteredForEvents
        {
            get { return _isRegisteredForEvents; }
        }

        public bool CanReceiveKickEvents
        {
            get { return _canReceiveKickEvents; }
            set { _canReceiveKickEvents = value; }
        }

        /// <summary>
        /// In emulation mode, maps the request to a file. In live mode, registers this device's
        /// Mutex, queues a ProcessDeviceRequest on the thread pool and blocks until it signals. In
        /// either mode, a 904 result marks the device disconnected in both the flag and the struct,
        /// without firing the connection event.
        /// </summary>
        public DeviceResponse GetRequest(DeviceRequest Request)
        {
            DebugOutput.WriteLine("HPDevice: GetRequest - Entering Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            DebugOutput.WriteLine("HPDevice: GetRequest -- Request URI is:{0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, Request.RequestUri);
            // Only whether a password exists is logged, as "****".
            DebugOutput.WriteLine("HPDevice: GetRequest -- Request password is:{0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO,
                                    String.IsNullOrEmpty(Request.Password) ? String.Empty : "****");

            DeviceResponse devResponse = null;

            if (EmulationFolderLocation != null) // check to see if we are in emulation mode.
            {
                //************************  FILE SYSTEM EMULATION MODE, IF IT EXSITS  *************************    
                DebugOutput.WriteLine("HPDevice: GetRequest -- Getting request from File!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

                //error checking already occures at the DeviceFactory level.
                int lastSlash = Request.RequestUri.LastIndexOf('/');
                // Takes the last URI segment as the file name. Example: "/a/b/status.xml" gives
                // lastSlash 4, then 5, length 10, file "status.xml". A URI without '/' yields -1,
                // then 0, so the whole URI is used. One ending in '/' yields an empty name, which
                // points at the folder itself and fails the Exists test below.
                lastSlash += 1;
                int stringLength = Request.RequestUri.Length - lastSlash;

                String filename = Request.RequestUri.Substring(lastSlash, stringLength);
                String newFilePath = Path.Combine(EmulationFolderLocation, filename);
                DebugOutput.WriteLine("HPDevice: GetRequest -- Request File is:{0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, newFilePath);

                FileInfo oFileInfo = new FileInfo(newFilePath);
                if (oFileInfo.Exists)
                {
                    DebugOutput.WriteLine("HPDevice: GetRequest -- Found file that was requested, serving it back!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                    // OpenText reads the file as UTF-8, and the ASCII re-encoding below turns
                    // every non-ASCII character into '?'.
                    StreamReader srTextFile = oFileInfo.OpenText();
                    String fileResponse = srTextFile.ReadToEnd();
                    srTextFile.Close();
                    srTextFile.Dispose();
                    ASCIIEncoding enc = new ASCIIEncoding();
                    devResponse = new DeviceResponse(enc.GetBytes(fileResponse), "200");
                }
                else
                {
                    DebugOutput.WriteLine("HPDevice: GetRequest -- File not found, 404ing back!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                    // A missing file gives a 404 response with a one-byte body.
                    Byte[] response = { 0x21 };
                    devResponse = new DeviceResponse(response, "404");
                }
                //************************ END END END END END END OF FILE SYSTEM EMULATION MODE  *************************    
            }
            else // NOT IN EMULATION MODE
            {
                //************************  NET EMULATION MODE, IF IT EXSITS  *************************    

                String strGuid = GetDeviceGuid();
                // Registers a Mutex for this GUID once; later calls find the key and add nothing.
                if (!String.IsNullOrEmpty(strGuid))
                    AddDeviceGuid(strGuid);


                DebugOutput.WriteLine("HPDevice: GetRequest -- Enter to despatching DeviceRequest:{0}",
                                                                    (int)DebugOutput.DebugType.LOW_DETAIL_INFO, Request.RequestUri);
                // The worker gets the reset event and Request.TimeOut. The wait below has no
                // timeout of its own, so it ends only when the worker sets the event.
                ManualResetEvent[] manualResetEvents = new ManualResetEvent[1];
                manualResetEvents[0] = new ManualResetEvent(false);
                ProcessDeviceRequest tempProcessDeviceRequest = new ProcessDeviceRequest(Request, manualResetEvents[0],
                                                                    this, Request.TimeOut, HttpRequestType.HttpGetRequest);

                // MutexPerDeviceList is passed as the work-item state object.
                ThreadPool.QueueUserWorkItem(tempProcessDeviceRequest.ThreadPoolCallback, MutexPerDeviceList);

                WaitHandle.WaitAny(manualResetEvents);
                // Read only after the signal, so it holds whatever the worker stored, possibly
                // null.
                devResponse = tempProcessDeviceRequest.DevResponse;

                DebugOutput.WriteLine("HPDevice: GetRequest -- Exit after despatching DeviceResponse:{0}",
                                 (int)DebugOutput.DebugType.LOW_DETAIL_INFO, (devResponse != null) ? devResponse.RawResponseCode : "deviceRespose is null");

                //************************  END END END END END END OF NET EMULATION MODE  *************************    
            }

            // 904 is the code this class builds in Generate904Response when no connection stream
            // can be opened.
            if ((devResponse != null) && ((int)devResponse.ResponseCode == 904))
            {
                // Device not connected to network...
                _deviceConnected = false;
                _transportStruct.Connected = false;
            }

            DebugOutput.WriteLine("HPDevice: GetRequest - Exiting Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            return devResponse;
        }


        /// <summary>
        ///   Filter a Response object to check and see if we have been redirected by HTTP
        ///     or HTTPS, if so build a new request with a new URI
        /// </summary>
        /// <param name="request"> The HttpRequest object which was originally sent, this is
        /// used for the construction if needed of newRequest </param>
        /// <param name="proxy"> The HTTP Proxy object, which contains our Response object, used to
        /// filter </param>
        /// <param name="newRequest"> New constructed DeviceRequest, contains the new URI that was
        ///     determined by the 301 redirect HTTP response </param>
        /// <returns> boolean, true of there's a new request to make , false if we got a real
        ///     response </returns>
        public bool HandleRedirect(DeviceRequest request, IHttpProxy proxy,
                out DeviceRequest newRequest)
        {
            bool redirectFound = false;

            // Stays null whenever false is returned.
            newRequest = null;

            // Only a 301 is followed; other status codes return false. The redirect target is
            // looked up under the header key "LOCATION".
            if (proxy.Response.ResponseCode == "301")
            {
                //get the location field which should contain our redirect URI
                String newLocation = (String)proxy.Response.Headers["LOCATION"];

                if (!string.IsNullOrEmpty(newLocation))
                {
                    if (newLocation.StartsWith("https",
                                StringComparison.OrdinalIgnoreCase))
                    {
                        // We need to set the port to HTTPS in order to open TLS based
                        // connection
                        _port = "443";
                    }

                    //construct a new request containing the new URI
                    HttpRequest newHttpRequest = new HttpRequest(newLocation);
                    // The new request carries the URL as parsed by HttpRequest and the original
                    // body.
                    newRequest = new DeviceRequest(newHttpRequest.Url, request.Body, null);
                    redirectFound = true;

                    DebugOutput.WriteLine("HPDevice: HandleRedirect - Redirected to {0}",
                                    (int)DebugOutput.DebugType.VERY_LOW_DETAIL_INFO, newLocation);
                }
            }

            return redirectFound;

        }

        /// <summary>
        /// Sends a batch of GET requests. Emulation maps each request to a file as GetRequest does;
        /// live mode queues one ProcessDeviceRequest per request and waits for all of them.
        /// Responses come back in request order, and an empty batch returns null.
        /// </summary>
        public ArrayList MultipleGetRequest(ArrayList Requests)
        {
            DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Entering Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

            ArrayList devResponses = new ArrayList();
            bool hasToUpdateDeviceConnectedValue = false;
            // Emulation mode tracks the largest TimeOut here; live mode instead copies the first
            // request's TimeOut.
            int maxTimeout = -1;

            if (EmulationFolderLocation != null) // check to see if we are in emulation mode.
            {
                //************************  FILE SYSTEM EMULATION MODE, IF IT EXSITS  *************************    
                foreach (DeviceRequest Request in Requests)
                {
                    DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Getting request from File!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

                    if (maxTimeout < Request.TimeOut)
                    {
                        maxTimeout = Request.TimeOut;
                    }

                    int lastSlash = Request.RequestUri.LastIndexOf('/');
                    lastSlash += 1;
                    int stringLength = Request.RequestUri.Length - lastSlash;

                    String filename = Request.RequestUri.Substring(lastSlash, stringLength);
                    String newFilePath = Path.Combine(EmulationFolderLocation, filename);
                    DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Request File is:{0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, newFilePath);

                    FileInfo oFileInfo = new FileInfo(newFilePath);
                    if (oFileInfo.Exists)
                    {
                        DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Found file that was requested, serving it back!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                        StreamReader srTextFile = oFileInfo.OpenText();
                        String fileResponse = srTextFile.ReadToEnd();
                        srTextFile.Close();
                        srTextFile.Dispose();
                        ASCIIEncoding enc = new ASCIIEncoding();
                        devResponses.Add(new DeviceResponse(enc.GetBytes(fileResponse), "200"));
                    }
                    else
                    {
                        DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- File not found, 404ing back!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                        Byte[] response = { 0x21 };
                        devResponses.Add(new DeviceResponse(response, "404"));
                    }
                }
                // Only an empty request list leaves devResponses empty here, and that marks the
                // device disconnected below.
                if (devResponses.Count == 0)
                    hasToUpdateDeviceConnectedValue = true;
            }
            else // NOT IN EMULATION MODE
            {
                //************************  NET EMULATION MODE, IF IT EXSITS  *************************    

                if (Requests != null && Requests.Count > 0)
                {
                    // Every request in the batch runs with the first request's TimeOut. Example:
                    // timeouts 5000 and 20000 both run with 5000. A null Requests throws at the
                    // foreach below.
                    DeviceRequest Request = (DeviceRequest)Requests[0];
                    if (Request.TimeOut != maxTimeout)
                    {
                        maxTimeout = Request.TimeOut;
                    }
                }

                // Calls AddDeviceGuid once per request, but every call uses the same GUID, so at
                // most one Mutex is added.
                foreach (Object objReq in Requests)
                {
                    String strGuid = GetDeviceGuid();
                    if (!String.IsNullOrEmpty(strGuid))
                        AddDeviceGuid(strGuid);

                }

                DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Enter to despatching DeviceRequest Count:{0}",
                                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO, Requests.Count);
                int reqCount = Requests.Count;
                // WaitAll below accepts at most 64 handles, which bounds the batch size.
                ManualResetEvent[] manualResetEvents = new ManualResetEvent[reqCount]; // containts allready signalled handles or mysignalled handles
                ProcessDeviceRequest[] processDeviceRequests = new ProcessDeviceRequest[reqCount];

                for (int index = 0; index < reqCount; index++)
                {
                    manualResetEvents[index] = new ManualResetEvent(false);
                    // Each worker gets its own reset event at the same index, which keeps
                    // responses aligned with requests.
                    ProcessDeviceRequest tempProcessDeviceRequest = new ProcessDeviceRequest((DeviceRequest)Requests[index],
                        manualResetEvents[index], this, maxTimeout, HttpRequestType.HttpGetRequest);

                    processDeviceRequests[index] = tempProcessDeviceRequest;
                    ThreadPool.QueueUserWorkItem(tempProcessDeviceRequest.ThreadPoolCallback, MutexPerDeviceList);
                }

                // Blocks until every worker has signalled, with no overall timeout.
                WaitHandle.WaitAll(manualResetEvents);

                // Null responses are added as they are. Any 904 marks the device disconnected
                // after the loop.
                foreach (ProcessDeviceRequest pdr in processDeviceRequests)
                {
                    devResponses.Add(pdr.DevResponse);

                    if ((pdr.DevResponse != null) && ((int)pdr.DevResponse.ResponseCode == 904))
                    {
                        hasToUpdateDeviceConnectedValue = true;
                    }
                }

                DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Exit after despatching DeviceRequest Count:{0}",
                                               (int)DebugOutput.DebugType.LOW_DETAIL_INFO, devResponses.Count);

                //************************  END END END END END END OF NET EMULATION MODE  *************************    
            }

            // Converts an empty list to null, so callers get null rather than an empty ArrayList.
            if (devResponses.Count == 0)
                devResponses = null;

            if (hasToUpdateDeviceConnectedValue)
            {
                // Device not connected to network...
                _deviceConnected = false;
                _transportStruct.Connected = false;
            }

            DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Exiting Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            return devResponses;
        }

        /// <summary>
        /// Same dispatch as GetRequest, using the POST type. Emulation mode writes nothing and
        /// answers 200 with an empty body and "/file/1" as the third value.
        /// </summary>
        public DeviceResponse PostRequest(DeviceRequest Request)
        {
            DebugOutput.WriteLine("HPDevice: PostRequest - Entering Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

            DeviceResponse devResponse = null;

            if (EmulationFolderLocation != null) // check to see if we are in emulation mode.
            {
                //************************  FILE SYSTEM EMULATION MODE, IF IT EXSITS  *************************    
                DebugOutput.WriteLine("HPDevice: PostRequest -- Posting request to File!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

                devResponse = new DeviceResponse(System.Text.Encoding.ASCII.GetBytes(String.Empty), "200", "/file/1");
            }
            else // NOT IN EMULATION MODE
            {
                //************************  NET EMULATION MODE, IF IT EXSITS  *************************    

                String strGuid = GetDeviceGuid();
                if (!String.IsNullOrEmpty(strGuid))
                    AddDeviceGuid(strGuid);

                DebugOutput.WriteLine("HPDevice: PostRequest -- Enter to despatching DeviceRequest:{0}",
                                                    (int)DebugOutput.DebugType.LOW_DETAIL_INFO, Request.RequestUri);
                ManualResetEvent[] manualResetEvents = new ManualResetEvent[1];
                manualResetEvents[0] = new ManualResetEvent(false);
                ProcessDeviceRequest tempProcessDeviceRequest = new ProcessDeviceRequest(Request, manualResetEvents[0],
                                                                this, Request.TimeOut, HttpRequestType.HttpPostRequest);

                ThreadPool.QueueUserWorkItem(tempProcessDeviceRequest.ThreadPoolCallback, MutexPerDeviceList);

                WaitHandle.WaitAny(manualResetEvents);
                devResponse = tempProcessDeviceRequest.DevResponse;

                DebugOutput.WriteLine("HPDevice: PostRequest -- Exit after despatching DeviceResponseCode:{0}",
                                  (int)DebugOutput.DebugType.LOW_DETAIL_INFO, (devResponse != null) ? devResponse.RawResponseCode : "deviceRespose is null");

                //************************  END END END END END END OF NET EMULATION MODE  *************************    
            }

            if ((devResponse != null) && ((int)devResponse.ResponseCode == 904))
            {
                // Device not connected to network...            
                _deviceConnected = false;
                _transportStruct.Connected = false;
            }

            DebugOutput.WriteLine("HPDevice: PostRequest - Exiting Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            return devResponse;
        }


        /// <summary>
        /// Same dispatch as GetRequest, using the PUT type. Emulation only logs the body and
        /// answers 200 with an empty body.
        /// </summary>
        public DeviceResponse PutRequest(DeviceRequest Request)
        {
            DebugOutput.WriteLine("HPDevice: PutRequest - Entering Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

            DeviceResponse devResponse = null;

            if (EmulationFolderLocation != null) // check to see if we are in emulation mode.
            {
                //************************  FILE SYSTEM EMULATION MODE, IF IT EXSITS  *************************    
                DebugOutput.WriteLine("HPDevice: PutRequest -- Putting request to File!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                DebugOutput.WriteLine("HPDevice: PutRequest -- Put request contents: ", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                DebugOutput.WriteLine(Request.Body, (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

                devResponse = new DeviceResponse(System.Text.Encoding.ASCII.GetBytes(String.Empty), "200");
            }
            else // NOT IN EMULATION MODE
            {
                //************************  NET EMULATION MODE, IF IT EXSITS  *************************    

                String strGuid = GetDeviceGuid();
                if (!String.IsNullOrEmpty(strGuid))
                    AddDeviceGuid(strGuid);

                DebugOutput.WriteLine("HPDevice: PutRequest -- Enter to despatching DeviceRequest:{0}",
                                                (int)DebugOutput.DebugType.LOW_DETAIL_INFO, Request.RequestUri);
                ManualResetEvent[] manualResetEvents = new ManualResetEvent[1];
                manualResetEvents[0] = new ManualResetEvent(false);
                ProcessDeviceRequest tempProcessDeviceRequest = new ProcessDeviceRequest(Request, manualResetEvents[0],
                                                                    this, Request.TimeOut, HttpRequestType.HttpPutRequest);

                ThreadPool.QueueUserWorkItem(tempProcessDeviceRequest.ThreadPoolCallback, MutexPerDeviceList);

                WaitHandle.WaitAny(manualResetEvents);
                devResponse = tempProcessDeviceRequest.DevResponse;

                DebugOutput.WriteLine("HPDevice: PutRequest -- Exit after despatching DeviceResponse:{0}",
                                  (int)DebugOutput.DebugType.LOW_DETAIL_INFO, (devResponse != null) ? devResponse.RawResponseCode : "deviceRespose is null");

                //************************  END END END END END END OF NET EMULATION MODE  *************************    
            }

            if ((devResponse != null) && ((int)devResponse.ResponseCode == 904))
            {
                // Device not connected to network...            
                _deviceConnected = false;
                _transportStruct.Connected = false;
            }

            DebugOutput.WriteLine("HPDevice: PutRequest - Exiting Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            return devResponse;
        }


        /// <summary>
        /// Same dispatch as GetRequest, using the DELETE type. Emulation answers 200 with an empty
        /// body and touches no file.
        /// </summary>
        public DeviceResponse DeleteRequest(DeviceRequest Request)
        {
            DebugOutput.WriteLine("HPDevice: DeleteRequest - Entering Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

            DeviceResponse devResponse = null;

            if (EmulationFolderLocation != null) // check to see if we are in emulation mode.
            {
                //************************  FILE SYSTEM EMULATION MODE, IF IT EXSITS  *************************    
                DebugOutput.WriteLine("HPDevice: DeleteRequest -- Deleting request from File!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

                devResponse = new DeviceResponse(System.Text.Encoding.ASCII.GetBytes(String.Empty), "200");
            }
            else // NOT IN EMULATION MODE
            {
                //************************  NET EMULATION MODE, IF IT EXSITS  *************************    
                String strGuid = GetDeviceGuid();
                if (!String.IsNullOrEmpty(strGuid))
                    AddDeviceGuid(strGuid);

                DebugOutput.WriteLine("HPDevice: DeleteRequest -- Enter to despatching DeviceRequest:{0}",
                                            (int)DebugOutput.DebugType.LOW_DETAIL_INFO, Request.RequestUri);
                ManualResetEvent[] manualResetEvents = new ManualResetEvent[1];
                manualResetEvents[0] = new ManualResetEvent(false);
                ProcessDeviceRequest tempProcessDeviceRequest = new ProcessDeviceRequest(Request, manualResetEvents[0],
                                                                this, Request.TimeOut, HttpRequestType.HttpDeleteRequest);

                ThreadPool.QueueUserWorkItem(tempProcessDeviceRequest.ThreadPoolCallback, MutexPerDeviceList);

                WaitHandle.WaitAny(manualResetEvents);
                devResponse = tempProcessDeviceRequest.DevResponse;

                DebugOutput.WriteLine("HPDevice: DeleteRequest -- Exit after despatching DeviceResponse:{0}",
                                 (int)DebugOutput.DebugType.LOW_DETAIL_INFO, (devResponse != null) ? devResponse.RawResponseCode : "deviceRespose is null");

                //************************  END END END END END END OF NET EMULATION MODE  *************************    
            }

            if ((devResponse != null) && ((int)devResponse.ResponseCode == 904))
            {
                // Device not connected to network...            
                _deviceConnected = false;
                _transportStruct.Connected = false;
            }

            DebugOutput.WriteLine("HPDevice: DeleteRequest - Exiting Method", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            return devResponse;
        }

        /// <summary>
        /// Builds raw request text from the URI and password; a GET carries no body.
        /// </summary>
        internal String GenerateHttpGetRequest(DeviceRequest request)
        {
            HttpRequest HttpReq = new HttpRequest(request.RequestUri);
            HttpReq.Method = HttpRequest.MethodFilter.GET;
            HttpReq.Password = request.Password;

            return HttpReq.Request;
        }

        /// <summary>
        /// The POST, PUT and DELETE builders differ only in the method value, and each also copies
        /// the request body.
        /// </summary>
        internal String GenerateHttpPostRequest(DeviceRequest request)
        {
            HttpRequest HttpReq = new HttpRequest(request.RequestUri);
            HttpReq.Method = HttpRequest.MethodFilter.POST;
            HttpReq.Password = request.Password;
            HttpReq.Body = request.Body;

            return HttpReq.Request;
        }

        internal String GenerateHttpPutRequest(DeviceRequest request)
        {
            HttpRequest HttpReq = new HttpRequest(request.RequestUri);
            HttpReq.Method = HttpRequest.MethodFilter.PUT;
            HttpReq.Password = request.Password;
            HttpReq.Body = request.Body;

            return HttpReq.Request;
        }

        internal String GenerateHttpDeleteRequest(DeviceRequest request)
        {
            HttpRequest HttpReq = new HttpRequest(request.RequestUri);
            HttpReq.Method = HttpRequest.MethodFilter.DEL;
            HttpReq.Password = request.Password;
            HttpReq.Body = request.Body;

            return HttpReq.Request;
        }

        /// <summary>
        /// A 904 with no body signals that no connection could be opened; the request methods turn
        /// it into a disconnected state.
        /// </summary>
        protected DeviceResponse Generate904Response()
        {
            return new DeviceResponse(null, "904");
        }

        /// <summary>
        /// Main entry into connection based device calls.  This will open
        /// either a network or usb based connection for use by the calling method.
        /// </summary>
        private HPStream GetTreeDataBegin(int timeOut)
        {
            // USB ports delegate to OpenUsbConnection. NETWORK and WSD ports connect to Address,
            // or to IPv6Addresses[0] when Address is null. FILE ports get null. Example: with
            // Address null and IPv6Addresses {"2001:db8::5"}, it connects to 2001:db8::5 on _port.
            // An empty IPv6Addresses array throws IndexOutOfRangeException, which
            // GetConnectionStream catches.
            DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Entering Method",
                                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            HPStream connectionStream;

            //Determine the type of connection we want to open then route to the proper
            //open method, when it returns it should have a fully opened stream ready
            //for high level communication on for the callee.
            if (_connection == CyvoNex.ConnectionType.USB)
            {
                connectionStream = OpenUsbConnection(_transportStruct.szPortName, timeOut);
            }
            else if ((_connection == CyvoNex.ConnectionType.NETWORK) ||
                    (_connection == CyvoNex.ConnectionType.WSD))
            {
                // In v4 disabled mode the device IP address comes back as Ipv6, and in
                // V6 disabled mode the device ip address comes back as IPv4
                String addr = null;
                if (Address != null)
                {
                    addr = Address;
                }
                else if (IPv6Addresses != null)
                {
                    addr = IPv6Addresses[0];
                }

                // With no address at all the stream is null, which GetConnectionStream turns into
                // a 904.
                if (addr != null)
                {
                    connectionStream = OpenNetworkConnection(addr, _port, timeOut);
                }
                else
                {
                    connectionStream = null;
                }
            }
            else // nothing to open here, return error code and exit.
            {
                DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Exiting Method FAIL",
                                            (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                return null;
            }

            DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Exiting Method",
                                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            return connectionStream;
        }

        /// <summary>
        /// Pairs with GetConnectionStream; a null stream is accepted.
        /// </summary>
        public void GetTreeDataEnd(HPStream connectionStream)
        {
            CloseConnection(connectionStream);
        }

        /// <summary>
        /// Method that allows MIO2 alz devices to override the formation of
        /// the USB connection object.  Returns null, should work for FAL and
        /// many mfp devices then.
        /// </summary>
        protected virtual HPStream OpenUsbConnection(String portName, int timeOut)
        {

            // The base class returns no USB stream, so GetConnectionStream turns USB requests into
            // 904 unless a subclass overrides this.
            return null;
        }

        /// <summary>
        /// Chooses the transport from the port text. Null or empty becomes "80"; exactly "443"
        /// gives a TlsStream built from HostName and the address; anything else gives a TcpStream
        /// on the parsed port. Example: "8080" opens TCP port 8080, while "https" fails Int32.Parse
        /// with FormatException. Errors are logged and rethrown to GetConnectionStream.
        /// </summary>
        private HPStream OpenNetworkConnection(String ipAddr, String port, int timeOut)
        {
            DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Enter",
                                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

            HPStream connectionStream = null;
            try
            {
                DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - ipAddr: " + ipAddr + " port: " + port,
                                            (int)DebugOutput.DebugType.LOW_DETAIL_INFO);

                if (String.IsNullOrEmpty(port))
                {
                    port = "80";
                    DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Setting to default 80 port", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                }

                //if port == 443 then we want to create an https based connection, otherwise
                //default to http.
                if (port.Equals("443"))
                {
                    connectionStream = new TlsStream(HostName, ipAddr, timeOut);
                    DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Finished Making the TlsStream",
                                                (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                }
                else
                {
                    connectionStream =  new TcpStream(ipAddr, Int32.Parse(port), timeOut);
                    DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Finshed Making the TCPStream",
                                                (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                }
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - ERROR in making TCPStream",
                                            (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                DebugOutput.WriteLine("HPDevice EXCEPTION: " + e.Message,
                                            (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                throw e;
            }

            DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Exit",
                                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            return connectionStream;
        }

        /// <summary>
        /// Disposes the stream and only logs any exception, so a failing close does not reach the
        /// caller. A null stream is ignored.
        /// </summary>
        protected virtual void CloseConnection(HPStream connectionStream)
        {
            DebugOutput.WriteLine("HPDevice: CloseConnection - Enter",
                                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
            if (connectionStream != null)
            {
                try
                {
                    connectionStream.Dispose();
                }
                catch (Exception e)
                {
                    DebugOutput.WriteLine("HPDevice: CloseConnection - Exception in closing connection: {0}",
                                                (int)DebugOutput.DebugType.LOW_DETAIL_INFO, e.Message);
                }
            }
            DebugOutput.WriteLine("HPDevice: CloseConnection - Exit",
                                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
        }

        /// <summary>
        /// A null lease gives this remoted object an endless lifetime, so proxies held elsewhere
        /// keep working however long they sit idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // This object "never expires"...
            return null;
        }

        /// <summary>
        /// Returns the same value as DeviceGUID.
        /// </summary>
        public String GetDeviceGuid()
        {
            return DeviceGUID;
        }


       
        /// <returns>false if the given mutex could not be added, succesful otherwise</returns>
        private bool AddDeviceGuid(String deviceGuid)
        {
            // Holds AddGuidMutex across the check and the add. It returns true only for the first
            // registration of a GUID; a repeat or a failing Add returns false. The mutex is
            // released on every path, because the try covers only the Add.
            bool returnValue = false;
            AddGuidMutex.WaitOne();
            if (!MutexPerDeviceList.ContainsKey(deviceGuid))
            {
                try
                {
                    MutexPerDeviceList.Add(deviceGuid, new Mutex());
                    returnValue = true;
                }
                catch (Exception)
                {
                    returnValue = false;
                }
            }
            AddGuidMutex.ReleaseMutex();
            return returnValue;
        }

        /// <summary>
        /// Reports a disconnect only if the device is currently flagged connected, and returns true
        /// in that case. The event itself fires only if the last reported state was not already
        /// disconnected.
        /// </summary>
        public bool SetUSBDeviceConnectionStatus()
        {
            bool connectionStatus = false;

            if (_deviceConnected)
            {
                DebugOutput.WriteLine("HPDEVICE: SETUSBDEVICECONNECTIONSTATUS -- Starts to set _deviceConnected=false at {0}",
                                                            (int)DebugOutput.DebugType.LOW_DETAIL_INFO, DateTime.Now.ToString("HH:mm:ss.f"));

                NotifyClientofConnectionState(false);
                connectionStatus = true;
            }
            return connectionStatus;
        }

        /// <summary>
        /// Opens the connection stream for a request. On success devResponse is left as passed. On
        /// any exception, including the IOException thrown here for a null stream, the stream comes
        /// back null, devResponse becomes a 904, and the device is reported disconnected.
        /// </summary>
        public bool GetConnectionStream(ref DeviceResponse devResponse, out HPStream connectionStream, int timeOut)
        {
            bool returnValue = false;
            try
            {
                DebugOutput.WriteLine("HPDevice: GetConnectionStream -- Starts to get ConnectionStream!", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                // Get the connection stream..

                connectionStream = GetTreeDataBegin(timeOut);
                if (connectionStream == null)
                {
                    // Thrown only to reach the catch below, so a null stream and a failed open
                    // share the same 904 handling.
                    throw new IOException("HPDevice: GetConnectionStream() - no connection to open for port " + PortName);
                }
                returnValue = true;
                DebugOutput.WriteLine("HPDevice: GetConnectionStream -- Gets ConnectionStream successfully - Stream :{0}", (int)DebugOutput.DebugType.LOW_DETAIL_INFO, connectionStream.GetType());
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("HPDevice: GetConnectionStream - Exception connecting to device :: {0}",
                                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO, e.Message);

                // There is no connection so no stream, and so no need to run xml tests...
                connectionStream = null;

                // There's no connection so send back our 904.
                devResponse = Generate904Response();

                // Called for every connection failure, USB or network.
                SetUSBDeviceConnectionStatus();
            }
            return returnValue;
        }

        //This method solely responsible for updating the deviceaddresslist and transport struct address value.
        //rest of the address update routines is handled elswhere..
        public bool UpdateDeviceIPAddressValues(String[] deviceAddressList, bool hasToUpdateTransportAddressStructureAddress)
        {
            // Works out the host's address families, then, depending on RenewedIPValueType, copies
            // deviceAddressList into the struct's lists and optionally picks Address. Returns true
            // when the lists were updated. deviceAddressList must be non-null whenever
            // RenewedIPValueType is not Unknown. DNS errors propagate to the caller.
            bool hasToUpdateEnumeratedPrinterInfo = false;

            String hostName = Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostEntry(hostName);
            HostNetworkStatus tempCurrHostNetworkStatus = HostNetworkStatus.UnknownState;

            //Dns Query for Ipv4
            foreach (IPAddress item in ipEntry.AddressList)
            {
                String currIpAddr = item.ToString();

                // Any non-loopback IPv4 host address sets V4Enabled. The IPv6 scans that follow do
                // not exclude any address, whether link-local or loopback.
                if (item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                  && !currIpAddr.Equals("127.0.0.1"))
                {
                    tempCurrHostNetworkStatus = HostNetworkStatus.V4Enabled;
                    break;
                }
                
            }

            //Dns Query for Ipv6
            if (tempCurrHostNetworkStatus == HostNetworkStatus.V4Enabled)
            {
                foreach (IPAddress item in ipEntry.AddressList)
                {
                    if (item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        tempCurrHostNetworkStatus = HostNetworkStatus.V4AndV6Enabled;
                    }
                }
            }
            else
            {
                foreach (IPAddress item in ipEntry.AddressList)
                {
                    if (item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        tempCurrHostNetworkStatus = HostNetworkStatus.V6Enabled;
                    }
                }
            }

            // Update the deviceAddressList based on host networking settings loaded from the
            // settings file.
            if (RenewedIPValueType != RenewedIPType.Unknown && deviceAddressList.Length > 0)
            {
                // IPV4 needs a v4-capable host and also fills IPv4Addresses. IPV6 needs a
                // v6-capable host and fills IPv6Addresses. IPV4andIPV6 needs any known host state
                // and fills only the enumeration list.
                if (RenewedIPValueType == RenewedIPType.IPV4)
                {
                    if (tempCurrHostNetworkStatus == HostNetworkStatus.V4Enabled || tempCurrHostNetworkStatus == HostNetworkStatus.V4AndV6Enabled)
                    {
                        DebugOutput.WriteLine("HPDevice: UpdateDeviceIPAddressValues RenewedIPType.IPV4 ", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                        SetAddressListFromEnumeration = deviceAddressList;
                        SetIPv4Addresses = deviceAddressList;
                        hasToUpdateEnumeratedPrinterInfo = true;
                    }
                }
                else if (RenewedIPValueType == RenewedIPType.IPV6)
                {
                    if (tempCurrHostNetworkStatus == HostNetworkStatus.V6Enabled || tempCurrHostNetworkStatus == HostNetworkStatus.V4AndV6Enabled)
                    {
                        DebugOutput.WriteLine("HPDevice: UpdateDeviceIPAddressValues RenewedIPType.IPV6 ", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                        SetAddressListFromEnumeration = deviceAddressList;
                        SetIPv6Addresses = deviceAddressList;
                        hasToUpdateEnumeratedPrinterInfo = true;
                    }
                }
                else if (RenewedIPValueType == RenewedIPType.IPV4andIPV6)
                {
                    if (tempCurrHostNetworkStatus != HostNetworkStatus.UnknownState)
                    {
                        DebugOutput.WriteLine("HPDevice: UpdateDeviceIPAddressValues RenewedIPType.IPV4andIPV6 ", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                        SetAddressListFromEnumeration = deviceAddressList;
                        hasToUpdateEnumeratedPrinterInfo = true;
                    }
                }
            }


            // Logging only; the outcome is already decided.
            switch (tempCurrHostNetworkStatus)
            {
                case HostNetworkStatus.V4Enabled:
                    DebugOutput.WriteLine("HPDevice: UpdateDeviceIPAddressValues v4 enabled", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                    break;
                case HostNetworkStatus.V6Enabled:
                    DebugOutput.WriteLine("HPDevice: UpdateDeviceIPAddressValues v6 enabled", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                    break;
                case HostNetworkStatus.V4AndV6Enabled:
                    DebugOutput.WriteLine("HPDevice: UpdateDeviceIPAddressValues v4 and v6 enabled", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                    break;
                default:
                    DebugOutput.WriteLine("HPDevice: UpdateDeviceIPAddressValues Unknown state", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                    break;
            }

            if (hasToUpdateEnumeratedPrinterInfo)
            {
                // Address changes only when the caller asks for it and the lists were updated
                // above; DeviceDiscovery passes true.
                if (hasToUpdateTransportAddressStructureAddress && deviceAddressList.Length > 0)
                {
                    /* This routine is little more compute intensive, but solves all possible cases for
                     host and device address matching. The assumption here is that
                     1. Host network configuration overrides v6 global on link local cases since the job of zone ID
                        allocation is taken care of by the host.
                     2. Value of AdapterPropert.IPAddress is always updated based on http request issued by the 
                        PrinterPropertySheet running on the client's machine...
                     3. IPAddress list from enumeration contains the first IP address that is encountered first in the printer
                        info packet. The following is possible values of Address
                        a->   v4 only (printer info packet can not encounter v6)
                        b->   v6 only 
                        c->   v4 ADDR*v6 ADDR* - In case of V4 + IPv6 Global the first printer info will have both V4 and V6 addresses
                        d->   v6 ADDR*v6 ADDR* - In case of V6 only, v6 global, the first printer info will have both IPv6 global
                              and IPv6 link local. Since first is always link local this will hit with V6 link local
                        e->   v6 ADDR - This is the typical case where we get only one ip address. This is mostly seen with v4 only and
                              v6 link local only configurations.
                    */
                    if (deviceAddressList.Length > 1)
                    {
                        DebugOutput.WriteLine("HPDevice: UpdateDeviceIPAddressValues device addrlist {0} {1}",
                                                       (int)DebugOutput.DebugType.LOW_DETAIL_INFO, deviceAddressList[0], deviceAddressList[1]);
                    }
                    else
                    {
                        DebugOutput.WriteLine("HPDevice: UpdateDeviceIPAddressValues device addrlist {0}",
                                                       (int)DebugOutput.DebugType.LOW_DETAIL_INFO, deviceAddressList[0]);
                    }

                    if (tempCurrHostNetworkStatus == HostNetworkStatus.V4AndV6Enabled ||
                        tempCurrHostNetworkStatus == HostNetworkStatus.V4Enabled)
                    {
                        DebugOutput.WriteLine("HPDevice: UpdateDeviceIPAddressValues either v4 or v4Andv6enabled ", (int)DebugOutput.DebugType.LOW_DETAIL_INFO);
                        SetAddress = deviceAddressList[0];
                    }
                    else if (deviceAddressList.Length > 1)
                    {
                        SetAddress = deviceAddressList[1];
                    }
                    else
                    {
                        SetAddress = deviceAddressList[0];
                    }
                }
            }

            return hasToUpdateEnumeratedPrinterInfo;
        }
    }
}
