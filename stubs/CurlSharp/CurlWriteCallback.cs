// Replaces CurlSharp (not served by any registry here): the managed write callback.
namespace CurlSharp
{
    /// <summary>
    /// Takes one chunk of the received body; answers the count of bytes it took.
    /// </summary>
    public delegate int CurlWriteCallback(byte[] buf, int size, int nmemb, object extraData);
}
