/*
 * Fetches a URL with HttpWebRequest, using the configured proxy, optional cache bypass and
 * timeouts. A caller-supplied reader turns the response into bytes, and DownloadText decodes those
 * bytes as UTF-8. Failures are passed to the onError callback rather than thrown, and the call
 * then returns null. An HTTP 407 reply is reported as ProxyAuthenticationRequiredException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;

namespace appupdatercommon.utilities
{
    /// <summary>
    /// Downloads over HTTP through the configured proxy.
    /// </summary>
    public class DownloadUtility
    {
        /// <summary>
        /// This is the request timeout, in milliseconds (100 seconds), used when the caller passes
        /// 0 or less.
        /// </summary>
        private const int DefaultTimeout = 100000;
        /// <summary>
        /// This is the read/write timeout, in milliseconds (300 seconds), used when the caller
        /// passes 0 or less.
        /// </summary>
        private const int DefaultReadWriteTimeout = 300000;

        public IWebProxy Proxy { get; set; }
        public ProxySettings ProxySetting { get; set; }
        public string UsernameForDefaultProxy { get; set; }
        public string PasswordForDefaultProxy { get; set; }

        /// <param name="noCache">ask the server and every cache between for a fresh copy</param>
        /// <param name="timeout">milliseconds for the answer; 0 for the default</param>
        /// <param name="readWriteTimeout">milliseconds for each read of the body; 0 for the default</param>
        public string DownloadText(string url, Action<Exception> onError, bool noCache, int timeout, int readWriteTimeout)
        {
            byte[] data = Download(url, ReadAll, onError, noCache, timeout, readWriteTimeout);
            // A null result means onError has already been called.
            return data == null ? null : new UTF8Encoding(false).GetString(data);
        }

        /// <summary>
        /// Returns the reader's result. On any exception it calls onError and returns null.
        /// </summary>
        public byte[] Download(string url, Func<HttpWebResponse, byte[]> reader, Action<Exception> onError, bool noCache, int timeout, int readWriteTimeout)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Proxy = Proxy;
                // Credentials are attached only when the Default setting is in use and a username
                // is set. They are set on the shared Proxy object, so later requests through it
                // keep them.
                if (Proxy != null && ProxySetting == ProxySettings.Default && !string.IsNullOrEmpty(UsernameForDefaultProxy))
                {
                    Proxy.Credentials = new NetworkCredential(UsernameForDefaultProxy, PasswordForDefaultProxy);
                }
                if (noCache)
                {
                    // Sends the no-cache header to the server and any caches in between. The
                    // Reload policy also bypasses the local cache.
                    request.Headers.Add(HttpRequestHeader.CacheControl, "no-cache");
                    request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Reload);
                }
                // For example, timeout 0 gives 100000 ms, and 5000 gives 5000 ms.
                request.Timeout = timeout > 0 ? timeout : DefaultTimeout;
                request.ReadWriteTimeout = readWriteTimeout > 0 ? readWriteTimeout : DefaultReadWriteTimeout;
                // The response is disposed after the reader returns, so the reader must consume
                // the body inside this call.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return reader(response);
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                // An error status reaches this point as a WebException whose Response carries the
                // status code.
                if (response != null && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    onError(new ProxyAuthenticationRequiredException("Proxy authentication required: " + url, ex));
                }
                else
                {
                    onError(ex);
                }
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown by the reader.
                onError(ex);
            }
            return null;
        }

        /// <summary>
        /// Buffers the whole body in memory before returning it.
        /// </summary>
        private static byte[] ReadAll(HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
