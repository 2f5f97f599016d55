/*
 * Tests DiscoverDevice for each kind of port. A WSD port's address comes from a printer entry
 * under the UMB registry key. A network port is found by its host name or by trying its enumerated
 * addresses. A FILE port needs no answer, and a USB port follows its ping. A MAC is looked up in a
 * neighbour table file named by the HPZJCD01_NEIGHBOURS environment variable. Each test builds a
 * device, wraps it with Discovery and calls Discover, then checks the device's addresses and the
 * address persisted through AppUtilities. The neighbour file and variable are shared state, reset
 * in Dispose.
 */
using System;
using System.IO;
using CyvoNex;
using HPServiceCommunicator;
using Microsoft.Win32;
using Xunit;

namespace CyvoNex.Tests
{
    public class DiscoverDeviceTests : PrinterTest
    {
        /// <summary>
        /// Path under HKEY_LOCAL_MACHINE where the WSD test writes a printer entry named
        /// CyvoNexTest.
        /// </summary>
        private const String UmbKey = "SYSTEM\\CurrentControlSet\\Enum\\IPBusEnumRoot\\UMB";

        /// <summary>
        /// GetTempFileName creates an empty file at once. xUnit makes a new instance for each test,
        /// so each test has its own file.
        /// </summary>
        private readonly String _neighbours = Path.GetTempFileName();

        /// <summary>
        /// Passes the device's own connection type, port name and address list, so a test varies
        /// only the device and the MAC.
        /// </summary>
        private static DiscoverDevice Discovery(TestDevice device, String mac)
        {
            return new DiscoverDevice(device, device.ConnectionType, device.PortName, device.AddressList, mac);
        }

        /// <summary>
        /// Writes rows under a header in the column layout of Linux /proc/net/arp (IP address, HW
        /// type, Flags, HW address, Mask, Device), then points HPZJCD01_NEIGHBOURS at the file; the
        /// MAC tests rely on these rows.
        /// </summary>
        private void Neighbours(params String[] rows)
        {
            File.WriteAllText(_neighbours, "IP address       HW type     Flags       HW address            Mask     Device\n" +
                                           String.Join("\n", rows) + "\n");
            Environment.SetEnvironmentVariable("HPZJCD01_NEIGHBOURS", _neighbours);
        }

        [Fact]
        public void WsdFindsTheAddressInThePrintersRegistryEntry()
        {
            TestDevice device = Device("WSD-5678", null, "127.0.0.2");
            // the topmost key that this test makes, to be removed afterwards
            String made = UmbKey + "\\CyvoNexTest";
            // Finds the first key of the chain that does not exist yet, so the finally block
            // removes only what this test created. For example, if IPBusEnumRoot is missing, made
            // becomes that key and DeleteSubKeyTree removes it with UMB and the entry below. If
            // all exist, made stays at the CyvoNexTest entry.
            foreach (String key in new[] { "SYSTEM", "SYSTEM\\CurrentControlSet", "SYSTEM\\CurrentControlSet\\Enum", "SYSTEM\\CurrentControlSet\\Enum\\IPBusEnumRoot", UmbKey })
            {
                if (Registry.LocalMachine.OpenSubKey(key) == null)
                {
                    made = key;
                    break;
                }
            }
            try
            {
                using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(UmbKey + "\\CyvoNexTest"))
                {
                    entry.SetValue("FriendlyName", device.PrinterName);
                    entry.SetValue("LocationInformation", "http://127.0.0.1:" + Printer.Port + "/");
                }

                Assert.True(Discovery(device, Mac).Discover());
                Assert.Equal("127.0.0.1", device.Address);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(made);
            }
        }

        [Fact]
        public void NetworkFindsTheDeviceByItsHostName()
        {
            PRINTER_INFO info = new PRINTER_INFO();
            info.szPortName = "IP_byname";
            info.szHostName = "localhost";
            info.AddressList = new[] { "127.0.0.2" };
            TestDevice device = new TestDevice(info, Printer.Port, null);

            Assert.True(Discovery(device, Mac).Discover());
            Assert.Equal("127.0.0.1", device.Address);
            // The found address is also expected to be persisted under the port name.
            Assert.Equal("127.0.0.1", AppUtilities.GetPersistedValue("IP_byname", AdapterProperty.IpAddress));
        }

        [Fact]
        public void NetworkTriesTheEnumeratedAddressesWhenTheCurrentOneDoesNotAnswer()
        {
            // The first address has no listener, so the test expects discovery to go on to the
            // second and settle there.
            TestDevice device = Device("IP_bylist", null, "127.0.0.2", "127.0.0.1");

            Assert.True(Discovery(device, Mac).Discover());
            Assert.Equal("127.0.0.1", device.Address);
            Assert.Equal("127.0.0.1", AppUtilities.GetPersistedValue("IP_bylist", AdapterProperty.IpAddress));
        }

        [Fact]
        public void FileAnswersTrueAndUsbAnswersItsPing()
        {
            // A FILE: port is expected to count as discovered without any listener being asked.
            Assert.True(Discovery(Device("FILE:", null, "127.0.0.1"), Mac).Discover());

            // A USB device with no addresses: its result follows USBAnswers, false first and then
            // true.
            TestDevice usb = Device("USB001", null);
            Assert.False(Discovery(usb, Mac).Discover());
            usb.USBAnswers = true;
            Assert.True(Discovery(usb, Mac).Discover());
        }

        [Fact]
        public void MacWithAnIPv4RowIsDiscoveredAndConnectedThroughIt()
        {
            // Only the second row can yield the expected 127.0.0.1. Its MAC is written with dashes
            // and capitals, while the first row has a different MAC in colon form.
            Neighbours("192.0.2.77       0x1         0x2         00:1b:78:aa:bb:01     *        eth0",
                       "127.0.0.1        0x1         0x2         00-1B-78-AA-BB-CC     *        lo");
            TestDevice device = Device("IP_bymac", null, "127.0.0.2");
            DiscoverDevice discovery = Discovery(device, Mac);

            // Discover with a MAC only looks the device up in the table and sets
            // IsDeviceDiscovered. The later Discover() is then expected to replace Address and
            // AddressList with the row's address and persist it.
            Assert.True(discovery.Discover(Mac));
            Assert.True(discovery.IsDeviceDiscovered);

            Assert.True(discovery.Discover());
            Assert.Equal("127.0.0.1", device.Address);
            Assert.Equal(new[] { "127.0.0.1" }, device.AddressList);
            Assert.Equal("127.0.0.1", AppUtilities.GetPersistedValue("IP_bymac", AdapterProperty.IpAddress));
        }

        [Fact]
        public void MacWithIPv6RowsOnlyTakesTheIPv6Branch()
        {
            // Both rows are IPv6 (link-local and loopback) with the same MAC, so no IPv4 row is
            // present.
            Neighbours("fe80::21b:78ff:feaa:bbcc 0x1       0x2         00:1b:78:aa:bb:cc     *        lo",
                       "::1              0x1         0x2         00:1b:78:aa:bb:cc     *        lo");
            TestDevice device = Device("IP_byipv6", null, "127.0.0.2");

            Assert.True(Discovery(device, Mac).Discover());
            // The address is the second row's ::1, while IPv6Addresses keeps both rows in table
            // order.
            Assert.Equal("::1", device.Address);
            Assert.Equal(new[] { "fe80::21b:78ff:feaa:bbcc", "::1" }, device.IPv6Addresses);
        }

        [Fact]
        public void UnknownOrEmptyMacIsNotDiscovered()
        {
            // The table's only MAC ends in cc. The query ends in cd, differing in the last digit
            // only, and the empty string must fail too.
            Neighbours("127.0.0.1        0x1         0x2         00:1b:78:aa:bb:cc     *        lo");
            DiscoverDevice discovery = Discovery(Device("IP_nomac", null, "127.0.0.1"), Mac);

            Assert.False(discovery.Discover("00:1b:78:aa:bb:cd"));
            Assert.False(discovery.Discover(String.Empty));
            Assert.False(discovery.IsDeviceDiscovered);
        }

        public override void Dispose()
        {
            // The variable is cleared before the file is deleted, so nothing is left pointing at a
            // missing file.
            Environment.SetEnvironmentVariable("HPZJCD01_NEIGHBOURS", null);
            File.Delete(_neighbours);
            base.Dispose();
        }
    }
}
