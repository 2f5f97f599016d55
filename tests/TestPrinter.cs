using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CyvoNex;
using HPServiceCommunicator;
using Stubs;
using Xunit;

// The tests share the settings file, Mono's registry and the device mutexes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvoNex.Tests
{
    /// <summary>
    /// A device family as the library's caller writes it: the model page and the MAC page read through GetRequest.
    /// </summary>
    public class TestDevice : HPDevice
    {
        public bool USBAnswers;

        public TestDevice(PRINTER_INFO enumData, int port, String emulate)
            : base(enumData, "127.0.0.1", emulate)
        {
            _port = port.ToString();
        }

        public String Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public String[] ScannedAddresses
        {
            set { _deviceAddressList = value; }
        }

        protected override bool DoModelInfoGathering()
        {
            _modelInfoGathered = Page("model") != null;
            return _modelInfoGathered;
        }

        protected override String MACPing()
        {
            return Page("mac");
        }

        private String Page(String name)
        {
            DeviceResponse response = GetRequest(new DeviceRequest("/" + name, null, null));
            // Only a 200 answer yields text. Any other code gives null, which DoModelInfoGathering
            // counts as failure and MACPing returns as is.
            return ((int)response.ResponseCode == 200) ? Encoding.ASCII.GetString(response.Body).Trim() : null;
        }

        public override bool USBPing()
        {
            // Each test sets this to choose the USB outcome.
            return USBAnswers;
        }

        public override bool RegisterEventListener()
        {
            return false;
        }

        public override bool ProcessEvents()
        {
            return false;
        }

        public override bool UnregisterEventListener()
        {
            return false;
        }
    }

    /// <summary>
    /// A printer stand-in serving a fresh folder with a model page and a MAC page; cleans up what a test writes.
    /// </summary>
    public abstract class PrinterTest : IDisposable
    {
        public const String Mac = "00:1B:78:AA:BB:CC";

        /// <summary>
        /// A fresh GUID per instance gives every test its own folder.
        /// </summary>
        protected readonly String Folder = Path.Combine(Path.GetTempPath(), "cyvonex-" + Guid.NewGuid().ToString("N"));

        protected readonly PrinterStandIn Printer;

        protected PrinterTest()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "model"), "HP LaserJet Stand-in");
            File.WriteAllText(Path.Combine(Folder, "mac"), Mac);
            Printer = new PrinterStandIn(Folder);
        }

        /// <summary>
        /// A device as enumeration hands it in: its address is the persisted one, else the first of addressList.
        /// </summary>
        protected TestDevice Device(String portName, String emulate, params String[] addressList)
        {
            PRINTER_INFO info = new PRINTER_INFO();
            info.szPortName = portName;
            info.szPrinterName = "Printer on " + portName;
            info.AddressList = addressList;
            return new TestDevice(info, Printer.Port, emulate);
        }

        protected static String Text(DeviceResponse response)
        {
            return Encoding.ASCII.GetString(response.Body);
        }

        /// <summary>
        /// What UpdateDeviceIPAddressValues and AddressChangedCallback see of this host: a non-loopback IPv4 address, an IPv6 address.
        /// </summary>
        protected static bool[] HostHasIPv4AndIPv6()
        {
            // Index 0 is IPv4, index 1 is IPv6.
            bool[] found = new bool[2];
            foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                found[0] |= address.AddressFamily == AddressFamily.InterNetwork && !address.ToString().Equals("127.0.0.1");
                found[1] |= address.AddressFamily == AddressFamily.InterNetworkV6;
            }
            return found;
        }

        public virtual void Dispose()
        {
            Printer.Dispose();
            Directory.Delete(Folder, true);
            // Removes the settings file so a persisted address never carries over into the next
            // test. File.Delete does not throw when the file is absent.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyvoNex.settings"));
        }
    }
}
