// The library's example: the caller's part for a network printer, run against the printer stand-in of stubs/.
using System;
using System.Collections;
using System.IO;
using System.Text;
using CyvoNex;
using HPServiceCommunicator;
using Stubs;

namespace CyvoNex.Example
{
    /// <summary>
    /// A network printer family: model info and the MAC are read from the device's pages.
    /// </summary>
    public class NetworkPrinter : HPDevice
    {
        public NetworkPrinter(PRINTER_INFO enumData, int port)
            : base(enumData, "127.0.0.1", null)
        {
            _port = port.ToString();
        }

        /// <summary>
        /// Model info counts as gathered only when the /model page answers 200, because Page
        /// returns null for any other status.
        /// </summary>
        protected override bool DoModelInfoGathering()
        {
            _modelInfoGathered = Page("/model") != null;
            return _modelInfoGathered;
        }

        /// <summary>
        /// The MAC is the trimmed text of the /mac page, or null when that page does not answer
        /// 200.
        /// </summary>
        protected override String MACPing()
        {
            return Page("/mac");
        }

        private String Page(String uri)
        {
            DeviceResponse response = GetRequest(new DeviceRequest(uri, null, null));
            // The body is decoded as ASCII only on status 200, and surrounding whitespace is
            // trimmed; any other status, including 904 for an unreachable device, gives null.
            return ((int)response.ResponseCode == 200) ? Encoding.ASCII.GetString(response.Body).Trim() : null;
        }

        /// <summary>
        /// This printer is reached only over the network, so the USB ping and the three event
        /// listener calls all report false.
        /// </summary>
        public override bool USBPing()
        {
            return false;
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

    public static class Program
    {
        public static int Main(String[] args)
        {
            // The first argument, when given, is the MAC that the page and the neighbour table
            // report; otherwise a fixed example MAC is used.
            String mac = (args.Length > 0) ? args[0] : "00:1B:78:12:34:56";

            // the printer's pages, and a neighbour table that maps its MAC to the loopback address
            String folder = Path.Combine(Path.GetTempPath(), "cyvonex-example-" + Guid.NewGuid().ToString("N"));
            // The folder name carries a new GUID, so separate runs do not share pages; its model
            // and mac files hold the text that the /model and /mac requests read back.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "model"), "HP LaserJet Stand-in");
            File.WriteAllText(Path.Combine(folder, "mac"), mac);
            String neighbours = Path.Combine(Path.GetTempPath(), "cyvonex-example-neighbours");
            File.WriteAllText(neighbours, "IP address       HW type     Flags       HW address            Mask     Device\n" +
                                          "127.0.0.1        0x1         0x2         " + mac + "     *        lo\n");
            // The variable must point at the table before DiscoverDevice.Discover runs below.
            Environment.SetEnvironmentVariable("HPZJCD01_NEIGHBOURS", neighbours);

            using (PrinterStandIn printer = new PrinterStandIn(folder))
            {
                PRINTER_INFO info = new PRINTER_INFO();
                info.szPortName = "IP_127.0.0.1";
                info.szPrinterName = "Example printer";
                info.AddressList = new String[] { "127.0.0.1" };
                NetworkPrinter device = new NetworkPrinter(info, printer.Port);
                device.DeviceConnectionChangeEvent += (guid, state) => Console.WriteLine("DeviceConnectionChangeEvent: {0} {1}", guid, state);

                // C# evaluates arguments left to right, so DeviceDiscovery runs before MAC and
                // Address are read.
                Console.WriteLine("DeviceDiscovery: {0}, MAC {1}, address {2}", device.DeviceDiscovery(), device.MAC, device.Address);
                Print("GetRequest /model", device.GetRequest(new DeviceRequest("/model", null, null)));
                // The /missing request shows how a non-200 answer comes back among the other
                // results.
                foreach (DeviceResponse response in device.MultipleGetRequest(new ArrayList {
                    new DeviceRequest("/model", null, null), new DeviceRequest("/mac", null, null), new DeviceRequest("/missing", null, null) }))
                {
                    Print("MultipleGetRequest", response);
                }
                Print("PutRequest /settings", device.PutRequest(new DeviceRequest("/settings", "<settings/>", null)));
                Print("PostRequest /job", device.PostRequest(new DeviceRequest("/job", "<job>1</job>", null)));
                Print("DeleteRequest /job", device.DeleteRequest(new DeviceRequest("/job", null, null)));

                // Discover is given the same MAC that the neighbour table maps to 127.0.0.1.
                DiscoverDevice discovery = new DiscoverDevice(device, device.ConnectionType, device.PortName, device.AddressList, mac);
                Console.WriteLine("DiscoverDevice.Discover({0}): {1}", mac, discovery.Discover(mac));
            }

            File.Delete(neighbours);
            Directory.Delete(folder, true);
            return 0;
        }

        private static void Print(String job, DeviceResponse response)
        {
            // Location is appended only when the response carried one.
            Console.WriteLine("{0}: {1} {2}{3}", job, response.RawResponseCode, Encoding.ASCII.GetString(response.Body),
                              (response.Location != null) ? " (Location " + response.Location + ")" : String.Empty);
        }
    }
}
