/*
 * Holds the fixed parts of one request to a device: its URI, an optional body and an optional
 * password. The timeout is set only by the field initializer and has no setter, so every request
 * carries 30000 milliseconds.
 */
using System;

namespace CyvoNex
{
    public class DeviceRequest
    {
        /// <summary>
        /// milliseconds a request may take to connect, send and answer
        /// </summary>
        private const int DefaultTimeOut = 30000;

        private String _requestUri;
        private String _body;
        private String _password;
        /// <summary>
        /// Nothing in this class changes the value after construction.
        /// </summary>
        private int _timeOut = DefaultTimeOut;

        public DeviceRequest(String requestUri, String body, String password)
        {
            _requestUri = requestUri;
            _body = body;
            _password = password;
        }

        public String RequestUri
        {
            get { return _requestUri; }
        }

        public String Body
        {
            get { return _body; }
        }

        public String Password
        {
            get { return _password; }
        }

        public int TimeOut
        {
            get { return _timeOut; }
        }
    }
}
