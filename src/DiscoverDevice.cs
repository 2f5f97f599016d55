/*
 * Checks whether the device behind a named port still answers at the expected hardware (MAC)
 * address and, for network ports, searches for an address where it does. Discover() branches on
 * connection type. For network and WSD ports it sets one candidate address at a time on the device
 * object and accepts it once the MAC the device reports matches the expected one. The accepted
 * address is then persisted under the port name. The last fallback, Discover(string), asks a
 * native library to locate the device by MAC and leaves IPv4 or IPv6 results in fields that
 * Discover() reads right after, so those fields are only meaningful once that call has returned
 * true. _macAddress is shared state: CanDeviceConnect may replace it with a persisted value, which
 * changes every later match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net.NetworkInformation;
using System.Net;
using Microsoft.Win32;
using System.Net.Sockets;
using Com.HP.App.HPTools.HPDebug;  // For DebugOutput
using System.Runtime.InteropServices;   // For the call to SDI_discoverMAC

namespace CyvoNex
{
    public class DiscoverDevice
    {
        /// <summary>
        /// Device object being probed; its current address is overwritten while candidates are
        /// tried, and Discover() puts the original back when every candidate fails.
        /// </summary>
        private IHPDevice _theDevice = null;
        private ConnectionType _connectionType;
        private string _portName;
        /// <summary>
        /// Previously known addresses supplied by the caller, tried in order after the current
        /// address fails; may be null.
        /// </summary>
        private string[] _addressList;
        /// <summary>
        /// Expected MAC address that a connected device must report; null or empty makes any device
        /// that reports a MAC count as a match.
        /// </summary>
        private string _macAddress;
        /// <summary>
        /// Set only by Discover(string); at most one of the two flags is true after a call.
        /// </summary>
        private bool _ipv4AddressDiscovered;
        private bool _ipv6AddressDiscovered;
        private string _ipv4DiscoveredAddress;
        /// <summary>
        /// Space-separated native result split into entries; entries can be empty and callers skip
        /// those.
        /// </summary>
        private string[] _ipv6DiscoveredAddressList;
        private bool _isDeviceDiscovered;
#region private sdierr
        /// <summary>
        /// Values are implicit and count up from zero in declaration order, so they line up with
        /// the native return codes only as long as no member is inserted, removed or reordered.
        /// </summary>
        protected enum SDIERR
        {
            /// <summary>
            /// Only this value and SDI_NO_V6_ADDRESSES are tested by name below; every other value
            /// is treated as failure or, after the IPv6 sizing call, as a cue to try the IPv6
            /// fetch.
            /// </summary>
            SDI_SUCCESS = 0,
            SDI_FALSE,
            SDI_SYNTAX_ERROR,
            SDI_GENERAL_ERROR,
            SDI_NETWORK_ERROR,
            SDI_INVALID_INDEX,
            SDI_INVALID_FILE_PATH,
            SDI_INVALID_LANGUAGE,
            SDI_INVALID_FILTER,
            SDI_INVALID_PRINT_PATH,
            SDI_INVALID_JETDIRECT_COMMUNITY_NAME,
            SDI_INVALID_JETDIRECT_PASSWORD,
            SDI_NOT_CONFIGURED_IP,
            SDI_NOT_CONFIGURED_IPX,
            SDI_NOT_CONFIGURED_BINDERY,
            SDI_NOT_CONFIGURED_NDS,
            SDI_NOT_LOGGED_IN,
            SDI_NOT_ENOUGH_CHAR_SPACE,
            SDI_DISCOVERY_IN_PROGRESS,
            SDI_NO_DISCOVERY_IN_PROGRESS,
            SDI_NO_PRINT_PATH_FOUND,
            SDI_BINDERY_NOT_SUPPORTED,
            SDI_NDS_NOT_SUPPORTED,
            SDI_IPX_NOT_SUPPORTED,
            SDI_IP_NOT_SUPPORTED,
            SDI_NDS_ILLEGAL_CONTEXT,
            SDI_NDS_DUPLICATE_OBJECT,
            SDI_NDS_INSUFFICIENT_RIGHTS,
            SDI_PORT_MONITOR_ERROR,
            SDI_DUPLICATE_PORT_NAME,
            SDI_FUNCTION_NOT_SUPPORTED,
            SDI_INVALID_IP,
            SDI_INVALID_TICKET,
            SDI_NO_V6_ADDRESSES,
        }
#endregion
#region private wrappers
        /// <summary>
        /// Starts a lookup for the given MAC address; the address string is marshalled as ANSI, and
        /// a null model filter and zero callback and private-data pointers are passed in.
        /// </summary>
        [DllImport("hpzjcd01.dll", CharSet = CharSet.Ansi)]
        private static extern SDIERR SDI_discoverMAC(
            string addr,
            String modelFilter,
            IntPtr pDiscoveryCallback,
            IntPtr pPrivateData);

        /// <summary>
        /// Reports how many devices the last lookup found; Discover(string) carries on only when
        /// this is exactly one.
        /// </summary>
        [DllImport("hpzjcd01.dll", CharSet = CharSet.Ansi)]
        private static extern SDIERR SDI_getNumDiscoveredDevices(out
            int numDevices);

        /// <summary>
        /// Called twice: once with a null buffer and size zero to learn the needed size in
        /// sizeCopied, then again with a buffer of that capacity to receive the address text.
        /// </summary>
        [DllImport("hpzjcd01.dll", CharSet = CharSet.Auto)]
        private static extern SDIERR SDI_getIPAddress(
           int iDeviceIndex,
           [MarshalAs(UnmanagedType.LPStr)] 
           StringBuilder addr,
           uint bufSize,
           out uint sizeCopied);

        /// <summary>
        /// Same two-call pattern as the IPv4 wrapper; the buffer receives every IPv6 address in one
        /// space-separated string, and numAddresses returns a count that is not used here.
        /// </summary>
        [DllImport("hpzjcd01.dll", CharSet = CharSet.Auto)]
        private static extern SDIERR SDI_getIPv6Addresses(
           int iDeviceIndex,
           [MarshalAs(UnmanagedType.LPStr)] 
           StringBuilder addrList,
           uint bufSize,
           out uint numAddresses,
           out uint numCopied);
#endregion
        
        /// <summary>
        /// Only stores its arguments; no lookup or connection happens until Discover() is called.
        /// </summary>
        public DiscoverDevice(IHPDevice device, ConnectionType connectionType, string portName, string[] addressList, string macAddress)
        {
            InitializeVars(device, connectionType, portName, addressList, macAddress);
        }

#region Public API
        /// <summary>
        /// determines if the device is found and the address matches
        /// </summary>
        public bool Discover()
        {
            // Walks FILE, USB, WSD and network ports through different checks; network ports try,
            // in order: DNS resolution of the host name, the current address, the caller's address
            // list, the device's stored IPv6 list, then native MAC discovery. The first address
            // that passes the MAC check is persisted and true is returned.
            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Entering", 1, _portName);

            DebugOutput.WriteLine("   connection type for {0} is: {1}", 3, _portName, _connectionType.ToString());

            if (_connectionType == ConnectionType.NETWORK ||
                _connectionType == ConnectionType.WSD)
            {
                // save the address list in case its corrupted along the way
                string myAddress = _theDevice.Address;

                if (_connectionType == ConnectionType.WSD)
                {
                    // WSD ports get their address from the registry entry whose friendly name
                    // matches the printer name; if nothing is found, no other candidate is tried.
                    string ipAddr = GetWsdIpAddr(_theDevice.PrinterName);

                    if ((ipAddr != null) && !(ipAddr.Equals(string.Empty)))
                    {
                        DebugOutput.WriteLine("      WSD port({0}) IP address discovered: {1}, trying to connect", 1, _portName, ipAddr);

                        // The device must hold the candidate address before DidDeviceConnect,
                        // because that check reads the MAC through the device's current address.
                        _theDevice.SetAddress = ipAddr;

                        if (DidDeviceConnect())
                        {
                            DebugOutput.WriteLine("      WSD port({0}) IP address discovered: {1}", 1, _portName, ipAddr);
                            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                            return true;
                        }
                    }
                    // Falls through to the shared failure path, which restores the saved address
                    // and returns false.
                    DebugOutput.WriteLine("   failed to discover IP address via WSD for port {0}", 1, _portName);
                    DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                }
                else  // network
                {
                    // Without a host name the DNS step is skipped and the search starts at the
                    // current address.
                    if (_theDevice.HostName != null)
                    {
                        try
                        {
                            // DNS host name lookup

                            // first, get the IP addresses from the DNS. There may be on or more than one.
                            IPHostEntry ipHostEntry = Dns.GetHostEntry(_theDevice.HostName);

                            if (ipHostEntry.AddressList.Length > 0)
                            {
                                bool addr4Discovered = false;

                                ArrayList ipv6Addresses = new ArrayList();

                                foreach (IPAddress ipAddress in ipHostEntry.AddressList)
                                {
                                    string address = ipAddress.ToString();
                                    
                                    if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        // store the IPV4 IP address in the device object
                                        _theDevice.SetAddress = address;

                                        _theDevice.SetIPv4Addresses = new string[] {address};

                                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) discovered IPV4 Address: {1}", 1,
                                            _portName, address);

                                        addr4Discovered = true;
                                    }
                                    else if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
                                    {
                                        // A later IPv4 result still replaces an IPv6 address
                                        // chosen here, because the IPv4 branch does not check this
                                        // flag.
                                        if (!addr4Discovered)
                                        {
                                            // store the IPV6 IP address in the device object
                                            _theDevice.SetAddress = address;
                                        }

                                        ipv6Addresses.Add(address);

                                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) discovered IPV6 Address: {1}", 1,
                                            _portName, address);
                                    }
                                }

                                if (ipv6Addresses.Count > 0)
                                {
                                    // Copies the ArrayList into a string array and sets it through
                                    // both IPv6Addresses and SetIPv6Addresses; the stored list is
                                    // what the IPv6 retry loop below reads.
                                    string[] ipv6AddressList = new string[ipv6Addresses.Count];
                                    int inx = 0;
                                    foreach (string ipv6Address in ipv6Addresses)
                                    {
                                        ipv6AddressList[inx] = ipv6Address;
                                        inx++;
                                    }

                                    _theDevice.IPv6Addresses = ipv6AddressList;

                                    _theDevice.SetIPv6Addresses = ipv6AddressList;

                                }

                                // persist the last known good IP address of the device
                                AppUtilities.SetPersistedValue(_portName, AdapterProperty.IpAddress, _theDevice.Address);

                            }
                        }
                        catch (System.Net.Sockets.SocketException sockExcept)
                        {
                            // A failed lookup is not fatal: the original address is restored and
                            // the search below still runs.
                            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) System.Net.Dns.GetHostEntry SocketException {1}", 1, _portName, sockExcept.ToString());
                            _theDevice.SetAddress = myAddress;
                        }
                        catch
                        {
                            // Any other exception is handled the same way, so the candidate chain
                            // below always runs.
                            _theDevice.SetAddress = myAddress;
                            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Unknown exception", 1, _portName);
                        }
                    }

                    // now try the known IP Addresses

                    // first, try using the current IP Address 
                    DebugOutput.WriteLine("   trying IP addr: {0}, for port {1}", 1, myAddress, _portName);
                    // Tests whatever address the device holds now, which after a successful DNS
                    // step is the resolved address rather than the one logged above.
                    if (!CanDeviceConnect())
                    {
                        // A null list skips straight to the IPv6 and MAC fallbacks.
                        if (_addressList != null)
                        {
                            bool addrSet = false;
                            foreach (string addr in _addressList)
                            {
                                // Skips empty entries and the entry equal to the address just
                                // tested, so no address is probed twice in a row.
                                if (!(addr.Equals(string.Empty) || addr.Equals(_theDevice.Address)))
                                {
                                    DebugOutput.WriteLine("      trying IP addr: {0}, for port {1}", 1, addr, _portName);
                                    _theDevice.SetAddress = addr;
                                    addrSet = true;

                                    if (DidDeviceConnect())
                                    {
                                        DebugOutput.WriteLine("      using IP addr: {0}, for port {1}", 1, addr, _portName);
                                        DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, addr, _portName);

                                        AppUtilities.SetPersistedValue(_portName, AdapterProperty.IpAddress, addr);

                                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                        return true;
                                    }
                                }
                            }

                            // Runs only when at least one list entry was actually tried and none
                            // connected; the false argument differs from the true passed when the
                            // current address succeeds.
                            if (addrSet)
                            {
                                _theDevice.UpdateDeviceIPAddressValues(_addressList, false);
                            }
                        }
                        else
                        {
                            DebugOutput.WriteLine("_addressList is null for port {0}", 1, _portName);
                        }

                        // Can include addresses just stored by the DNS step above, so resolved
                        // IPv6 addresses get a second try here.
                        string[] ipv6AddressList = _theDevice.IPv6Addresses;

                        if (ipv6AddressList != null)
                        {
                            foreach (string ipv6Address in ipv6AddressList)
                            {
                                DebugOutput.WriteLine("      trying persisted IP addr: {0}, for port {1}", 1, ipv6Address, _portName);

                                // Empty entries are skipped because setting an empty address
                                // cannot lead to a MAC match.
                                if (!ipv6Address.Equals(string.Empty))
                                {
                                    _theDevice.SetAddress = ipv6Address;

                                    if (DidDeviceConnect())
                                    {
                                        DebugOutput.WriteLine("      using persisted IP addr: {0}, for port {1}", 1, ipv6Address, _portName);
                                        DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, ipv6Address, _portName);

                                        AppUtilities.SetPersistedValue(_portName, AdapterProperty.IpAddress, ipv6Address);

                                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                        return true;
                                    }
                                }
                            }
                        }

                        // try the unicast mac address discovery
                        if (Discover(_macAddress))
                        {
                            // Discover(_macAddress) sets at most one of the two flags, so IPv4 and
                            // IPv6 are never both tried; IPv4 wins when the native library
                            // returned no IPv6 addresses.
                            if (_ipv4AddressDiscovered)
                            {
                                _theDevice.SetAddress = _ipv4DiscoveredAddress;

                                // The discovered address replaces the device's address lists
                                // before the connect test, so they stay replaced even if the test
                                // then fails.
                                _theDevice.SetAddressListFromEnumeration =
                                    new string[] { _ipv4DiscoveredAddress };

                                _theDevice.SetIPv4Addresses =
                                    new string[] { _ipv4DiscoveredAddress };

                                DebugOutput.WriteLine("      trying IPv4 addr discovered from MAC address: {0}, for port {1}",
                                    1, _ipv4DiscoveredAddress, _portName);

                                if (DidDeviceConnect())
                                {
                                    DebugOutput.WriteLine("      using IPv4 addr discovered from MAC address: {0}, for port {1}",
                                        1, _ipv4DiscoveredAddress, _portName);

                                    DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, 
                                        _ipv4DiscoveredAddress, _portName);

                                    AppUtilities.SetPersistedValue(_portName, AdapterProperty.IpAddress, 
                                        _ipv4DiscoveredAddress);

                                    DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                    return true;
                                }
                            }
                            // otherwise try the unicast IPv6 address(es)
                            else if (_ipv6AddressDiscovered)
                            {
                                // Tries each discovered IPv6 address in order; the whole
                                // discovered list is stored on the device with every attempt, not
                                // only the one that succeeds.
                                foreach (string ipv6Address in _ipv6DiscoveredAddressList)
                                {
                                    if (!ipv6Address.Equals(string.Empty))
                                    {
                                        _theDevice.SetAddress = ipv6Address;

                                        _theDevice.SetAddressListFromEnumeration =
                                            _ipv6DiscoveredAddressList;

                                        _theDevice.SetIPv6Addresses =
                                            _ipv6DiscoveredAddressList;

                                        DebugOutput.WriteLine("      trying IPv6 addr discovered from MAC address: {0}, for port {1}",
                                            1, ipv6Address, _portName);

                                        if (DidDeviceConnect())
                                        {
                                            DebugOutput.WriteLine("      using IPv6 addr discovered from MAC address: {0}, for port {1}",
                                                1, ipv6Address, _portName);

                                            DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, 
                                                ipv6Address, _portName);

                                            // Also written to the property the IPv6 retry loop
                                            // reads, so the next discovery starts with this list.
                                            _theDevice.IPv6Addresses =
                                                _ipv6DiscoveredAddressList;


                                            AppUtilities.SetPersistedValue(_portName, AdapterProperty.IpAddress, 
                                                ipv6Address);

                                            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Discover FAILED: {1}",
                                1, _portName, _macAddress);
                        }
                    }
                    else // device is connected using current known IP address
                    {
                        // The address that already held the expected MAC is kept; the device's
                        // address values are refreshed and the address is persisted for the port.
                        DebugOutput.WriteLine("   using IP addr: {0}, for port {1}", 1, myAddress, _portName);

                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);

                        // update device properties
                        _theDevice.UpdateDeviceIPAddressValues(
                            _theDevice.DeviceAddressList, true);

                        AppUtilities.SetPersistedValue(_portName, AdapterProperty.IpAddress, _theDevice.Address);

                        return true;
                    }
                }
                // restore the saved address in case its gotten munged along the way
                // if device connect fails, restoring the address here should be ok
                _theDevice.SetAddress = myAddress;
            }
            else if (_connectionType == ConnectionType.FILE)
            {
                // File ports have nothing to reach, so they always count as discovered.
                DebugOutput.WriteLine("   using FILE, returing true for port {0}", 1, _portName);
                DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                return true;
            }
            else if (_connectionType == ConnectionType.USB)
            {
                // USB ports skip all address handling; the result depends only on the device's own
                // ping.
                bool pingResult = _theDevice.USBPing();
                DebugOutput.WriteLine("   USB device, ping returned {0} for port {1}", 1, pingResult.ToString(), _portName);
                DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                return pingResult;
            }
            else
            {
                // Any connection type not handled above is treated as undiscoverable.
                DebugOutput.WriteLine("   connection type not supported, returing false for port {0}", 1, _portName);
                DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                return false;
            }

            // Reached only from the network and WSD branches after every candidate failed; the
            // saved address has already been put back at this point.
            DebugOutput.WriteLine("   device discovery failed, returing false for port {0}", 1, _portName);
            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);

            return false;
        }

#region WSD
        // Wsd is very similar to Net except that we don't know the path to use until we 
        // query the registry
        protected string GetWsdIpAddr(string printerName)
        {
            // Reads HKLM, so it relies on the process being able to open that key; a missing key
            // yields null.
            RegistryKey root;

            // Each subkey stands for one enumerated device entry; the first whose FriendlyName
            // equals printerName exactly (case-sensitive) and whose location parses as a URI
            // decides the result.
            using (root = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\IPBusEnumRoot\\UMB"))
            {
                if (root != null)
                {
                    string[] queueNames = root.GetSubKeyNames();

                    foreach (string queueName in queueNames)
                    {
                        // Opened again by full path rather than through root; the finally block
                        // disposes each subkey, matched or not.
                        RegistryKey portDefinition = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\IPBusEnumRoot\\UMB\\" + queueName);
                        try
                        {
                            if (portDefinition != null)
                            {
                                string value = (string)portDefinition.GetValue("FriendlyName");

                                if (value != null && value.Equals(printerName))
                                {
                                    value = (string)portDefinition.GetValue("LocationInformation");
                                    if (value != null)
                                    {
                                        try
                                        {
                                            Uri uri = new Uri(value);
                                            // DnsSafeHost gives the bare host part, so an IPv6
                                            // literal comes back without its square brackets.
                                            return uri.DnsSafeHost;
                                        }
                                        catch (Exception e)
                                        {
                                            // A value that does not parse as a URI is logged and
                                            // the search goes on to the remaining subkeys.
                                            DebugOutput.WriteLine("DiscoverDevice.GetWsdIpAddr(): exception parsing Uri ({0}), {1}", 1, value, e.Message);
                                        }// end try catch
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (portDefinition != null)
                            {
                                portDefinition.Dispose();
                            }
                        }
                    }
                }
            }
            // Null tells the WSD branch that no address was found.
            return null;
        }
#endregion
        // try to connect with the macAddress
        protected bool CanDeviceConnect()
        {
            // Only an empty, non-null expected MAC triggers the fallback to the MAC persisted for
            // this port; it replaces _macAddress for every later check. If nothing is persisted
            // the test fails at once.
            if (this._macAddress != null && this._macAddress.Equals(string.Empty))
            {
                DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC address is null, exiting method", 3, _portName);
                
                string currentMacAddress = AppUtilities.GetPersistedValue(_portName, AdapterProperty.MacAddress);
                if (currentMacAddress == null)
                {
                    return false;
                }
                _macAddress = currentMacAddress;
            }
            
            // Fails whenever the device does not report a MAC at its current address.
            if (_theDevice.MACSet())
            {
                // Both MACs have colons removed and are compared ignoring case, so
                // 00:1a:2b:3c:4d:5e matches 001A2B3C4D5E; an expected MAC that is null or empty
                // accepts any reported MAC.
                if (string.Compare(ConvertMacAddress(_macAddress), ConvertMacAddress(_theDevice.MAC), true) == 0 ||
                    _macAddress == null || _macAddress.Equals(string.Empty))
                {
                    DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses match, exiting method", 3, _portName);

                    // Records the MAC that actually answered, so a later empty expected MAC can
                    // fall back to it.
                    AppUtilities.SetPersistedValue(_portName, AdapterProperty.MacAddress, _theDevice.MAC);

                    return true;
                }
            }

            return false;
        }

        // uses the HPDevice MACSet() method to test connectedness
        protected bool DidDeviceConnect()
        {
            // Same test as CanDeviceConnect without the persisted-MAC fallback; used after a
            // candidate address has been set on the device.
            DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): Entering Method", 3, _portName);

            if (_theDevice.MACSet())
            {
                // Uses _macAddress as it stands, which may already have been replaced from
                // persisted settings by an earlier CanDeviceConnect call.
                if (string.Compare(ConvertMacAddress(_macAddress), ConvertMacAddress(_theDevice.MAC), true) == 0 ||
                    _macAddress == null || _macAddress.Equals(string.Empty))
                {
                    DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses match, exiting method", 3, _portName);

                    AppUtilities.SetPersistedValue(_portName, AdapterProperty.MacAddress, _theDevice.MAC);

                    return true;
                }
            }

            DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses don't match, exiting method", 3, _portName);

            return false;
        }

        /// <summary>
        /// Only colons are removed: 00:1A:2B becomes 001A2B. Dash-separated or bare strings come
        /// back unchanged, and null stays null.
        /// </summary>
        protected string ConvertMacAddress(string macAddress)
        {
            StringBuilder newMac = new StringBuilder();

            // Splitting on colons and joining the pieces drops every separator, including a
            // leading or trailing one.
            if ((macAddress != null) && macAddress.Contains(":"))
            {
                string[] temp = macAddress.Split(':');

                foreach (string chunk in temp)
                {
                    newMac.Append(chunk);
                }
            }
            else
            {
                return macAddress;
            }

            return newMac.ToString();
        }
#endregion
#region Private API
        /// <summary>
        /// The discovered address strings are not reset here; they stay null until Discover(string)
        /// fills them.
        /// </summary>
        private void InitializeVars(IHPDevice device, ConnectionType connectionType, string portName, string[] addressList, string macAddress)
        {
            _theDevice = device;
            _connectionType = connectionType;
            _portName = portName;
            _addressList = addressList;
            _macAddress = macAddress;
            _ipv4AddressDiscovered = false;
            _ipv6AddressDiscovered = false;
            _isDeviceDiscovered = false;
        }

        /// <summary>
        /// discovers the device by the given MAC address and stores
        /// the discovered IPv4 address or IPv6 address list
        /// </summary>
        public bool Discover(string macAddress)
        {
            // All flags are cleared first, so a failed or thrown call always leaves them false,
            // even after an earlier success.
            bool isDeviceDiscovered = false;
            _ipv4AddressDiscovered = false;
            _ipv6AddressDiscovered = false;
            _isDeviceDiscovered = false;
           
            try
            {
                // A null or empty MAC skips the native calls and returns false.
                if ((macAddress != null) &&
                    (!macAddress.Equals(string.Empty)))
                {
                    // get the IP(v4/v6) address using the MAC address
                    SDIERR sdierr = SDI_discoverMAC(macAddress,
                                                    null,
                                                    IntPtr.Zero,
                                                    IntPtr.Zero);

                    // check for problems
                    if (sdierr == SDIERR.SDI_SUCCESS)
                    {
                        // get number devices discovered
                        int numDevices;
                        // The status of this call is not checked, so only the count decides
                        // whether to go on.
                        SDI_getNumDiscoveredDevices(out numDevices);
                        
                        // Zero or several matches both count as failure, because results are read
                        // from index 0 only.
                        if (numDevices == 1)
                        {
                            const int DEVICE_INDEX = 0;
                            uint num;
                            // Filled by the sizing calls and reused as the buffer capacity for the
                            // second call.
                            uint size;

                            // get the IPv6 addresses
                            sdierr = SDI_getIPv6Addresses(DEVICE_INDEX,
                                                            null,
                                                            0,
                                                            out num,
                                                            out size);

                            // The IPv4 address is fetched only when the native library reports
                            // that the device has no IPv6 addresses; any other status moves on to
                            // the IPv6 fetch.
                            if (sdierr == SDIERR.SDI_NO_V6_ADDRESSES)
                            {
                                // get IPv4 address
                                sdierr = SDI_getIPAddress(DEVICE_INDEX,
                                                            null,
                                                            0,
                                                            out size);

                                // A size of zero means there is no IPv4 text to fetch, and the
                                // call returns false.
                                if (size > 0)
                                {
                                    // The buffer is sized from the first call, so the second call
                                    // receives the full address text.
                                    uint BUFSIZE = size;

                                    // allocate a String Builder
                                    // with space for the string
                                    StringBuilder szAddr = new
                                        StringBuilder((int)size);

                                    // Get IP Address(s)
                                    sdierr = SDI_getIPAddress(DEVICE_INDEX,
                                                                szAddr,
                                                                BUFSIZE,
                                                                out size);

                                    // Both flags are set explicitly so Discover() takes the IPv4
                                    // branch.
                                    if (sdierr == SDIERR.SDI_SUCCESS)
                                    {
                                        _ipv4DiscoveredAddress =
                                            szAddr.ToString();

                                        _ipv4AddressDiscovered = true;
                                        _ipv6AddressDiscovered = false;
                                        _isDeviceDiscovered = true;

                                        isDeviceDiscovered = true;
                                    }
                                }
                            }
                            else
                            {
                                // Uses the size reported by the IPv6 sizing call; if that call
                                // failed, the fetch below is still tried with that size.
                                uint BUFSIZE = size;

                                // allocate a String Builder
                                // with space for the string
                                StringBuilder szAddr = new
                                    StringBuilder((int)size);

                                // Get IPv6 Address(s)
                                sdierr = SDI_getIPv6Addresses(DEVICE_INDEX,
                                                                szAddr,
                                                                BUFSIZE,
                                                                out num,
                                                                out size);

                                // Success with size zero is treated as no result. Otherwise the
                                // text is split on single spaces, so "fe80::1 2001:db8::5" yields
                                // two entries, and repeated or trailing spaces yield empty entries
                                // that callers skip.
                                if ((sdierr == SDIERR.SDI_SUCCESS) &&
                                    (size > 0))
                                {
                                    // List of IPv6 addresses are stored 
                                    // in space-separated format because
                                    // StringBuilder objects and BSTR's
                                    // don't support arrays of strings

                                    // Here we convert it to an array
                                    _ipv6DiscoveredAddressList =
                                        szAddr.ToString().Split(' ');

                                    _ipv4AddressDiscovered = false;
                                    _ipv6AddressDiscovered = true;
                                    _isDeviceDiscovered = true;

                                    isDeviceDiscovered = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Covers failures from the native calls, including a library that cannot be
                // loaded; the result stays false.
                DebugOutput.WriteLine("DiscoverDevice.Discover({0}) exception: {1}", 1, _portName, e.Message);
            }

            // Mirrors _isDeviceDiscovered, which is also exposed through IsDeviceDiscovered.
            return isDeviceDiscovered;
        }

        /// <summary>
        /// Reflects only the last Discover(string) call; Discover() does not set it directly.
        /// </summary>
        public bool IsDeviceDiscovered
        {
            get { return _isDeviceDiscovered; }
        }

        /// <summary>
        /// Port name given to the constructor; also the key under which addresses and MACs are
        /// persisted.
        /// </summary>
        public string PortName
        {
            get { return this._portName; }
        }
#endregion
    }
}
