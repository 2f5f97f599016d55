/*
 * Runs one HTTP request against a device as a thread pool work item and leaves the result in
 * DevResponse. The callback takes the device's mutex from the dictionary passed as state, so work
 * items for the same device run one after another. It then gets a connection stream from the
 * device and sends the text that the device builds for the request type. It follows at most one
 * redirect before storing the answer. The done event is set after the mutex is released, whether
 * the request worked or not, so a waiter can read DevResponse once the event fires.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Com.HP.App.HPTools.HPDebug;
using Com.HP.App.HPToolkit.HPStreams;
using Com.HP.App.HPToolkit.HPProxy;

namespace CyvoNex
{
    /// <summary>
    /// Carries one request to the device on a thread pool thread, one request at a time per device.
    /// </summary>
    public class ProcessDeviceRequest
    {
        private DeviceRequest _request;
        private ManualResetEvent _doneEvent;
        private HPDevice _device;
        private int _timeOut;
        private HPDevice.HttpRequestType _requestType;
        private DeviceResponse _devResponse;

        public ProcessDeviceRequest(DeviceRequest request, ManualResetEvent doneEvent, HPDevice device, int timeOut,
                                    HPDevice.HttpRequestType requestType)
        {
            _request = request;
            _doneEvent = doneEvent;
            _device = device;
            _timeOut = timeOut;
            _requestType = requestType;
        }

        public DeviceResponse DevResponse
        {
            get { return _devResponse; }
        }

        /// <param name="threadContext">HPDevice.MutexPerDeviceList, the mutex of each device by its guid</param>
        public void ThreadPoolCallback(Object threadContext)
        {
            // The context dictionary must already hold a mutex under this device's guid.
            Mutex deviceMutex = ((Dictionary<String, Mutex>)threadContext)[_device.GetDeviceGuid()];
            deviceMutex.WaitOne();
            try
            {
                DeviceRequest request = _request;
                bool redirected = false;
                bool sendRequest = true;
                // The loop runs once, or twice when the first answer is a redirect.
                while (sendRequest)
                {
                    sendRequest = false;
                    HPStream connectionStream;
                    // _devResponse is passed by ref so the device can fill it when no stream is
                    // obtained; the loop then ends with whatever the device left there.
                    if (_device.GetConnectionStream(ref _devResponse, out connectionStream, _timeOut))
                    {
                        try
                        {
                            HttpProxy proxy = new HttpProxy(connectionStream);
                            proxy.Send(GenerateRequest(request));

                            DeviceRequest newRequest;
                            // The redirected flag limits this to one redirect, so the second
                            // answer is stored even if it redirects again.
                            if (!redirected && _device.HandleRedirect(request, proxy, out newRequest))
                            {
                                redirected = true;
                                sendRequest = true;
                                request = newRequest;
                            }
                            else
                            {
                                // The Location header is looked up under the upper-case key
                                // "LOCATION".
                                _devResponse = new DeviceResponse(proxy.Response.Body, proxy.Response.ResponseCode,
                                                                  (String)proxy.Response.Headers["LOCATION"]);
                            }
                        }
                        finally
                        {
                            // The stream is handed back to the device even when sending or reading
                            // throws.
                            _device.GetTreeDataEnd(connectionStream);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("ProcessDeviceRequest: ThreadPoolCallback - Exception: {0}",
                                        (int)DebugOutput.DebugType.LOW_DETAIL_INFO, e.Message);
                // Any exception inside the try becomes status 904 with no body, so callers get a
                // response instead of an exception.
                _devResponse = new DeviceResponse(null, "904");
            }
            finally
            {
                deviceMutex.ReleaseMutex();
                _doneEvent.Set();
            }
        }

        private String GenerateRequest(DeviceRequest request)
        {
            // Any request type other than put, post and delete falls back to GET.
            switch (_requestType)
            {
                case HPDevice.HttpRequestType.HttpPutRequest:
                    return _device.GenerateHttpPutRequest(request);
                case HPDevice.HttpRequestType.HttpPostRequest:
                    return _device.GenerateHttpPostRequest(request);
                case HPDevice.HttpRequestType.HttpDeleteRequest:
                    return _device.GenerateHttpDeleteRequest(request);
                default:
                    return _device.GenerateHttpGetRequest(request);
            }
        }
    }
}
