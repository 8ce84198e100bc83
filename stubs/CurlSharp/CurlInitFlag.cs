// Replaces CurlSharp (not served by any registry here): the flags of curl_global_init.
namespace CurlSharp
{
    public enum CurlInitFlag
    {
        All = 3
    }
}
