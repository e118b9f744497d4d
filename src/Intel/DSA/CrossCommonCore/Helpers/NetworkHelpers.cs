/*
 * Reads the X-DSA headers from responses and classifies HttpRequestException failures.
 * AddStatusCode stores a status code in the exception's Data under a private key, and
 * IsPossibleProxyError reads that code back. An exception must therefore be tagged before it is
 * classified, because an untagged one counts as having had no response. IsNoInternetException
 * instead walks the chain of inner exceptions looking for socket errors.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace Intel.DSA.CrossCommonCore.Helpers
{
    public static class NetworkHelpers
    {
        public const string DSA_HASH_HEADER = "X-DSA-Hash";
        public const string DSA_VERSION_HEADER = "X-DSA-Version";

        private const string STATUS_CODE_KEY = "StatusCode";

        /// <returns>The header's first value, or null when the response has none</returns>
        public static string GetCustomResponseHeader(HttpResponseHeaders headers, string headerName)
        {
            // TryGetValues gives false for an absent header, and FirstOrDefault gives null if the
            // header has no values.
            return headers.TryGetValues(headerName, out var values) ? values.FirstOrDefault() : null;
        }

        /// <summary>
        /// Same lookup as an extension method, but any exception it throws becomes null, so a
        /// thrown lookup and an absent header look alike to the caller.
        /// </summary>
        public static string GetCustomResponseHeaderNoExceptions(this HttpResponseHeaders headers, string headerName)
        {
            try
            {
                return GetCustomResponseHeader(headers, headerName);
            }
            catch
            {
                return null;
            }
        }

        public static void AddStatusCode(this HttpRequestException exception, int statusCode)
        {
            // A later call overwrites an earlier code; the boxed int stored here is what
            // IsPossibleProxyError unboxes.
            exception.Data[STATUS_CODE_KEY] = statusCode;
        }

        /// <summary>
        /// True when the host's name cannot be resolved or the network cannot be reached.
        /// </summary>
        public static bool IsNoInternetException(HttpRequestException exception)
        {
            // Starts at the inner exception and follows the whole chain, so a SocketException at
            // any depth is found; the outer exception itself is not tested.
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                if (inner is SocketException socketException)
                {
                    // Any other socket error, such as a refused connection, does not stop the
                    // walk, and deeper inner exceptions are still checked.
                    switch (socketException.SocketErrorCode)
                    {
                        case SocketError.HostNotFound:
                        case SocketError.TryAgain:
                        case SocketError.NoData:
                        case SocketError.NetworkDown:
                        case SocketError.NetworkUnreachable:
                        case SocketError.HostUnreachable:
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True for 407 or 403, or when no response came at all, so another HttpClient may get through.
        /// </summary>
        public static bool IsPossibleProxyError(HttpRequestException exception)
        {
            if (!exception.Data.Contains(STATUS_CODE_KEY))
            {
                return true;
            }

            // The cast expects the int that AddStatusCode stored. For example, 407 or 403 gives
            // true, while 500 or 404 gives false.
            var statusCode = (int)exception.Data[STATUS_CODE_KEY];
            return statusCode == (int)HttpStatusCode.ProxyAuthenticationRequired || statusCode == (int)HttpStatusCode.Forbidden;
        }
    }
}
