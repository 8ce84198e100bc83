// Replaces CurlSharp (not served by any registry here): libcurl's CURLcode.
namespace CurlSharp
{
    public enum CurlCode
    {
        Ok = 0,
        UnsupportedProtocol = 1,
        FailedInit = 2,
        UrlMalformat = 3,
        CouldntResolveProxy = 5,
        CouldntResolveHost = 6,
        CouldntConnect = 7,
        HttpReturnedError = 22,
        WriteError = 23,
        ReadError = 26,
        OutOfMemory = 27,
        OperationTimeouted = 28,
        SslConnectError = 35,
        AbortedByCallback = 42,
        TooManyRedirects = 47,
        GotNothing = 52,
        SendError = 55,
        RecvError = 56,
        PeerFailedVerification = 60
    }
}
