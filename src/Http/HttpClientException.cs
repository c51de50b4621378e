using System;

namespace BRIVABEX.Installer.Http
{
    /// <summary>
    /// A download or request that failed: unreachable host, error status or wrong digest.
    /// </summary>
    public class HttpClientException : Exception
    {
        public HttpClientException()
        {
        }

        public HttpClientException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
