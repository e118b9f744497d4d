/*
 * Downloads content over HTTP through an ordered list of HttpClients, falling back to the next
 * client when a request fails in a way that looks like a proxy problem. Every public download path
 * validates the URI, walks the list, and moves the first client that succeeds to the front so that
 * later requests try it first. Downloaded bodies must carry a hash header matching the computed
 * hash of the bytes. DownloadToFile writes bodies to disk after a path check, and
 * DownloadBinaryUsingCache combines conditional requests, DownloadCacheController and
 * PayloadUpdateController to reuse or patch cached payloads.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Intel.DSA.CommonCore.Interfaces;
using Intel.DSA.CommonCore.Controllers.Network;
using Intel.DSA.CommonCore.Models;
using Intel.DSA.CommonCore.Models.Network;
using Intel.DSA.CrossCommonCore.Models;
using DSAServiceCore.Models;
using INetworkLogging = Intel.DSA.CommonCore.Interfaces.ILogging;
using System.IO;
using Intel.DSA.CrossCommonCore.Helpers;
using Intel.DSA.CommonCore.Controllers.Computer;

#nullable enable
namespace DSAServiceCore.Controllers.Network
{
    public class DownloadController : IDisposable
    {
#region Constants
        /// <summary>
        /// Timeout in milliseconds for retrieving a response from an HTTP request
        /// </summary>
        public const int RESPONSE_TIMEOUT = 100000;
#endregion

#region Properties
        /// <summary>
        /// Setting the agent rewrites the User-Agent header on every client in the list: existing
        /// entries are cleared, then a name/version product and a comment-only entry built from the
        /// same value are added, so every request carries both.
        /// </summary>
        public UserAgent DsaUserAgent
        {
            get => _dsaUserAgent;
            set
            {
                _dsaUserAgent = value;
                foreach (HttpClientWrapper httpClientWrapper in _httpClients)
                {
                    ProductInfoHeaderValue dsaUserAgentProduct = new ProductInfoHeaderValue(DsaUserAgent.ProgramName, DsaUserAgent.ProgramVersion);
                    ProductInfoHeaderValue dsaUserAgentComment = new ProductInfoHeaderValue(DsaUserAgent.Comment);
                    httpClientWrapper.HttpClient.DefaultRequestHeaders.UserAgent.Clear();
                    httpClientWrapper.HttpClient.DefaultRequestHeaders.UserAgent.Add(dsaUserAgentProduct);
                    httpClientWrapper.HttpClient.DefaultRequestHeaders.UserAgent.Add(dsaUserAgentComment);
                }
            }
        }
#endregion

#region Member Variables
        /// <summary>
        /// Null until DsaUserAgent is set; before then the clients carry no User-Agent header from
        /// this class.
        /// </summary>
        private UserAgent? _dsaUserAgent;

        private readonly INetworkLogging _logging;
        /// <summary>
        /// Receives the request text of each GET in SaveUriContentsToFile and ReadUriAsBytes, in
        /// addition to _logging.
        /// </summary>
        private readonly INetworkLogging _networkLogging;
        /// <summary>
        /// Null when the logging-only constructor is used; every cache call goes through ?. so that
        /// downloads then run without caching.
        /// </summary>
        private readonly DownloadCacheController _downloadCache;
        /// <summary>
        /// The order is the try order for every request and is changed at runtime by
        /// MoveItemAtIndexToFront; Dispose empties it.
        /// </summary>
        private List<HttpClientWrapper> _httpClients = new List<HttpClientWrapper>();
        private readonly IFileSystemSafety _fileSystemSafety = new FileSystemSafetyController(new FileSystemController());

#endregion

#region Constructors
        /// <summary>
        /// Uses the global loggers and the given cache; InitializeSecurity runs before the clients
        /// are built.
        /// </summary>
        public DownloadController(DownloadCacheController downloadCache)
        {
            _downloadCache = downloadCache;
            _logging = Intel.DSA.CommonCore.Global.Logging;
            _networkLogging = Intel.DSA.CommonCore.Global.NetworkLogging;
            InitializeSecurity();
            InitializeHttpClients();
        }

        /// <summary>
        /// No cache is set, so DownloadBinaryUsingCache always takes its uncached branch and
        /// nothing is stored.
        /// </summary>
        public DownloadController(INetworkLogging logging, INetworkLogging networkLogging)
        {
            _logging = logging;
            _networkLogging = networkLogging;
            InitializeSecurity();
            InitializeHttpClients();
        }

#endregion

#region Internal Methods
        /// <summary>
        /// Content of a plain GET with no If-Modified-Since, so any non-2xx status throws instead
        /// of returning an empty wrapper.
        /// </summary>
        public async Task<byte[]> DownloadBinary(Uri contentUri)
        {
            DownloadWrapper download = await DownloadAsBytes(contentUri);
            return download.Content;
        }

        /// <summary>
        /// Downloads, derives a payload id from the bytes and replaces the cache entry for
        /// contentUri. NoInternetException passes through unwrapped; every other failure, including
        /// hash mismatches and cache errors, is wrapped in DownloadBinaryException with contentUri
        /// in the message.
        /// </summary>
        public async Task<byte[]> DownloadBinarySaveToCache(Uri contentUri)
        {
            try
            {
                var download = await DownloadAsBytes(contentUri);
                // Built per call with the global logger and telemetry, not with the loggers held
                // by this instance.
                PayloadUpdateController payloadUpdateController = new PayloadUpdateController(Intel.DSA.CommonCore.Global.Logging, Intel.DSA.CommonCore.Global.Telemetry);
                string payloadId = await payloadUpdateController.GetPayloadIdAsync(download.Content);
                _downloadCache?.UpdateCache(contentUri, payloadId, download.Content, download.LastModified);
                return download.Content;
            }
            catch (Exception ex) when (ex is not NoInternetException)
            {
                throw new DownloadBinaryException($"Failed to load {contentUri}", ex);
            }
        }

        /// <summary>
        /// Returns the cached bytes when the server reports no change, otherwise the new or patched
        /// payload, and keeps the cache entry in step with what is returned.
        /// </summary>
        public async Task<DownloadWrapper> DownloadBinaryUsingCache(Uri contentUri, bool useLastModified = true)
        {
            try
            {
                PayloadUpdateController payloadUpdateController = new PayloadUpdateController(Intel.DSA.CommonCore.Global.Logging, Intel.DSA.CommonCore.Global.Telemetry);
                DownloadCache? cache = _downloadCache?.GetBytes(contentUri);
                string payloadId = string.Empty;
                DownloadWrapper download;

                if (cache != null)
                {
                    // The cached payload id is appended as an extra path segment: a contentUri
                    // ending in /data/en with payload id abc requests .../data/en/abc, while an
                    // empty id leaves the URL unchanged.
                    string cachePayloadId = !string.IsNullOrEmpty(cache.PayloadId) ? "/" + cache.PayloadId : string.Empty;
                    // With useLastModified the cached LastModified is sent as If-Modified-Since,
                    // so the server may answer 304 with no body.
                    if (useLastModified == true)
                    {
                        download = await DownloadAsBytes(new Uri($"{contentUri}{cachePayloadId}"), cache.LastModified);
                    }
                    else
                    {
                        download = await DownloadAsBytes(new Uri($"{contentUri}{cachePayloadId}"));
                    }
                    
                    // On 304 the wrapper has no content of its own; the cached bytes are
                    // substituted and only the entry's last-retrieved time is refreshed.
                    if (download.Status == HttpStatusCode.NotModified)
                    {
                        _downloadCache?.UpdateCacheLastRetrieved(contentUri);
                        payloadId = cache.PayloadId;
                        download.Content = cache.Content;
                        download.FromCache = true;
                        return download;
                    }
                    else
                    {
                        // Uses the cached id, the cached bytes and the new bytes to decide which
                        // of the outcomes below applies.
                        PayloadUpdate payloadUpdate = await payloadUpdateController.GetPayloadUpdate(cache.PayloadId, download.Content, cache.Content);
                        switch (payloadUpdate.UpdateType)
                        {
                            // None and Invalid keep the cached bytes but store the server's new
                            // LastModified, so the next conditional request uses it.
                            case PayloadUpdateType.None:
                                _downloadCache?.UpdateCacheLastModifiedAndRetrieved(contentUri, download.LastModified);
                                payloadId = cache.PayloadId;
                                download.Content = cache.Content;
                                download.FromCache = true;
                                return download;
                            // Full and Patch both return the content built by the payload update
                            // and fall through to rewrite the whole cache entry with its new
                            // payload id.
                            case PayloadUpdateType.Full:
                            case PayloadUpdateType.Patch:
                                payloadId = payloadUpdate.PayloadId;
                                download.Content = payloadUpdate.Content;
                                break;
                            case PayloadUpdateType.Invalid:
                                _downloadCache?.UpdateCacheLastModifiedAndRetrieved(contentUri, download.LastModified);
                                payloadId = cache.PayloadId;
                                download.Content = cache.Content;
                                download.FromCache = true;
                                return download;
                            // Error returns the cached bytes and leaves the cache entry, including
                            // its timestamps, untouched.
                            case PayloadUpdateType.Error:
                                payloadId = cache.PayloadId;
                                download.Content = cache.Content;
                                download.FromCache = true;
                                return download;
                            // Any other value falls through with the raw downloaded bytes, and an
                            // empty payload id is written to the cache.
                            default:
                                break;
                        }
                    }
                }
                else
                {
                    // No cached entry: a plain GET whose payload id is computed from the
                    // downloaded bytes.
                    download = await DownloadAsBytes(contentUri);
                    payloadId = await payloadUpdateController.GetPayloadIdAsync(download.Content);
                }

                _downloadCache?.UpdateCache(contentUri, payloadId, download.Content, download.LastModified);
                return download;
            }
            catch (Exception ex) when (ex is not NoInternetException)
            {
                throw new DownloadBinaryException($"Failed to load {contentUri}", ex);
            }
        }

        /// <summary>
        /// Returns the computed hash of the saved bytes. A no-internet error stops at once with
        /// NoInternetException, and a 403 recorded in the exception data stops with
        /// NetworkRequestForbiddenException. Other proxy-like HttpRequestExceptions are logged
        /// while the next client is tried. Hash, path-safety and other non-HTTP exceptions are
        /// rethrown from the first client without trying the rest.
        /// </summary>
        public async Task<string> DownloadToFile(Uri uri, string filename)
        {
            if (!SecurityController.ValidateUri(uri))
            {
                throw new Exception($"Invalid URL: {uri}");
            }

            // Holds the last proxy-like failure so that, once every client has failed, it can be
            // rethrown with its original stack trace.
            ExceptionDispatchInfo? exceptionDispatchInfo = null;
            for (int i = 0; i < _httpClients.Count; i++)
            {
                try
                {
                    var computedHash = await SaveUriContentsToFile(_httpClients[i].HttpClient, uri, filename);
                    if (i > 0)
                    {
                        MoveItemAtIndexToFront(_httpClients, i);
                    }

                    return computedHash;
                }
                catch (HttpRequestException e) when (NetworkHelpers.IsNoInternetException(e))
                {
                    throw new NoInternetException(uri.ToString(), e.InnerException);
                }
                catch (HttpRequestException e) when (NetworkHelpers.IsPossibleProxyError(e))
                {
                    // If we find that the client was forbidden to perform the request, throw to fail.
                    if (e.Data.Contains("StatusCode") && (int)e.Data["StatusCode"]! == (int)HttpStatusCode.Forbidden)
                    {
                        // Reached only for 403. The request helpers add the StatusCode entry to
                        // the exception data after EnsureSuccessStatusCode fails, so failures that
                        // happen before any response never carry it.
                        throw new NetworkRequestForbiddenException("", e);
                    }

                    _logging.TraceError(
                        $"Failed to get a valid response from {uri} with {_httpClients[i].Description}. Trying next HttpClient.",
                        e,
                        GetType(), nameof(DownloadToFile));
                    // The HttpClient probably could not connect through the proxy, try next HttpClient
                    exceptionDispatchInfo = ExceptionDispatchInfo.Capture(e);
                }
                catch (Exception e)
                {
                    _logging.TraceError(e, GetType(), nameof(DownloadToFile));
                    throw;
                }
            }

            // Reached only when every client failed with a proxy-like error; the last such error
            // is rethrown unchanged.
            _logging.TraceError(
                $"All HttpClients failed to get a valid response from {uri}",
                GetType(), nameof(DownloadToFile));

            // The HttpClients failed to connect to the supplied URI
            exceptionDispatchInfo!.Throw();
            return null;
        }

        /// <summary>
        /// Exception-returns an HttpResponseHeaders for the queried URL
        /// </summary>
        /// <param name="uri">The URI to be accessed</param>
        /// <returns>An HttpResponseHeaders containing a valid response to the HEAD query</returns>
        public async Task<HttpResponseHeaders> GetHeadResponseHeaders(Uri uri)
        {
            if (!SecurityController.ValidateUri(uri))
            {
                throw new Exception($"Invalid URL: {uri}");
            }
            ExceptionDispatchInfo? exceptionDispatchInfo = null;
            // Uses the same client fallback and error mapping as DownloadToFile, with a HEAD
            // request.
            for (int i = 0; i < _httpClients.Count; i++)
            {
                try
                {
                    var httpResponseHeader = await GetHeadersInternal(_httpClients[i].HttpClient, uri);
                    if (i > 0)
                    {
                        MoveItemAtIndexToFront(_httpClients, i);
                    }

                    return httpResponseHeader;
                }
                catch (HttpRequestException e) when (NetworkHelpers.IsNoInternetException(e))
                {
                    throw new NoInternetException(uri.ToString(), e.InnerException);
                }
                catch (HttpRequestException e) when (NetworkHelpers.IsPossibleProxyError(e))
                {
                    // If we find that the client was forbidden to perform the request, throw to fail.
                    if (e.Data.Contains("StatusCode") && (int)e.Data["StatusCode"]! == (int)HttpStatusCode.Forbidden)
                    {
                        throw new NetworkRequestForbiddenException("", e);
                    }

                    _logging.TraceError(
                        $"Failed to get a valid response from {uri} with {_httpClients[i].Description}. Trying next HttpClient.",
                        e,
                        GetType(), nameof(GetHeadResponseHeaders));
                    // The HttpClient probably could not connect through the proxy, try next HttpClient
                    exceptionDispatchInfo = ExceptionDispatchInfo.Capture(e);
                }
                catch (Exception e)
                {
                    _logging.TraceError(e, GetType(), nameof(GetHeadResponseHeaders));
                    throw;
                }
            }

            _logging.TraceError(
                $"All HttpClients failed to get a valid response from {uri}",
                GetType(), nameof(GetHeadResponseHeaders));

            // The HttpClients failed to connect to the supplied URI
            exceptionDispatchInfo!.Throw();
            return null;
        }

        /// <summary>
        /// Fetches only headers via HEAD and returns the hash header value, so the hash is read
        /// without downloading the body.
        /// </summary>
        public async Task<string> GetDsaHashViaHead(Uri uri)
        {
            var headers = await GetHeadResponseHeaders(uri);
            return NetworkHelpers.GetCustomResponseHeader(headers, NetworkHelpers.DSA_HASH_HEADER);
        }
#endregion

#region IDisposable
        /// <summary>
        /// Each client is disposed in its own try, so a failure is logged without skipping the
        /// rest; clearing the list leaves no client for later requests.
        /// </summary>
        public void Dispose()
        {
            foreach (var httpClientWrapper in _httpClients)
            {
                try
                {
                    httpClientWrapper.HttpClient.Dispose();
                }
                catch (Exception ex)
                {
                    _logging.TraceError(ex, GetType(), nameof(Dispose));
                }
            }

            _httpClients.Clear();
        }
#endregion

#region Private Methods
        /// <summary>
        /// Shared by all byte downloads. Unlike DownloadToFile it throws InvalidUriException for a
        /// rejected URI, and it forwards lastModified so that each client sends the same
        /// If-Modified-Since.
        /// </summary>
        private async Task<DownloadWrapper> DownloadAsBytes(Uri uri, DateTimeOffset? lastModified = null)
        {
            if (!SecurityController.ValidateUri(uri))
            {
                throw new InvalidUriException(uri.ToString());
            }

            ExceptionDispatchInfo? exceptionDispatchInfo = null;
            for (int i = 0; i < _httpClients.Count; i++)
            {
                try
                {
                    var downloadedContent = await ReadUriAsBytes(_httpClients[i].HttpClient, uri, lastModified);
                    if (i > 0)
                    {
                        MoveItemAtIndexToFront(_httpClients, i);
                    }

                    return downloadedContent;
                }
                catch (HttpRequestException e) when (NetworkHelpers.IsNoInternetException(e))
                {
                    throw new NoInternetException(uri.ToString(), e.InnerException);
                }
                catch (HttpRequestException e) when (NetworkHelpers.IsPossibleProxyError(e))
                {
                    // If we find that the client was forbidden to perform the request, throw to fail.
                    if (e.Data.Contains("StatusCode") && (int)e.Data["StatusCode"]! == (int)HttpStatusCode.Forbidden)
                    {
                        throw new NetworkRequestForbiddenException("", e);
                    }

                    _logging.TraceError(
                        $"Failed to get a valid response from {uri} with {_httpClients[i].Description}. Trying next HttpClient.",
                        e,
                        GetType(), nameof(DownloadAsBytes));
                    // The HttpClient probably could not connect through the proxy, try next HttpClient
                    exceptionDispatchInfo = ExceptionDispatchInfo.Capture(e);
                }
                catch (Exception e)
                {
                    _logging.TraceError(e, GetType(), nameof(DownloadAsBytes));
                    throw;
                }
            }

            _logging.TraceError(
                $"All HttpClients failed to get a valid response from {uri}",
                GetType(), nameof(DownloadAsBytes));

            // The HttpClients failed to connect to the supplied URI
            exceptionDispatchInfo!.Throw();
            return null;
        }

        /// <summary>
        /// ServicePointManager settings are static and process-wide, so each constructor call
        /// reassigns them for the whole process; SecurityProtocol is limited to TLS 1.2.
        /// </summary>
        private void InitializeSecurity()
        {
            // Override the cert validation check to use our own check to accommodate the proxy setup where they substitute
            // the cert for MITM decryption
            ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// The call order sets the initial try order: dynamic proxy without server credentials,
        /// dynamic proxy with the default network credentials, then a handler with default proxy
        /// settings. A client whose creation throws is logged and left out, so the list can hold
        /// fewer than three.
        /// </summary>
        private void InitializeHttpClients()
        {
            CreateAndAddDynamicHttpClient(null, "DynamicNoCredentials");
            CreateAndAddDynamicHttpClient(CredentialCache.DefaultNetworkCredentials, "DynamicDefaultCredentials");
            CreateAndAddHttpClient();
        }

        private void CreateAndAddDynamicHttpClient(ICredentials? credentials, string description)
        {
            try
            {
                // The proxy always authenticates with the default credentials; the credentials
                // parameter only sets the handler's credentials for the target server.
                IWebProxy proxy = new DynamicProxy()
                {
                    Credentials = CredentialCache.DefaultCredentials
                };
                // Responses compressed with gzip or deflate are decompressed transparently, so the
                // hash checks see the decompressed bytes.
                HttpClientHandler httpClientHandler = new HttpClientHandler()
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    Proxy = proxy,
                    UseProxy = true,
                };
                if (credentials != null)
                {
                    httpClientHandler.Credentials = credentials;
                }

                // Timeout is RESPONSE_TIMEOUT, 100000 ms, which is 100 seconds per request.
                HttpClientWrapper httpClientWrapper = new HttpClientWrapper()
                {
                    HttpClient = new HttpClient(httpClientHandler)
                    {
                        Timeout = TimeSpan.FromMilliseconds(RESPONSE_TIMEOUT)
                    },
                    Description = description
                };
                _httpClients.Add(httpClientWrapper);
            }
            catch (Exception e)
            {
                _logging.TraceError(e, GetType(), nameof(CreateAndAddDynamicHttpClient));
            }
        }

        private void CreateAndAddHttpClient()
        {
            try
            {
                // No proxy settings are given here, so this client uses the handler's defaults.
                HttpClientHandler httpClientHandler = new HttpClientHandler()
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                };

                HttpClientWrapper httpClientWrapper = new HttpClientWrapper()
                {
                    HttpClient = new HttpClient(httpClientHandler)
                    {
                        Timeout = TimeSpan.FromMilliseconds(RESPONSE_TIMEOUT)
                    },
                    Description = "Standard"
                };
                _httpClients.Add(httpClientWrapper);
            }
            catch (Exception e)
            {
                _logging.TraceError(e, GetType(), nameof(CreateAndAddHttpClient));
            }
        }

        /// <summary>
        /// SendAsync failures such as connection errors occur before the try block, so they reach
        /// the caller without a status code in the exception data and without these log lines.
        /// </summary>
        private async Task<HttpResponseHeaders> GetHeadersInternal(HttpClient httpClient, Uri uri)
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, uri);
            using HttpResponseMessage response = await httpClient.SendAsync(request);
            // The log text is built before the status check so that the finally block can log it
            // whether or not the request succeeded.
            string requestLogMessage = GetRequestLogMessage(uri, request);
            string responseLogMessage = GetResponseLogMessage(uri, response);
            string responseLogData = GetResponseLogData(response);
            try
            {
                response.EnsureSuccessStatusCode();
                return response.Headers;
            }
            catch (HttpRequestException e)
            {
                // Records the HTTP status in the exception's data, where the callers' fallback
                // loops look for 403.
                e.AddStatusCode((int)response.StatusCode);
                throw;
            }
            finally
            {
                _logging.TraceInformation(requestLogMessage, GetType(), nameof(GetHeadersInternal));
                _logging.TraceInformation(responseLogMessage, GetType(), nameof(GetHeadersInternal));
                _logging.TraceInformation(responseLogMessage, responseLogData, GetType(), nameof(GetHeadersInternal));
            }
        }

        /// <summary>
        /// Returns the hash only after the header check, the body hash check, a path-safety check
        /// and the write all succeed. Each check throws its own exception type rather than
        /// HttpRequestException, so the caller's fallback loop does not retry it on another client.
        /// </summary>
        private async Task<string> SaveUriContentsToFile(HttpClient httpClient, Uri uri, string filename)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            string requestLogMessage = GetRequestLogMessage(uri, request);
            string responseLogMessage = GetResponseLogMessage(uri, response);
            string responseLogData = GetResponseLogData(response);
            
            try
            {
                // SendAsync used ResponseHeadersRead, so the status and the hash header are
                // checked before the body is read by ReadAsByteArrayAsync.
                response.EnsureSuccessStatusCode();
                
                // Read to memory to avoid problems with long-path file names (fixed in .NET 5)
                
                // verify content verification header
                var expectedHash = NetworkHelpers.GetCustomResponseHeader(response.Headers, NetworkHelpers.DSA_HASH_HEADER);
                // A missing header and a present but blank header are reported as different
                // exceptions.
                if (expectedHash == null)
                {
                    throw new NoHashException($"{uri} response doesn't have {NetworkHelpers.DSA_HASH_HEADER} header");
                }

                if (string.IsNullOrWhiteSpace(expectedHash))
                {
                    throw new EmptyHashException($"{uri} response {NetworkHelpers.DSA_HASH_HEADER} header value is blank");
                }

                var content = await response.Content.ReadAsByteArrayAsync();

                var contentHash = SecurityController.CalculateDsaHash(content);

                // On a mismatch any file already at filename is deleted, with delete errors
                // ignored, and nothing is written.
                if (contentHash != expectedHash)
                {
                    // delete corrupted file <filename>
                    try
                    {
                        _fileSystemSafety.SafeFileDelete(filename);
                    }
                    catch { }
                    throw new WrongDownloadHashException(
                        $"{uri} response {NetworkHelpers.DSA_HASH_HEADER} header value does not match file hash");
                }

                // verify target file path
                var checkResult = _fileSystemSafety.IsFileSafe(filename, false);
                // The path is vetted only after the content passes its hash check, and only
                // PathSafetyEnum.SafeFile allows the write.
                if (checkResult != Intel.DSA.CommonCore.Enums.PathSafetyEnum.SafeFile)
                {
                    throw new Intel.DSA.CommonCore.Models.Exceptions.FileNotSafeException($"{filename} is not safe {checkResult}");
                }

                // WriteAllBytes creates or overwrites the file with the whole body in one call.
                File.WriteAllBytes(filename, content);

                return contentHash;
            }
            catch (HttpRequestException e)
            {
                e.AddStatusCode((int)response.StatusCode);
                throw;
            }
            finally
            {
                // The request text goes to both logs; the status and the response headers go only
                // to _logging.
                _networkLogging.TraceInformation(requestLogMessage, GetType(), nameof(SaveUriContentsToFile));
                _logging.TraceInformation(requestLogMessage, GetType(), nameof(SaveUriContentsToFile));
                _logging.TraceInformation(responseLogMessage, responseLogData, GetType(), nameof(SaveUriContentsToFile));
            }
        }

        /// <summary>
        /// Returns a wrapper whose Status is always set; Content and LastModified are filled only
        /// for responses other than 304.
        /// </summary>
        private async Task<DownloadWrapper> ReadUriAsBytes(HttpClient httpClient, Uri uri, DateTimeOffset? lastModified)
        {
            DownloadWrapper downloadWrapper = new DownloadWrapper();
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // A null lastModified sets no If-Modified-Since header, which makes the status rule
            // below strict.
            request.Headers.IfModifiedSince = lastModified;
            using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
            string requestLogMessage = GetRequestLogMessage(uri, request);
            string responseLogMessage = GetResponseLogMessage(uri, response);
            string responseLogData = GetResponseLogData(response);
            try
            {
                // Without If-Modified-Since any non-2xx status throws; with it, 304 is also
                // accepted. For example, a cached date answered with 304 returns a wrapper with
                // Status NotModified and no Content.
                if (request.Headers.IfModifiedSince == null)
                {
                    response.EnsureSuccessStatusCode();
                }
                else
                {
                    if (response.StatusCode != HttpStatusCode.NotModified)
                    {
                        response.EnsureSuccessStatusCode();
                    }
                }

                // Only a response with a body is hash-checked; a 304 carries no body to verify.
                if (response.StatusCode != HttpStatusCode.NotModified)
                {
                    // verify content verification header
                    var expectedHash = NetworkHelpers.GetCustomResponseHeader(response.Headers, NetworkHelpers.DSA_HASH_HEADER);
                    if (expectedHash == null)
                    {
                        throw new NoHashException($"{uri} response doesn't have {NetworkHelpers.DSA_HASH_HEADER} header");
                    }

                    if (string.IsNullOrWhiteSpace(expectedHash))
                    {
                        throw new EmptyHashException($"{uri} response {NetworkHelpers.DSA_HASH_HEADER} header value is blank");
                    }

                    var content = await response.Content.ReadAsByteArrayAsync();
                    var contentHash = SecurityController.CalculateDsaHash(content);
                    // Unlike SaveUriContentsToFile, a mismatch here touches no file and only
                    // throws.
                    if (contentHash != expectedHash)
                    {
                        throw new WrongDownloadHashException(
                            $"{uri} response {NetworkHelpers.DSA_HASH_HEADER} header value does not match file hash");
                    }

                    downloadWrapper.Content = content;
                    // When the server sends no Last-Modified, the local current time is used
                    // instead, and the callers pass it to the cache as the entry's LastModified.
                    downloadWrapper.LastModified = response.Content.Headers?.LastModified ?? DateTimeOffset.Now;
                }
                else
                {
                    _logging.TraceInformation($"{uri} not modified since last request",
                        GetType(), nameof(ReadUriAsBytes));
                }
                downloadWrapper.Status = response.StatusCode;
                return downloadWrapper;
            }
            catch (HttpRequestException e)
            {
                e.AddStatusCode((int)response.StatusCode);
                throw;
            }
            finally
            {
                _networkLogging.TraceInformation(requestLogMessage, GetType(), nameof(ReadUriAsBytes));
                _logging.TraceInformation(requestLogMessage, GetType(), nameof(ReadUriAsBytes));
                _logging.TraceInformation(responseLogMessage, responseLogData, GetType(), nameof(ReadUriAsBytes));
            }
        }

        /// <summary>
        /// Accepts the certificate when no SSL policy errors are reported; otherwise it logs the
        /// failure with a host taken from sender when sender is a string or an HttpWebRequest.
        /// </summary>
        private bool RemoteServerCertificateValidationCallback(object? sender, System.Security.Cryptography.X509Certificates.X509Certificate? certificate,
            System.Security.Cryptography.X509Certificates.X509Chain? chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            bool result = false;
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                result = true;
            }

            if (!result)
            {
                string uri = string.Empty;
                if (sender is string sendingUri)
                {
                    uri = sendingUri;
                }
                else if (sender is HttpWebRequest request)
                {
                    uri = request.RequestUri.Host;
                }

                _logging.TraceError($"Server certificate validation failed ({sslPolicyErrors}) for {uri}", typeof(DownloadController), nameof(RemoteServerCertificateValidationCallback));
                ISettingsRead settingsReadController = new SettingsReadController();
                var environment = settingsReadController.GetSourceEnvironment();
                if (environment == Intel.DSA.CommonCore.Enums.SourceEnvironment.Dev)
                {
                    // Temporarily hard-code MITM for our proxy in dev
                    return true;
                }
            }

            return result;
        }

        private static string GetRequestLogMessage(Uri uri, HttpRequestMessage request)
        {
            return $"Request - Url: {uri};UserAgent: {request.Headers.UserAgent};Verb: {request.Method}";
        }

        private static string GetResponseLogMessage(Uri uri, HttpResponseMessage response)
        {
            return $"Response - Url: {uri};Last-Modified: {response.Content?.Headers?.LastModified};X-DSA-Hash: {response.Headers.GetCustomResponseHeaderNoExceptions(NetworkHelpers.DSA_HASH_HEADER)};X-DSA-Version: {response.Headers.GetCustomResponseHeaderNoExceptions(NetworkHelpers.DSA_VERSION_HEADER)}";
        }

        /// <summary>
        /// Only the numeric status, so 304 gives "304".
        /// </summary>
        private static string GetResponseLogData(HttpResponseMessage response)
        {
            return ((int)response.StatusCode).ToString();
        }
#endregion

#region Private Static Methods
        /// <summary>
        /// Keeps the relative order of the other items: [A, B, C] with index 2 becomes [C, A, B],
        /// so the last successful client is tried first next time.
        /// </summary>
        private static void MoveItemAtIndexToFront<T>(List<T> list, int index)
        {
            T item = list[index];
            list.RemoveAt(index);
            list.Insert(0, item);
        }
#endregion
        /// <summary>
        /// Pairs a client with the label used in the fallback log messages.
        /// </summary>
        private class HttpClientWrapper
        {
            public HttpClient HttpClient { get; set; }
            public string Description { get; set; }
        }
    }
}
