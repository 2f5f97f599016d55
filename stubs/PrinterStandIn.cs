// Stand-in for the printer (a device): an HTTP server on a loopback port (of 127.0.0.1, and of ::1 where the
// host has IPv6) that serves one folder.
// GET answers the file or 404, PUT writes it (200), POST writes it (201 with a Location header),
// DELETE removes it (200, or 404).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Com.HP.App.HPToolkit.HPProxy;

namespace Stubs
{
    public class PrinterStandIn : IDisposable
    {
        private readonly String _folder;
        private readonly List<TcpListener> _listeners = new List<TcpListener>();

        public PrinterStandIn(String folder)
        {
            _folder = folder;
            _listeners.Add(new TcpListener(IPAddress.Loopback, 0));
            _listeners[0].Start();
            Port = ((IPEndPoint)_listeners[0].LocalEndpoint).Port;
            if (Socket.OSSupportsIPv6)
            {
                _listeners.Add(new TcpListener(IPAddress.IPv6Loopback, Port));
                _listeners[1].Start();
            }
            foreach (TcpListener listener in _listeners)
            {
                Thread acceptThread = new Thread(Accept);
                acceptThread.IsBackground = true;
                acceptThread.Start(listener);
            }
        }

        public int Port { get; private set; }

        public void Dispose()
        {
            foreach (TcpListener listener in _listeners)
            {
                listener.Stop();
            }
        }

        private void Accept(Object listener)
        {
            try
            {
                while (true)
                {
                    ThreadPool.QueueUserWorkItem(Answer, ((TcpListener)listener).AcceptTcpClient());
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Answer(Object state)
        {
            using (TcpClient client = (TcpClient)state)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    String[] requestLine = HttpProxy.ReadLine(stream).Split(' ');
                    int contentLength = 0;
                    for (String line = HttpProxy.ReadLine(stream); line.Length > 0; line = HttpProxy.ReadLine(stream))
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            contentLength = Int32.Parse(line.Substring(15).Trim());
                        }
                    }
                    byte[] body = new byte[contentLength];
                    for (int read = 0; read < contentLength; )
                    {
                        int count = stream.Read(body, read, contentLength - read);
                        if (count == 0)
                        {
                            throw new IOException("the request ended before its Content-Length");
                        }
                        read += count;
                    }

                    String path = requestLine[1].Split('?')[0];
                    String file = Path.Combine(_folder, Uri.UnescapeDataString(path.TrimStart('/')));
                    String status = "404 Not Found";
                    String location = null;
                    byte[] answer = new byte[0];
                    switch (requestLine[0])
                    {
                        case "GET":
                            if (File.Exists(file))
                            {
                                status = "200 OK";
                                answer = File.ReadAllBytes(file);
                            }
                            break;
                        case "PUT":
                            File.WriteAllBytes(file, body);
                            status = "200 OK";
                            break;
                        case "POST":
                            File.WriteAllBytes(file, body);
                            status = "201 Created";
                            location = path;
                            break;
                        case "DELETE":
                            if (File.Exists(file))
                            {
                                File.Delete(file);
                                status = "200 OK";
                            }
                            break;
                    }

                    StringBuilder head = new StringBuilder();
                    head.AppendFormat("HTTP/1.1 {0}\r\nContent-Length: {1}\r\nConnection: close\r\n", status, answer.Length);
                    if (location != null)
                    {
                        head.AppendFormat("Location: {0}\r\n", location);
                    }
                    head.Append("\r\n");
                    byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(answer, 0, answer.Length);
                }
                catch (IOException)
                {
                    // the client went away: nothing to answer
                }
            }
        }
    }
}
