// Stand-in for HP's stream library (Com.HP.App.HPToolkit.HPStreams): a real TCP connection to the device, plain or TLS.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace Com.HP.App.HPToolkit.HPStreams
{
    public abstract class HPStream : IDisposable
    {
        private TcpClient _client;

        public Stream Stream { get; protected set; }

        protected Stream Connect(String ipAddr, int port, int timeOut)
        {
            IPAddress address = Dns.GetHostAddresses(ipAddr)[0];
            _client = new TcpClient(address.AddressFamily);
            _client.SendTimeout = timeOut;
            _client.ReceiveTimeout = timeOut;
            if (!_client.ConnectAsync(address, port).Wait(timeOut))
            {
                _client.Close();
                throw new IOException(String.Format("no connection to {0}:{1} within {2} ms", ipAddr, port, timeOut));
            }
            return _client.GetStream();
        }

        public void Dispose()
        {
            if (Stream != null)
            {
                Stream.Dispose();
            }
            if (_client != null)
            {
                _client.Close();
            }
        }
    }

    public class TcpStream : HPStream
    {
        public TcpStream(String ipAddr, int port, int timeOut)
        {
            Stream = Connect(ipAddr, port, timeOut);
        }
    }

    public class TlsStream : HPStream
    {
        public TlsStream(String hostName, String ipAddr, int timeOut)
        {
            // A device answers with its own (self-signed) certificate, which is taken as it is.
            SslStream sslStream = new SslStream(Connect(ipAddr, 443, timeOut), false, (sender, certificate, chain, errors) => true);
            Stream = sslStream;
            sslStream.AuthenticateAsClient(String.IsNullOrEmpty(hostName) ? ipAddr : hostName);
        }
    }
}
