using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CyvoNex;
using Com.HP.App.HPToolkit.HPStreams;
using HPServiceCommunicator;
using Xunit;

namespace CyvoNex.Tests
{
    public class HPDeviceTests : PrinterTest
    {
        /// <summary>
        /// Each port prefix (USB, WSD-, FILE:, IP_) selects one ConnectionType.
        /// </summary>
        [Theory]
        [InlineData("USB001", ConnectionType.USB)]
        [InlineData("WSD-1234", ConnectionType.WSD)]
        [InlineData("FILE:", ConnectionType.FILE)]
        [InlineData("IP_127.0.0.1", ConnectionType.NETWORK)]
        public void ConnectionTypeComesFromThePortName(String portName, ConnectionType expected)
        {
            Assert.Equal(expected, Device(portName, null, "127.0.0.1").ConnectionType);
        }

        [Fact]
        public void PersistedAddressWinsOverTheFirstEnumeratedOne()
        {
            Assert.Equal("127.0.0.3", Device("IP_enumerated", null, "127.0.0.3", "127.0.0.4").Address);

            AppUtilities.SetPersistedValue("IP_persisted", AdapterProperty.IpAddress, "127.0.0.5");
            Assert.Equal("127.0.0.5", Device("IP_persisted", null, "127.0.0.3").Address);
        }

        [Fact]
        public void NullEnumerationDataIsRefused()
        {
            // Null enumeration data is expected to fail with NullReferenceException, not with an
            // argument check.
            Assert.Throws<NullReferenceException>(() => new TestDevice(null, Printer.Port, null));
        }

        [Fact]
        public void DeviceDiscoveryConnectsPersistsAndNotifies()
        {
            TestDevice device = Device("IP_discovery", null, "127.0.0.1");
            List<ServiceCommunicator.ConnectionState> states = new List<ServiceCommunicator.ConnectionState>();
            // Records each reported state in the order it is raised.
            device.DeviceConnectionChangeEvent += (guid, state) => states.Add(state);

            // One successful discovery should raise exactly one Connected event. It should also
            // persist both the address and the MAC read from the device.
            Assert.True(device.DeviceDiscovery());

            Assert.True(device.IsDeviceConnected);
            Assert.Equal(new[] { ServiceCommunicator.ConnectionState.HPDeviceConnected }, states.ToArray());
            Assert.Equal("127.0.0.1", AppUtilities.GetPersistedValue("IP_discovery", AdapterProperty.IpAddress));
            Assert.Equal(Mac, AppUtilities.GetPersistedValue("IP_discovery", AdapterProperty.MacAddress));
        }

        [Fact]
        public void DeviceDiscoveryFailsAndNotifiesDisconnectionWhenNoDeviceAnswers()
        {
            TestDevice device = Device("IP_lost", null, "127.0.0.1");
            List<ServiceCommunicator.ConnectionState> states = new List<ServiceCommunicator.ConnectionState>();
            device.DeviceConnectionChangeEvent += (guid, state) => states.Add(state);
            Assert.True(device.DeviceDiscovery());

            Printer.Dispose();
            Assert.Equal(904, (int)device.GetRequest(new DeviceRequest("/model", null, null)).ResponseCode);

            // The failed rediscovery is expected to add exactly one Disconnected event after the
            // earlier Connected one.
            Assert.False(device.DeviceDiscovery());
            Assert.False(device.IsDeviceConnected);
            Assert.Equal(new[] { ServiceCommunicator.ConnectionState.HPDeviceConnected,
                                 ServiceCommunicator.ConnectionState.HPDeviceDisconnected }, states.ToArray());

            // a device that never answered is not reported as a change
            TestDevice neverSeen = Device("IP_never", null, "127.0.0.1");
            // The printer is already gone here, so this device fails its first discovery. The
            // count stays at 2 because nothing changed.
            neverSeen.DeviceConnectionChangeEvent += (guid, state) => states.Add(state);
            Assert.False(neverSeen.DeviceDiscovery());
            Assert.Equal(2, states.Count);
        }

        [Fact]
        public void GetRequestAnswersThePageOrNotFound()
        {
            TestDevice device = Device("IP_get", null, "127.0.0.1");

            DeviceResponse page = device.GetRequest(new DeviceRequest("/model", null, null));
            Assert.Equal(HttpStatusCode.OK, page.ResponseCode);
            Assert.Equal("HP LaserJet Stand-in", Text(page));

            Assert.Equal(HttpStatusCode.NotFound, device.GetRequest(new DeviceRequest("http://127.0.0.1/missing", null, "secret")).ResponseCode);
        }

        [Fact]
        public void GetRequestAnswers904AndDisconnectsWhenNothingListens()
        {
            TestDevice device = Device("IP_nothing", null, "127.0.0.1");
            Assert.True(device.DeviceDiscovery());
            // Disposing after a successful discovery turns the next request into a 904 response.
            Printer.Dispose();

            DeviceResponse response = device.GetRequest(new DeviceRequest("/model", null, null));

            // The raw code is the text 904. The device and its printer struct are both marked
            // disconnected.
            Assert.Equal("904", response.RawResponseCode);
            Assert.Equal(904, (int)response.ResponseCode);
            Assert.False(device.IsDeviceConnected);
            Assert.False(device.InternalPrinterStruct.Connected);

            // a port with nothing to open fails the same way
            DeviceResponse fileResponse = null;
            HPStream stream;
            // fileResponse starts as null and is expected to be filled through ref with a 904
            // response, while the call returns false and opens no stream.
            Assert.False(Device("FILE:", null, "127.0.0.1").GetConnectionStream(ref fileResponse, out stream, 1000));
            Assert.Equal(904, (int)fileResponse.ResponseCode);
        }

        [Fact]
        public void MultipleGetRequestAnswersInRequestOrder()
        {
            TestDevice device = Device("IP_multiple", null, "127.0.0.1");

            // The missing middle request gives 404 without stopping the others. The answers are
            // expected to keep the order of the requests.
            ArrayList responses = device.MultipleGetRequest(new ArrayList {
                new DeviceRequest("/mac", null, null), new DeviceRequest("/missing", null, null), new DeviceRequest("/model", null, null) });

            Assert.Equal(3, responses.Count);
            Assert.Equal(Mac, Text((DeviceResponse)responses[0]));
            Assert.Equal(HttpStatusCode.NotFound, ((DeviceResponse)responses[1]).ResponseCode);
            Assert.Equal("HP LaserJet Stand-in", Text((DeviceResponse)responses[2]));
        }

        [Fact]
        public void PostPutAndDeleteChangeTheDevicesFiles()
        {
            TestDevice device = Device("IP_write", null, "127.0.0.1");
            String job = Path.Combine(Folder, "job");

            DeviceResponse posted = device.PostRequest(new DeviceRequest("/job", "<job>1</job>", null));
            Assert.Equal(HttpStatusCode.Created, posted.ResponseCode);
            Assert.Equal("/job", posted.Location);
            Assert.Equal("<job>1</job>", File.ReadAllText(job));

            Assert.Equal(HttpStatusCode.OK, device.PutRequest(new DeviceRequest("/job", "<job>2</job>", null)).ResponseCode);
            Assert.Equal("<job>2</job>", File.ReadAllText(job));

            Assert.Equal(HttpStatusCode.OK, device.DeleteRequest(new DeviceRequest("/job", null, null)).ResponseCode);
            Assert.False(File.Exists(job));
            Assert.Equal(HttpStatusCode.NotFound, device.DeleteRequest(new DeviceRequest("/job", null, null)).ResponseCode);
        }

        [Fact]
        public void EmulationModeServesTheFolder()
        {
            // Nothing listens after this, so every answer below is expected from emulation over
            // Folder.
            Printer.Dispose();
            TestDevice device = Device("IP_emulated", Folder, "127.0.0.1");

            // The URL's host and /DevMgmt/ part are expected not to matter; the answer is the same
            // MAC text that /mac gives.
            Assert.Equal(Mac, Text(device.GetRequest(new DeviceRequest("http://device/DevMgmt/mac", null, null))));
            ArrayList responses = device.MultipleGetRequest(new ArrayList {
                new DeviceRequest("/model", null, null), new DeviceRequest("/missing", null, null) });
            Assert.Equal("HP LaserJet Stand-in", Text((DeviceResponse)responses[0]));
            Assert.Equal(HttpStatusCode.NotFound, ((DeviceResponse)responses[1]).ResponseCode);

            DeviceResponse posted = device.PostRequest(new DeviceRequest("/job", "<job/>", null));
            Assert.Equal(HttpStatusCode.OK, posted.ResponseCode);
            Assert.Equal("/file/1", posted.Location);
            Assert.Equal(HttpStatusCode.OK, device.PutRequest(new DeviceRequest("/job", "<job/>", null)).ResponseCode);
            Assert.Equal(HttpStatusCode.OK, device.DeleteRequest(new DeviceRequest("/job", null, null)).ResponseCode);
            Assert.False(File.Exists(Path.Combine(Folder, "job")));
        }

        /// <summary>
        /// Accepts one connection and reads the request line and headers up to the blank line,
        /// without reading any body. It writes the scripted answer and returns the request line.
        /// Disposing the client then closes the connection.
        /// </summary>
        private static String Answer(TcpListener listener, String answer)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                StreamReader request = new StreamReader(client.GetStream(), Encoding.ASCII);
                String requestLine = request.ReadLine();
                while (!String.IsNullOrEmpty(request.ReadLine()))
                {
                }
                byte[] bytes = Encoding.ASCII.GetBytes(answer);
                client.GetStream().Write(bytes, 0, bytes.Length);
                return requestLine;
            }
        }

        [Fact]
        public void RedirectIsFollowedToItsLocationAndToHttpsOnPort443()
        {
            // The redirecting listener takes a free port, while the TLS one must bind port 443
            // itself because the https Location names no port.
            TcpListener redirecting = new TcpListener(IPAddress.Loopback, 0);
            TcpListener tls = new TcpListener(IPAddress.Loopback, 443);
            redirecting.Start();
            tls.Start();
            try
            {
                TestDevice device = Device("IP_redirect", null, "127.0.0.1");
                // Points the device at the redirecting listener, so the first request goes there.
                device.Port = ((IPEndPoint)redirecting.LocalEndpoint).Port.ToString();
                String redirectedRequest = null;
                int firstTlsByte = -1;
                Thread devices = new Thread(() =>
                {
                    try
                    {
                        Answer(redirecting, "HTTP/1.1 301 Moved Permanently\r\nLocation: http://127.0.0.1/mac\r\nContent-Length: 0\r\n\r\n");
                        redirectedRequest = Answer(redirecting, "HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok");
                        Answer(redirecting, "HTTP/1.1 301 Moved Permanently\r\nLocation: https://127.0.0.1/model\r\nContent-Length: 0\r\n\r\n");
                        using (TcpClient client = tls.AcceptTcpClient())
                        {
                            firstTlsByte = client.GetStream().ReadByte();
                        }
                    }
                    catch (SocketException)
                    {
                        // stopped: the device never came
                    }
                });
                devices.Start();

                // The first call should end at the ok body. The second should end at the TLS
                // listener, which closes after one byte.
                DeviceResponse moved = device.GetRequest(new DeviceRequest("/model", null, null));
                DeviceResponse response = device.GetRequest(new DeviceRequest("/model", null, null));

                // Waits up to 10 s. If the device never connects, Stop in the finally block makes
                // AcceptTcpClient throw the SocketException caught above.
                Assert.True(devices.Join(10000));
                Assert.Equal("GET /mac HTTP/1.1", redirectedRequest);
                Assert.Equal("ok", Text(moved));
                // The https redirect is expected to change the device's port to 443.
                Assert.Equal("443", device.Port);
                Assert.Equal(0x16, firstTlsByte); // a TLS handshake record
                Assert.Equal(904, (int)response.ResponseCode); // this stand-in speaks no TLS
            }
            finally
            {
                redirecting.Stop();
                tls.Stop();
            }
        }

        [Fact]
        public void UpdateDeviceIPAddressValuesFollowsTheRenewedTypeAndHostNetwork()
        {
            TestDevice device = Device("IP_update", null, "127.0.0.1");
            // One IPv4 and one IPv6 address. Before RenewedIPValueType is set, the update is
            // expected to refuse and leave the list alone.
            String[] renewed = { "127.0.0.6", "::1" };

            Assert.False(device.UpdateDeviceIPAddressValues(renewed, true));
            Assert.Equal(new[] { "127.0.0.1" }, device.AddressList);

            device.RenewedIPValueType = RenewedIPType.IPV4andIPV6;
            bool[] host = HostHasIPv4AndIPv6();
            // The result depends on the host. The update succeeds if the host has either family,
            // and the address then prefers IPv4. For example, a host with only IPv6 gives true,
            // the renewed list and ::1.
            bool updated = device.UpdateDeviceIPAddressValues(renewed, true);

            Assert.Equal(host[0] || host[1], updated);
            Assert.Equal(updated ? renewed : new[] { "127.0.0.1" }, device.AddressList);
            Assert.Equal(!updated ? "127.0.0.1" : host[0] ? "127.0.0.6" : "::1", device.Address);
        }

        [Fact]
        public void AddressChangedCallbackMovesAPersistedIPv4AddressToIPv6OnlyWhenTheHostHasNoIPv4()
        {
            TestDevice device = Device("IP_changed", null, "127.0.0.1");
            device.ScannedAddresses = new[] { "127.0.0.1", "::1" };
            AppUtilities.SetPersistedValue("IP_changed", AdapterProperty.IpAddress, "127.0.0.1");
            bool[] host = HostHasIPv4AndIPv6();

            // The callback is called directly with a null sender. The persisted address is
            // expected to move to ::1 only on a host with IPv6 and no IPv4, and otherwise to stay
            // 127.0.0.1.
            device.AddressChangedCallback(null, EventArgs.Empty);

            Assert.Equal(!host[0] && host[1] ? "::1" : "127.0.0.1", AppUtilities.GetPersistedValue("IP_changed", AdapterProperty.IpAddress));
        }
    }
}
