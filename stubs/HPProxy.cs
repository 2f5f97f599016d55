// Stand-in for HP's HTTP proxy library (Com.HP.App.HPToolkit.HPProxy): builds HTTP/1.1 request texts and
// carries them to the device over an HPStream, reading back its answer.
using System;
using System.Collections;
using System.IO;
using System.Text;
using Com.HP.App.HPToolkit.HPStreams;

namespace Com.HP.App.HPToolkit.HPProxy
{
    public class HttpRequest
    {
        public enum MethodFilter
        {
            GET,
            POST,
            PUT,
            DEL
        };

        public HttpRequest(String url)
        {
            Url = url;
            Method = MethodFilter.GET;
        }

        public String Url { get; private set; }

        public MethodFilter Method { get; set; }

        public String Password { get; set; }

        public String Body { get; set; }

        /// <summary>
        /// The whole request text: request line, headers and body.
        /// </summary>
        public String Request
        {
            get
            {
                Uri uri;
                String path = Url;
                String host = null;
                if (Uri.TryCreate(Url, UriKind.Absolute, out uri) && !uri.IsFile)
                {
                    path = uri.PathAndQuery;
                    host = uri.Authority;
                }

                StringBuilder text = new StringBuilder();
                text.AppendFormat("{0} {1} HTTP/1.1\r\n", Method == MethodFilter.DEL ? "DELETE" : Method.ToString(), path);
                if (host != null)
                {
                    text.AppendFormat("Host: {0}\r\n", host);
                }
                if (!String.IsNullOrEmpty(Password))
                {
                    String credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + Password));
                    text.AppendFormat("Authorization: Basic {0}\r\n", credentials);
                }
                if (Body != null)
                {
                    text.AppendFormat("Content-Length: {0}\r\n", Encoding.UTF8.GetByteCount(Body));
                }
                text.Append("Connection: close\r\n\r\n");
                text.Append(Body);
                return text.ToString();
            }
        }
    }

    public class HttpResponse
    {
        public String ResponseCode { get; internal set; }

        /// <summary>
        /// Header values by upper-cased name, e.g. "LOCATION".
        /// </summary>
        public Hashtable Headers { get; private set; }

        public byte[] Body { get; internal set; }

        internal HttpResponse()
        {
            Headers = new Hashtable();
        }
    }

    public interface IHttpProxy
    {
        HttpResponse Response { get; }
    }

    public class HttpProxy : IHttpProxy
    {
        private HPStream _stream;

        public HttpProxy(HPStream stream)
        {
            _stream = stream;
        }

        public HttpResponse Response { get; private set; }

        /// <summary>
        /// Sends the request text and reads the whole answer into Response.
        /// </summary>
        public void Send(String request)
        {
            Stream stream = _stream.Stream;
            byte[] requestBytes = Encoding.UTF8.GetBytes(request);
            stream.Write(requestBytes, 0, requestBytes.Length);
            stream.Flush();

            HttpResponse response = new HttpResponse();
            String statusLine = ReadLine(stream);
            String[] status = statusLine.Split(' ');
            if (status.Length < 2 || !status[0].StartsWith("HTTP/"))
            {
                throw new IOException("not an HTTP answer: " + statusLine);
            }
            response.ResponseCode = status[1];

            for (String line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    response.Headers[line.Substring(0, colon).Trim().ToUpperInvariant()] = line.Substring(colon + 1).Trim();
                }
            }

            MemoryStream body = new MemoryStream();
            String contentLength = (String)response.Headers["CONTENT-LENGTH"];
            long remaining = (contentLength != null) ? Int64.Parse(contentLength) : Int64.MaxValue;
            byte[] buffer = new byte[4096];
            int read;
            while (remaining > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) > 0)
            {
                body.Write(buffer, 0, read);
                remaining -= read;
            }
            if (contentLength != null && remaining > 0)
            {
                throw new IOException("the answer ended before its Content-Length");
            }
            response.Body = body.ToArray();
            Response = response;
        }

        internal static String ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n')
            {
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            if (b == -1 && line.Length == 0)
            {
                throw new IOException("the connection closed before the answer's headers ended");
            }
            return line.ToString();
        }
    }
}
