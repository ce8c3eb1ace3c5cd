using System;

namespace appupdatercommon.utilities
{
    /// <summary>
    /// Raised for an HTTP 407 answer: the proxy asks for credentials.
    /// </summary>
    public class ProxyAuthenticationRequiredException : Exception
    {
        public ProxyAuthenticationRequiredException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
