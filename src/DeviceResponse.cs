/*
 * Holds what came back for one request: the body bytes, the status code as text, and the Location
 * header when the device sent one.
 */
using System;
using System.Net;

namespace CyvoNex
{
    public class DeviceResponse
    {
        private byte[] _body;
        private String _rawResponseCode;
        private String _location;

        public DeviceResponse(byte[] body, String responseCode)
            : this(body, responseCode, null)
        {
        }

        public DeviceResponse(byte[] body, String responseCode, String location)
        {
            _body = body;
            _rawResponseCode = responseCode;
            _location = location;
        }

        public byte[] Body
        {
            get { return _body; }
        }

        public String Location
        {
            get { return _location; }
        }

        public String RawResponseCode
        {
            get { return _rawResponseCode; }
        }

        /// <summary>
        /// The HTTP status, or 904 when the device could not be reached.
        /// </summary>
        public HttpStatusCode ResponseCode
        {
            // The raw text is parsed on every read. "200" gives HttpStatusCode.OK, and "904" gives
            // a numeric value that has no named member; a null or non-numeric code makes
            // Int32.Parse throw.
            get { return (HttpStatusCode)Int32.Parse(_rawResponseCode); }
        }
    }
}
