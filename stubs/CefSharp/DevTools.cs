// Stand-in for CefSharp's DevTools client (CefSharp.DevTools, CefSharp.DevTools.Network): the stand-in browser loads
// nothing, so no network event is ever raised and no response body exists.
using CefSharp.DevTools;
using CefSharp.DevTools.Network;

namespace CefSharp
{
    public static class DevToolsExtensions
    {
        public static DevToolsClient GetDevToolsClient(this IBrowser browser) => new();
    }
}

namespace CefSharp.DevTools
{
    public class DevToolsMethodResponse
    {
        public bool Success { get; set; }
    }

    public class DevToolsClientException : Exception
    {
        public DevToolsClientException(string message) : base(message)
        {
        }
    }

    public class DevToolsClient : IDisposable
    {
        public NetworkClient Network { get; } = new();

        public void Dispose()
        {
        }
    }
}

namespace CefSharp.DevTools.Network
{
    public class NetworkClient
    {
        public event EventHandler<RequestWillBeSentEventArgs> RequestWillBeSent;
        public event EventHandler<ResponseReceivedEventArgs> ResponseReceived;
        public event EventHandler<LoadingFinishedEventArgs> LoadingFinished;
        public event EventHandler<LoadingFailedEventArgs> LoadingFailed;

        public Task<DevToolsMethodResponse> EnableAsync(int? maxTotalBufferSize = null, int? maxResourceBufferSize = null, int? maxPostDataSize = null)
            => Task.FromResult(new DevToolsMethodResponse { Success = true });

        public Task<GetResponseBodyResponse> GetResponseBodyAsync(string requestId)
            => Task.FromException<GetResponseBodyResponse>(new DevToolsClientException("No resource with given identifier found: " + requestId));
    }

    public class GetResponseBodyResponse
    {
        public string Body { get; set; }
        public bool Base64Encoded { get; set; }
    }

    public class Headers : Dictionary<string, string>
    {
    }

    public class Request
    {
        public string Url { get; set; }
        public Headers Headers { get; set; }
    }

    public class Response
    {
        public string Url { get; set; }
    }

    public class RequestWillBeSentEventArgs : EventArgs
    {
        public string RequestId { get; set; }
        public Request Request { get; set; }
    }

    public class ResponseReceivedEventArgs : EventArgs
    {
        public string RequestId { get; set; }
        public Response Response { get; set; }
    }

    public class LoadingFinishedEventArgs : EventArgs
    {
        public string RequestId { get; set; }
    }

    public class LoadingFailedEventArgs : EventArgs
    {
        public string RequestId { get; set; }
    }
}
