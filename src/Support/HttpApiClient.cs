/*
 * Wraps one HttpClient in blocking GET, PUT, PATCH, POST and DELETE helpers that resolve URLs
 * against a base set by Link, bound each attempt with a timeout and keep the last reply in
 * Response. Each verb method builds its content and calls SendRequest, which runs ResolveUri and
 * then waits on SendAsync. It then stores the reply, reads and logs the body and, in the typed
 * variants, deserializes it only on status 200. Failures go to HandleNetworkError, which decides
 * whether the loop tries again and may put a local 408 or 502 message in Response so callers can
 * still check a status. The client is either built here, owned and disposed by this object, or
 * handed in through Link and left to its owner. Cookies, default headers and relative URLs all act
 * on whichever client and base are current, so Link must succeed before relative URLs or cookies
 * work.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    public class HttpApiClient : IDisposable
    {
        /// <summary>
        /// Starting value of TimeOut, and the limit SendRequest uses whenever TimeOut is zero or
        /// negative.
        /// </summary>
        private const int _defaultSeconds = 30;
        private int _seconds = _defaultSeconds;

        /// <summary>
        /// Only trailing line feeds and carriage returns are trimmed from bodies. Trailing spaces
        /// or tabs are kept, and the start of the text is never touched.
        /// </summary>
        private readonly char[] _trailingNewlines = new char[] { '\n', '\r' };
        /// <summary>
        /// Used only when reading replies. With NullValueHandling.Ignore, a JSON null leaves the
        /// target member at whatever the type's constructor set. Outgoing bodies use Newtonsoft
        /// defaults, so nulls are still written there.
        /// </summary>
        private readonly JsonSerializerSettings _defaultSetting = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// Optional callbacks. Every call site uses ?.Invoke, so leaving one null just silences
        /// that event. onConsole receives log text that includes request bodies, response bodies,
        /// cookie values and the Basic username.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// onTimeout fires from HandleNetworkError on every timed-out attempt, including ones that
        /// will be retried. onInvalidUri fires only when Link cannot parse the base URL.
        /// </summary>
        public Action onTimeout;
        public Action onInvalidConnection;
        public Action onInvalidUri;
        public string BaseURL { get; set; }
        /// <summary>
        /// Last reply seen by any request method, replaced on each successful send. After a
        /// timeout, cancellation or connection failure it may be a locally built message with no
        /// RequestMessage rather than a server reply.
        /// </summary>
        public HttpResponseMessage Response { get; set; }
        /// <summary>
        /// When true, the string helpers strip the two-character sequences backslash-r and
        /// backslash-n from the text they return or log; real carriage-return and line-feed
        /// characters inside the text are left alone.
        /// </summary>
        public bool RemoveCRLF { get; set; }
        /// <summary>
        /// Seconds allowed per attempt. SendRequest reads it on every call, so a change applies to
        /// the next request without rebuilding the client.
        /// </summary>
        public int TimeOut
        {
            get { return _seconds; }
            set { _seconds = value; }
        }

        /// <summary>
        /// Builds and owns a client at once, so the header methods have an httpClient to work on
        /// even before Link. With useCookies true, that client carries its own CookieContainer.
        /// </summary>
        public HttpApiClient(bool useCookies = false)
        {
            cookiesEnabled = useCookies;
            buildClient();
        }

        /// <summary>
        /// Fixed at construction; every cookie method checks it first and does nothing when it is
        /// false.
        /// </summary>
        private bool cookiesEnabled;
        /// <summary>
        /// The container that AddCookie, GetCookies and ClearCookies work with; it is only created
        /// when cookies are enabled.
        /// </summary>
        private CookieContainer cookieContainer;
        /// <summary>
        /// Set only after a successful parse in Link. It is the base for relative URLs and the
        /// default cookie scope.
        /// </summary>
        private Uri baseUri;
        private HttpClient httpClient;
        private HttpClientHandler httpHandler;
        /// <summary>
        /// Decides whether this object may dispose httpClient: true for clients made in
        /// buildClient, false after Link adopts a caller's client.
        /// </summary>
        private bool ownsHttpClient;

        /// <summary>
        /// Installed on handlers built here. It accepts a server certificate only when the platform
        /// reported no SSL policy errors, so chain, name or missing-certificate problems all reject
        /// the connection.
        /// </summary>
        private static bool NoRevocationCertificate(HttpRequestMessage message, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Same acceptance rule as above, in the older ServicePointManager delegate shape; Link
        /// assigns it for the whole process.
        /// </summary>
        private static bool LegacySslValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Creates an HttpClient with GZip decompression and a certificate validation callback.
        /// </summary>
        public static HttpClient establishClient()
        {
            // The returned client is not tracked by this class, has no cookie container and keeps
            // HttpClient's own default timeout. Passed to Link, it stays owned by the caller.
            var handler = new HttpClientHandler();
            handler.AutomaticDecompression = DecompressionMethods.GZip;
            handler.ServerCertificateCustomValidationCallback = NoRevocationCertificate;
            return new HttpClient(handler);
        }

        private void buildClient()
        {
            // A fresh handler on every call means a fresh cookie store, which is how ClearCookies
            // drops cookies for an owned client.
            HttpClientHandler handler = new HttpClientHandler();
            handler.AutomaticDecompression = DecompressionMethods.GZip;
            handler.ServerCertificateCustomValidationCallback = NoRevocationCertificate;

            //----------------------------------
            // Setup Cookies
            if (cookiesEnabled)
            {
                cookieContainer = new CookieContainer();
                handler.CookieContainer = cookieContainer;
                handler.UseCookies = true;
            }
            //----------------------------------

            HttpClient newClient = new HttpClient(handler);
            // With HttpClient's own limit disabled, the CancellationTokenSource in SendRequest is
            // the only time bound, so TimeOut changes apply without rebuilding the client.
            newClient.Timeout = Timeout.InfiniteTimeSpan; // using timeout
            
            #region Add default header(s) as set on previous HttpClient (if exists)
            //-----------------------------------
            HttpClient oldClient = ownsHttpClient ? httpClient : null;
            // Only a client this object built counts as the previous one. On the constructor's
            // call ownsHttpClient is still false, so nothing is copied. Copying default headers
            // keeps Accept and Authorization across a cookie reset.
            if (oldClient != null)
            {
                foreach (var header in oldClient.DefaultRequestHeaders)
                {
                    // TryAddWithoutValidation copies values as stored, so headers that were added
                    // unvalidated survive the copy.
                    newClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            //--------------------------------- 
            #endregion

            httpHandler = handler;
            // The new client is stored before the old one is disposed, so httpClient never refers
            // to a disposed instance. Errors from disposing the old client are swallowed because
            // the replacement is already in place.
            httpClient = newClient;
            ownsHttpClient = true;

            try
            {
                oldClient?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Disposes only a client this object built, so a client passed to Link stays usable by its
        /// owner. Response and the cookie container are not disposed here.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Dispose");
            if (ownsHttpClient)
            {
                httpClient?.Dispose();
            }
        }
        //------------------------------------------------

        #region Link / Set Base Url
        // -----------------------------------------------------------
        /// Links an existing HttpClient and base URL.
        /// The client is expected to be constructed with its desired handler/cookie configuration.
        public bool Link(HttpClient client, string baseUrl, int seconds = 0, string mediaType = "application/json")
        {
            if (client == null)
            {
                onException?.Invoke("Link", new ArgumentNullException("client"));
                return false;
            }

            // Linking the same instance again skips the swap and only updates base URL, timeout
            // and Accept header. A different client replaces the current one, and an owned one is
            // disposed first.
            if (!ReferenceEquals(client, httpClient))
            {
                if (ownsHttpClient)
                {
                    try { httpClient?.Dispose(); } catch { }
                }

                httpClient = client;
                // The adopted client's handler cannot be reached through HttpClient, so
                // httpHandler is cleared. cookieContainer still refers to the container built for
                // the replaced client.
                httpHandler = null;
                ownsHttpClient = false;

                if (cookiesEnabled)
                {
                    onConsole?.Invoke("Cookies require a CookieContainer on the provided HttpClientHandler.");
                }
            }

            // The string overload then sets the Accept header on the adopted client's default
            // headers, which changes the caller's instance.
            return Link(baseUrl, seconds, mediaType);
        }

        public bool Link(string baseUrl, int seconds = 0, string mediaType = "application/json")
        {
            try
            {
                // Parsing happens before any field changes, so a malformed URL leaves BaseURL and
                // baseUri as they were. A null string raises ArgumentNullException, which lands in
                // the general catch and onException, not onInvalidUri.
                Uri tempUri = new Uri(baseUrl);

                BaseURL = baseUrl;
                baseUri = tempUri;

                // Zero or negative seconds keep the current TimeOut, so Link(url) alone does not
                // reset a timeout set earlier.
                if (seconds > 0)
                {
                    TimeOut = seconds;
                }

                onConsole?.Invoke(string.Format("BaseURL: {0} ({1} secs)", baseUrl, TimeOut));

                // Replaces any Accept values already present. A malformed media type throws here,
                // after BaseURL and baseUri were updated, so Link returns false while the new base
                // is already in effect.
                AddAcceptHeader(string.IsNullOrEmpty(mediaType) ? "application/json" : mediaType);

                // These ServicePointManager settings are static and apply to the whole process,
                // not just this instance. They are set again on every successful Link.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
                ServicePointManager.ServerCertificateValidationCallback = LegacySslValidation;
                return true;
            }
            catch (UriFormatException) { onInvalidUri?.Invoke(); }
            catch (Exception e) { onException?.Invoke("Link", e); }
            return false;
        }
        #endregion

        /// <summary>
        /// Absolute http or https URLs are used unchanged. Anything else, including an absolute URI
        /// with another scheme such as file, is joined to baseUri by standard relative resolution.
        /// With a base path ending "/api/", "items" gives "/api/items"; with "/api" it gives
        /// "/items", so the trailing slash matters.
        /// </summary>
        private Uri ResolveUri(string url)
        {
            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute))
            {
                if (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
                {
                    return absolute;
                }
            }

            if (baseUri == null)
            {
                throw new InvalidOperationException("HttpClient not configured: Link() was not called before sending a relative URL.");
            }

            // A null url resolves to baseUri itself.
            return new Uri(baseUri, url ?? string.Empty);
        }

        /// <summary>
        /// Blocks the calling thread until the reply and its buffered body arrive or the timeout
        /// fires. Extra headers go on the request where allowed. Names the request rejects, such as
        /// Content-Type, are tried on the content instead, and are dropped silently when there is
        /// no content.
        /// </summary>
        private HttpResponseMessage SendRequest(HttpMethod method, string url, HttpContent content, Dictionary<string, string> headers)
        {
            var request = new HttpRequestMessage(method, ResolveUri(url)) { Content = content };
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }

            // Example: TimeOut 0 or -5 gives a 30 second limit; TimeOut 10 gives 10.
            int requestTimeout = TimeOut > 0 ? TimeOut : _defaultSeconds;

            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(requestTimeout)))
            {
                try
                {
                    // Any exception raised after the token fired becomes a TimeoutException naming
                    // the limit, so HandleNetworkError sees a timeout however the cancellation
                    // surfaced. Exceptions raised before that propagate unchanged.
                    return httpClient.SendAsync(request, cts.Token).GetAwaiter().GetResult();
                }
                catch (Exception) when (cts.IsCancellationRequested)
                {
                    throw new TimeoutException(string.Format("SOLNOTEC::HttpClient request timed out after {0} seconds", requestTimeout));
                }
            }
        }
        #region Cookies

        //--------------------------------------
        /// <summary>
        /// Clear all cookies - Only works if cookies are enabled
        /// </summary>
        public void ClearCookies()
        {
            // With cookies disabled this is a silent no-op.
            if (!cookiesEnabled) return;

            onConsole?.Invoke("ClearCookies");
            try
            {
                // An owned client is rebuilt whole, because HttpClientHandler settings cannot
                // change once it has sent a request; buildClient carries the default headers over.
                // For a linked client only the container used by AddCookie and GetCookies is
                // replaced.
                if (ownsHttpClient)
                {
                    // Rebuild the client with a fresh cookie container
                    buildClient();
                }
                else
                {
                    cookieContainer = new CookieContainer();
                }
            }
            catch (Exception ex) { onException?.Invoke("ClearCookies", ex); }
        }

        /// <summary>
        /// Add List of cookies to the cookie container - Only works if cookies are enabled
        /// </summary>
        /// <param name="cookies"></param>
        public void AddCookies(List<KeyValuePair<string, string>> cookies)
        {
            // A null list is ignored. Each pair goes through AddCookie, so its checks and error
            // reporting apply per entry, and one bad cookie does not stop the rest.
            if (!cookiesEnabled || cookies == null) return;
            foreach (var cookie in cookies)
                AddCookie(cookie.Key, cookie.Value);
        }

        /// <summary>
        /// Add Cookie to the cookie container - Only works if cookies are enabled
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void AddCookie(string name, string value)
        {
            // Every precondition fails silently: cookies disabled, an empty name, no container, or
            // no base URL from Link.
            if (!cookiesEnabled) return;
            if (String.IsNullOrEmpty(name)) return;
            if (cookieContainer == null) return;

            try
            {
                Uri uri = baseUri;
                if (uri == null)
                {
                    return;
                }

                // The cookie is scoped to the root path of the base URL's host, and Secure follows
                // the base scheme: true under https, false under http. CookieContainer.Add throws
                // on invalid names or values, and that is reported to onException.
                Cookie cookie = new Cookie(name, value, "/");
                cookie.Secure = uri.Scheme == Uri.UriSchemeHttps;
                cookie.HttpOnly = true;
                cookieContainer.Add(uri, cookie);

                onConsole?.Invoke("SetCookie: " + cookie.Name + ": " + cookie.Value);
            }
            catch (Exception e) { onException?.Invoke("AddCookie", e); }
        }

        /// <summary>
        /// Return cookies from out container related to the response base address
        /// </summary>
        /// <returns></returns>
        public CookieCollection GetCookies()
        {
            // Scope comes from the URI of the last request when Response carries one, else from
            // baseUri. A synthetic timeout Response has no RequestMessage and falls back to the
            // base. Returns an empty collection, never null, when nothing applies.
            if (!cookiesEnabled || cookieContainer == null)
            {
                return new CookieCollection();
            }

            Uri uri = null;
            if (Response != null && Response.RequestMessage != null)
            {
                uri = Response.RequestMessage.RequestUri;
            }

            if (uri == null)
            {
                uri = baseUri;
            }

            if (uri == null)
            {
                return new CookieCollection();
            }

            return cookieContainer.GetCookies(uri);
        }

        /// <summary>
        /// Get the first cookie by name from the Set-Cookie header
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public KeyValuePair<string, string> GetCookie(string name)
        {
            // Looks first at the raw Set-Cookie headers of the last Response and returns the first
            // match, then falls back to the container. A miss returns the requested name with a
            // null value, so callers should test Value, not Key.
            if (String.IsNullOrEmpty(name))
            {
                return new KeyValuePair<string, string>(name, null);
            }

            if (Response != null)
            {
                IEnumerable<string> header;
                if (Response.Headers.TryGetValues("Set-Cookie", out header) && header != null)
                {
                    foreach (string cookie in header)
                    {
                        // Example: name "sid" matches "SID=abc; Path=/" and yields ("SID", "abc");
                        // the key keeps the header's casing.
                        if (cookie.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                        {
                            KeyValuePair<string, string> splitCookie = SplitCookie(cookie);
                            onConsole?.Invoke("GetCookie (SetCookie): " + splitCookie.Key + "=" + splitCookie.Value + ";");
                            return splitCookie;
                        }
                    }
                }
            }

            // fallback to the cookie container
            if (cookiesEnabled && cookieContainer != null)
            {
                // The container path also finds cookies that this reply did not set, such as ones
                // added with AddCookie or set by earlier replies.
                foreach (Cookie cookie in GetCookies())
                {
                    if (cookie.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        onConsole?.Invoke("GetCookie (Container): " + cookie.Name + "=" + cookie.Value + ";");
                        return new KeyValuePair<string, string>(cookie.Name, cookie.Value);
                    }
                }
            }

            return new KeyValuePair<string, string>(name, null);
        }

        /// <summary>
        /// Drops attributes after the first ';', then splits on the first '=' only, so "a=b=c;
        /// Path=/" gives ("a", "b=c"). Text without '=' comes back whole and untrimmed with a null
        /// value. A null input throws.
        /// </summary>
        public static KeyValuePair<string, string> SplitCookie(string cookie)
        {
            string strippedCookie = stripSemiColonFirst(cookie);
            string[] nameValue = strippedCookie.Split(new[] { '=' }, 2);

            if (nameValue.Length != 2) {
                return new KeyValuePair<string, string>(strippedCookie, null);
            }
            else {
                return new KeyValuePair<string, string>(nameValue[0].Trim(), nameValue[1].Trim());
            }
        }

        public static string stripSemiColonFirst(String data)
        {
            // Returns the text before the first ';', or the whole string when there is none.
            return data.Split(';')[0];
        }
        #endregion

        #region Headers
        //----------------------------------

        public void AddDefaultHeader(string key, string value)
        {
            // Any existing value is removed first, so the header is replaced rather than appended,
            // and an empty value just removes it. The change applies to every later request on the
            // current client, including one adopted through Link.
            if (String.IsNullOrEmpty(key)) return;
            httpClient.DefaultRequestHeaders.Remove(key);
            if (String.IsNullOrEmpty(value)) return;
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation(key, value);
        }

        public void AddAcceptHeader(string value = "application/json")
        {
            // Clearing first keeps exactly one Accept entry. MediaTypeWithQualityHeaderValue
            // throws on a malformed media type.
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(value));
        }

        public void ClearDefaultHeaders()
        {
            // This also drops the Accept header set by Link and any Authorization header.
            httpClient.DefaultRequestHeaders.Clear();
        }

        public void AddBasicAuthentication(string username, string password)
        {
            onConsole?.Invoke("AddBasicAuthentication u=" + username);
            // Example: username "u" and password "p" encode "u:p" as "dTpw", giving "Basic dTpw".
            // A null username or password is joined as empty text.
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            AddDefaultHeader("Authorization", "Basic " + credentials);
        }

        public void AddBearerAuthentication(string token)
        {
            onConsole?.Invoke("AddBearerAuthentication");
            // Shares the Authorization key with Basic, so each of the two replaces the other.
            AddDefaultHeader("Authorization", "Bearer " + token);
        }

        /// <summary>
        /// Shows only the last keep characters of a secret and a '*' for each other one; all '*'
        /// for a secret no longer than keep, and "(empty)" when it is null.
        /// </summary>
        public static string Mask(string secret, int keep = 4)
        {
            // Examples: "abcdef" with keep 4 gives "**cdef"; "abc" gives "***"; keep 0 gives all
            // '*'. A negative keep makes Substring throw.
            if (secret == null) return "(empty)";
            if (secret.Length <= keep) return new string('*', secret.Length);
            return new string('*', secret.Length - keep) + secret.Substring(secret.Length - keep);
        }

        /// <summary>
        /// Returns the body unchanged.
        /// </summary>
        public static string MaskBody(string body)
        {
            return body;
        }
        //----------------------------------
        #endregion

        #region GET
        //----------------------------------
        public void getNoResponse(string url, int retries = 3)
        {
            onConsole?.Invoke(string.Format("GetNoResponse (retries:{0}) {1}", retries, url));

            // Retry pattern shared by the request methods: retriesLeft-- passes the current count
            // to HandleNetworkError before decrementing, and another attempt is allowed unless
            // that count was 1. With retries 3 and repeated timeouts the counts passed are 3, 2
            // and 1, so at most three attempts run. A retries value of 0 or less runs none and
            // leaves Response untouched.
            int retriesLeft = retries;
            bool tryAgain = true;
            while (retriesLeft > 0 & tryAgain)
            {
                try
                {
                    // The body is not read; Response keeps the reply so callers can check the
                    // status or call getContentString.
                    HttpResponseMessage response = SendRequest(HttpMethod.Get, url, null, null);
                    onConsole?.Invoke(string.Format("GetNoResponse (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;
                    onConsole?.Invoke(string.Format("GetNoResponse Response (HTTP Code) : {0}", Response.StatusCode));
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    // GET retries timeouts, cancellations and connection failures. Any other
                    // exception ends the loop after onException.
                    tryAgain = HandleNetworkError("GetNoResponse", e, retriesLeft--, true);
                }
            }
        }

        public string getString(string url, int retries = 3)
        {
            onConsole?.Invoke(string.Format("GetString (retries:{0}) {1}", retries, url));

            // Stays empty when every attempt fails. A non-200 reply still returns its body.
            string data = string.Empty;
            int retriesLeft = retries;
            bool tryAgain = true;
            while (retriesLeft > 0 & tryAgain)
            {
                try
                {
                    HttpResponseMessage response = SendRequest(HttpMethod.Get, url, null, null);
                    onConsole?.Invoke(string.Format("GetString (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;

                    // Get the response
                    Task<string> readTask = response.Content.ReadAsStringAsync();
                    // Wait wraps failures in AggregateException; HandleNetworkError unwraps it
                    // with GetBaseException.
                    readTask.Wait();

                    // -- TrimEnd \n and \r from response
                    string responseString = readTask.Result.TrimEnd(_trailingNewlines);
                    // -- Remove CRLF
                    string handledString = RemoveCRLF ? responseString.Replace("\\r", string.Empty).Replace("\\n", string.Empty) : responseString;

                    onConsole?.Invoke(string.Format("GetString Successful Response\nHTTP Code={0}\n{1}", Response.StatusCode, handledString));

                    // Set the data
                    data = handledString;

                    readTask.Dispose();
                    tryAgain = false;

                }
                catch (Exception e)
                {
                    tryAgain = HandleNetworkError("GetString", e, retriesLeft--, true);
                }
            }
            return data;
        }

        /// <summary>
        /// Returns whether the caller's loop should try again. keepGoing is false when retryTimeout
        /// is false or when this was the last allowed attempt (count 1). Each branch reports
        /// differently, and timeouts, cancellations and connection failures may leave a synthetic
        /// Response.
        /// </summary>
        private bool HandleNetworkError(string name, Exception e, int retriesLeft, bool retryTimeout)
        {
            onConsole?.Invoke(string.Format("HandleNetworkError - retries left {0}", retriesLeft));

            bool keepGoing = retryTimeout && !(retriesLeft == 1);

            // GetBaseException reaches the innermost cause, so an AggregateException from Wait
            // around a TaskCanceledException still counts as a timeout.
            Exception baseException = e.GetBaseException();

            // Timeout Exception - thrown after timeout has expired and GetAwaiter().GetResult() is called
            if (baseException is System.Threading.Tasks.TaskCanceledException || baseException is TimeoutException)
            {
                // TaskCanceledException derives from OperationCanceledException, so this check
                // must come before the next one. A timeout calls onTimeout and resets Response to
                // 408 on every attempt, even one that will be retried, but never calls
                // onException.
                onTimeout?.Invoke();
                SetTimeoutResponse();
                return keepGoing;
            }
            // Other cancellations; same fallback response intentionally
            else if (baseException is System.OperationCanceledException)
            {
                // For cancellations and connection errors, a retried attempt is neither reported
                // nor given a synthetic Response; only the final failure is.
                if (keepGoing) return true;
                onException?.Invoke("SOLNOTEC::HttpClient->ProcessRequest (Operation Cancelled) " + name, e);
                SetTimeoutResponse();
                return false;
            }

            // IsNetworkException walks the original exception and its InnerException chain, not
            // only the base exception.
            if (IsNetworkException(e))
            {
                if (keepGoing) return true;
                onException?.Invoke("SOLNOTEC::HttpClient->ProcessRequest (Invalid Connection) " + name, e);
                // A connection failure leaves a synthetic 502 (BadGateway) Response.
                SetTimeoutResponse(HttpStatusCode.BadGateway);
                return false;
            }

            // Any other exception
            onException?.Invoke(name, e);
            // Other errors, such as JSON parse failures or a relative URL with no base, are
            // reported once and never retried. Response keeps whatever was last assigned.
            return false;
        }

        private static bool IsNetworkException(Exception e)
        {
            // Example: an HttpRequestException wrapping a SocketException matches on the outer
            // one. IOException also covers stream failures while reading a body.
            for (Exception current = e; current != null; current = current.InnerException)
            {
                if (current is HttpRequestException
                    || current is System.Net.WebException
                    || current is System.Net.Sockets.SocketException
                    || current is System.IO.IOException)
                {
                    return true;
                }
            }

            return false;
        }

        public T getJSON<T>(string url, int retries = 3)
        {
            onConsole?.Invoke(string.Format("GetJSON (retries:{0}) {1}", retries, url));

            int retriesLeft = retries;
            bool tryAgain = true;
            T data = default(T);
            while (retriesLeft > 0 & tryAgain)
            {
                try
                {
                    HttpResponseMessage response = SendRequest(HttpMethod.Get, url, null, null);
                    onConsole?.Invoke(string.Format("GetJSON (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;

                    // Get the response
                    Task<string> readTask = response.Content.ReadAsStringAsync();
                    readTask.Wait();

                    // -- TrimEnd \n and \r from response
                    string responseString = readTask.Result.TrimEnd(_trailingNewlines);
                    // -- Remove CRLF
                    string handledString = RemoveCRLF ? responseString.Replace("\\r", string.Empty).Replace("\\n", string.Empty) : responseString;

                    onConsole?.Invoke(string.Format("GetJSON Successful Response\nHTTP Code={0}\n{1}", Response.StatusCode, handledString));

                    // Only status 200 is deserialized. 201, 204 and every error status leave
                    // default(T), so callers must check Response to tell an empty success from a
                    // failure.
                    switch (Response.StatusCode)
                    {
                        // The trimmed body is parsed, not handledString, so RemoveCRLF affects
                        // only the logged text here. A parse failure throws into the catch and
                        // goes to onException without a retry.
                        case HttpStatusCode.OK:
                            {
                                // Successful Response = Get the data
                                data = JsonConvert.DeserializeObject<T>(responseString, _defaultSetting);
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }

                    readTask.Dispose();
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    tryAgain = HandleNetworkError("GetJSON", e, retriesLeft--, true);
                }
            }
            return data;
        }

        //----------------------------------
        #endregion

        #region DELETE
        //----------------------------------
        public void deleteNoResponse(string url, int retries = 3)
        {
            onConsole?.Invoke(string.Format("DeleteNoResponse (retries:{0}) {1}", retries, url));

            int retriesLeft = retries;
            bool tryAgain = true;
            while (retriesLeft > 0 & tryAgain)
            {
                try
                {
                    // Same loop and retry rules as getNoResponse, and the body is not read either.
                    HttpResponseMessage response = SendRequest(HttpMethod.Delete, url, null, null);
                    onConsole?.Invoke(string.Format("DeleteNoResponse (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;
                    onConsole?.Invoke(string.Format("DeleteNoResponse Response (HTTP Code) : {0}", Response.StatusCode));
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    tryAgain = HandleNetworkError("DeleteNoResponse", e, retriesLeft--, true);
                }
            }
        }

        //----------------------------------
        #endregion

        #region PUT
        // -----------------------------------
        public void putNoResponse(string url, int retries = 3)
        {
            onConsole?.Invoke(string.Format("PutNoResponse (retries:{0}) {1}", retries, url));

            int retriesLeft = retries;
            bool tryAgain = true;
            while (retriesLeft > 0 & tryAgain)
            {
                try
                {
                    // Sends PUT with no body; the reply body is not read.
                    HttpResponseMessage response = SendRequest(HttpMethod.Put, url, null, null);
                    onConsole?.Invoke(string.Format("PutNoResponse (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;
                    onConsole?.Invoke(string.Format("PutNoResponse Response (HTTP Code) : {0}", Response.StatusCode));
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    tryAgain = HandleNetworkError("PutNoResponse", e, retriesLeft--, true);
                }
            }
        }
        public void putNoResponseContent(string url, string content, int retries = 3)
        {
            onConsole?.Invoke(string.Format("putNoResponseContent (retries:{0}) {1} - {2}", retries, url, content));
            int retriesLeft = retries;
            bool tryAgain = true;
            while (retriesLeft > 0 & tryAgain)
            {
                // Content is created inside the loop because finally disposes it after each
                // attempt, so a retry needs a fresh instance.
                HttpContent stringContent = null;
                try
                {
                    // Sent as text/json. A null content string throws here and is reported through
                    // onException without a retry.
                    stringContent = new StringContent(content, Encoding.UTF8, "text/json");
                    HttpResponseMessage response = SendRequest(HttpMethod.Put, url, stringContent, null);
                    onConsole?.Invoke(string.Format("putNoResponseContent (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;
                    onConsole?.Invoke(string.Format("putNoResponseContent Response (HTTP Code) : {0}", Response.StatusCode));
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    tryAgain = HandleNetworkError("putNoResponseContent", e, retriesLeft--, true);
                }
                finally
                {
                    stringContent?.Dispose();
                }
            }
        }

        public void putJSON(string url, object body, int retries = 3)
        {
            onConsole?.Invoke(string.Format("putJSON (retries:{0}) {1}", retries, url));
            int retriesLeft = retries;
            bool tryAgain = true;
            while (retriesLeft > 0 & tryAgain)
            {
                HttpContent content = null;
                try
                {
                    // Serialized with Newtonsoft defaults, so a null body sends the text null and
                    // null members are written. The JSON is also logged.
                    string json = JsonConvert.SerializeObject(body);
                    content = new StringContent(json, Encoding.UTF8, "application/json");
                    onConsole?.Invoke("JSON Body: " + json + ";");
                    HttpResponseMessage response = SendRequest(HttpMethod.Put, url, content, null);
                    onConsole?.Invoke(string.Format("putJSON (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;
                    onConsole?.Invoke(string.Format("putJSON Response (HTTP Code) : {0}", Response.StatusCode));
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    tryAgain = HandleNetworkError("putJSON", e, retriesLeft--, true);
                }
                finally
                {
                    content?.Dispose();
                }
            }
        }

        public T putJSON<T>(string url, object body, int retries = 3)
        {
            onConsole?.Invoke(string.Format("putJSON (retries:{0}) {1}", retries, url));
            int retriesLeft = retries;
            bool tryAgain = true;
            T responseObject = default(T);
            while (retriesLeft > 0 & tryAgain)
            {
                HttpContent content = null;
                try
                {
                    string json = JsonConvert.SerializeObject(body);
                    content = new StringContent(json, Encoding.UTF8, "application/json");
                    onConsole?.Invoke("JSON Body: " + json + ";");
                    HttpResponseMessage response = SendRequest(HttpMethod.Put, url, content, null);
                    onConsole?.Invoke(string.Format("putJSON (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;

                    // Get the response
                    Task<string> readTask = Response.Content.ReadAsStringAsync();
                    readTask.Wait();

                    // -- TrimEnd \n and \r from response
                    string responseString = readTask.Result.TrimEnd(_trailingNewlines);
                    // -- Remove CRLF
                    string handledString = RemoveCRLF ? responseString.Replace("\\r", string.Empty).Replace("\\n", string.Empty) : responseString;

                    onConsole?.Invoke(string.Format("putJSON Successful Response\nHTTP Code={0}\n{1}", Response.StatusCode, handledString));

                    // Same rule as getJSON: only status 200 yields a deserialized object, and
                    // other statuses return default(T).
                    switch (Response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            {
                                // Successful Response = Get the data
                                responseObject = JsonConvert.DeserializeObject<T>(responseString, _defaultSetting);
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                    readTask.Dispose();
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    tryAgain = HandleNetworkError("putJSON", e, retriesLeft--, true);
                }
                finally
                {
                    content?.Dispose();
                }
            }
            return responseObject;
        }

        //----------------------------------
        #endregion
        #region Patch
        //----------------------------------

        public T patchJSON<T>(string url, object body, int retries = 3)
        {
            onConsole?.Invoke(string.Format("patchJSON (retries:{0}) {1}", retries, url));
            int retriesLeft = retries;
            bool tryAgain = true;
            T responseObject = default(T);
            while (retriesLeft > 0 & tryAgain)
            {
                HttpContent content = null;
                try
                {
                    string json = JsonConvert.SerializeObject(body);
                    content = new StringContent(json, Encoding.UTF8, "application/json");
                    onConsole?.Invoke("JSON Body: " + json + ";");
                    HttpResponseMessage response = SendRequest(new HttpMethod("PATCH"), url, content, null);
                    onConsole?.Invoke(string.Format("patchJSON (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;

                    // Get the response
                    Task<string> readTask = Response.Content.ReadAsStringAsync();
                    readTask.Wait();

                    // -- TrimEnd \n and \r from response
                    string responseString = readTask.Result.TrimEnd(_trailingNewlines);
                    // -- Remove CRLF
                    string handledString = RemoveCRLF ? responseString.Replace("\\r", string.Empty).Replace("\\n", string.Empty) : responseString;

                    onConsole?.Invoke(string.Format("patchJSON Successful Response\nHTTP Code={0}\n{1}", Response.StatusCode, handledString));

                    switch (Response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            {
                                // Successful Response = Get the data
                                responseObject = JsonConvert.DeserializeObject<T>(responseString, _defaultSetting);
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                    readTask.Dispose();
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    // PATCH passes retryTimeout false, so keepGoing is always false and only one
                    // attempt runs, whatever positive retries value is given.
                    tryAgain = HandleNetworkError("patchJSON", e, retriesLeft--, false);
                }
                finally
                {
                    content?.Dispose();
                }
            }
            return responseObject;
        }

        //----------------------------------
        #endregion
        #region POST
        //----------------------------------

        public void postNoResponse(string url, int retries = 3)
        {
            onConsole?.Invoke(string.Format("PostNoResponse (retries:{0}) {1}", retries, url));

            int retriesLeft = retries;
            bool tryAgain = true;
            while (retriesLeft > 0 & tryAgain)
            {
                try
                {
                    // Sends no body; the reply body is read only to log it. POST passes
                    // retryTimeout false, so it never retries.
                    HttpResponseMessage response = SendRequest(HttpMethod.Post, url, null, null);
                    onConsole?.Invoke(string.Format("PostNoResponse (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;

                    // Get the response and dispose of the buffer
                    Task<string> readTask = Response.Content.ReadAsStringAsync();
                    readTask.Wait();

                    // -- TrimEnd \n and \r from response 
                    string handledString = readTask.Result.TrimEnd(_trailingNewlines);
                    onConsole?.Invoke(string.Format("PostNoResponse Response\nHTTP Code={0}\n{1}", Response.StatusCode, handledString));

                    readTask.Dispose();
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    tryAgain = HandleNetworkError("PostNoResponse", e, retriesLeft--, false);
                }
            }
        }

        public void postNoResponseContent(string url, object body, int retries = 3)
        {
            onConsole?.Invoke(string.Format("PostNoResponseContent (retries:{0}) {1}", retries, url));

            HttpContent content;

            int retriesLeft = retries;
            bool tryAgain = true;
            while (retriesLeft > 0 & tryAgain)
            {
                content = null;
                try
                {
                    // A Dictionary<string, string> becomes form-url-encoded fields. Anything else
                    // is sent as its ToString() text marked text/json, not JSON-serialized, so
                    // pass an already serialized string. A null body throws
                    // NullReferenceException, reported through onException.
                    if (body is Dictionary<string, string> bodyParameters)
                    {
                        content = new FormUrlEncodedContent(bodyParameters);
                    }
                    else
                    {
                        content = new StringContent(body.ToString(), Encoding.UTF8, "text/json");
                        onConsole?.Invoke("JSON Body: " + body.ToString() + ";");
                    }

                    HttpResponseMessage response = SendRequest(HttpMethod.Post, url, content, null);
                    onConsole?.Invoke(string.Format("PostNoResponseContent (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;

                    // Get the response and dispose of the buffer
                    Task<string> readTask = Response.Content.ReadAsStringAsync();
                    readTask.Wait();

                    // -- TrimEnd \n and \r from response
                    string handledString = readTask.Result.TrimEnd(_trailingNewlines);
                    onConsole?.Invoke(string.Format("PostNoResponseContent Response\nHTTP Code={0}\n{1}", Response.StatusCode, handledString));

                    readTask.Dispose();
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    tryAgain = HandleNetworkError("PostNoResponseContent", e, retriesLeft--, false);
                }
                finally
                {
                    content?.Dispose();
                }
            }
        }

        public T postJSON<T>(string url, object body, int retries = 3)
        {
            onConsole?.Invoke(string.Format("PostJSON (retries:{0}) {1}", retries, url));

            HttpContent content;

            int retriesLeft = retries;
            bool tryAgain = true;
            T data = default(T);
            while (retriesLeft > 0 & tryAgain)
            {
                content = null;
                try
                {
                    // The cookie lookup only logs the Cookie header length for this URL. Any error
                    // there is swallowed, including ResolveUri with no base, and SendRequest
                    // raises it again.
                    if (cookiesEnabled && cookieContainer != null)
                    {
                        try
                        {
                            string cookies = cookieContainer.GetCookieHeader(ResolveUri(url));
                            onConsole?.Invoke(string.Format("Container cookie len {0}", cookies.Length));
                        }
                        catch { }
                    }

                    // Same dictionary rule as postNoResponseContent, but other bodies are
                    // JSON-serialized and sent as application/json.
                    if (body is Dictionary<string, string> bodyParameters)
                    {
                        content = new FormUrlEncodedContent(bodyParameters);
                    }
                    else
                    {
                        string json = JsonConvert.SerializeObject(body);
                        content = new StringContent(json, Encoding.UTF8, "application/json");
                        onConsole?.Invoke("JSON Body: " + json + ";");
                    }

                    HttpResponseMessage response = SendRequest(HttpMethod.Post, url, content, null);
                    onConsole?.Invoke(string.Format("PostJSON (retry:{0}) {1}", retriesLeft, response.RequestMessage.RequestUri.AbsoluteUri));

                    // Set the response
                    Response = response;

                    // Get the response
                    Task<string> readTask = Response.Content.ReadAsStringAsync();
                    readTask.Wait();

                    // -- TrimEnd \n and \r from response
                    string responseString = readTask.Result.TrimEnd(_trailingNewlines);
                    // -- Remove CRLF
                    string handledString = RemoveCRLF ? responseString.Replace("\\r", string.Empty).Replace("\\n", string.Empty) : responseString;

                    onConsole?.Invoke(string.Format("PostJson Response\nHTTP Code={0}\n{1}", Response.StatusCode, handledString));

                    switch (Response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            {
                                // Successful Response = Get the data
                                data = JsonConvert.DeserializeObject<T>(responseString, _defaultSetting);
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                    readTask.Dispose();
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    // As with every POST helper, a single attempt runs and failures are reported
                    // without a retry.
                    tryAgain = HandleNetworkError("PostJson", e, retriesLeft--, false);
                }
                finally
                {
                    content?.Dispose();
                }
            }
            return data;
        }

        /// <summary>
        /// Runs one attempt with no retry loop and returns the reply body for any status. Any
        /// failure returns null after HandleNetworkError, given a count of 1, reports it and may
        /// set a synthetic Response. A null body is sent as zero bytes.
        /// </summary>
        public byte[] postBytes(string url, byte[] body, Dictionary<string, string> headers = null, string mediaType = "application/octet-stream")
        {
            onConsole?.Invoke(string.Format("PostBytes {0} ({1} bytes)", url, body != null ? body.Length : 0));

            ByteArrayContent content = null;
            try
            {
                content = new ByteArrayContent(body ?? new byte[0]);
                // A malformed mediaType throws FormatException here, which also ends in a null
                // result.
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);

                // Per-request headers are added on top of the client's defaults; names such as
                // Content-Type that the request rejects land on the content.
                HttpResponseMessage response = SendRequest(HttpMethod.Post, url, content, headers);
                onConsole?.Invoke("PostBytes Response: " + response.RequestMessage.RequestUri.AbsoluteUri + ";");

                // Set the response
                Response = response;

                // Get the response bytes and dispose of the buffer
                Task<byte[]> readTask = response.Content.ReadAsByteArrayAsync();
                readTask.Wait();

                byte[] data = readTask.Result;
                onConsole?.Invoke(string.Format("PostBytes Response\nHTTP Code={0}\nBytes={1}", Response.StatusCode, data.Length));

                readTask.Dispose();
                return data;
            }
            catch (Exception e)
            {
                HandleNetworkError("PostBytes", e, 1, false);
            }
            finally
            {
                content?.Dispose();
            }
            return null;
        }
        public string postString(string url, string body, Dictionary<string, string> headers = null, string mediaType = "application/json")
        {
            onConsole?.Invoke("PostString " + url + " " + body + ";");
            // Encodes the string as UTF-8 (null as empty) and reuses postBytes with JSON as the
            // default media type. The reply is decoded as UTF-8 whatever charset it declares.
            byte[] data = postBytes(url, Encoding.UTF8.GetBytes(body ?? string.Empty), headers, mediaType);
            // A failed request returns an empty string, which cannot be told apart from an empty
            // reply body.
            if (data == null) return string.Empty;

            string responseString = Encoding.UTF8.GetString(data).TrimEnd(_trailingNewlines);
            onConsole?.Invoke("PostString Response\n" + responseString + ";");
            return responseString;
        }

        #region Content
        public string getContentString()
        {
            // Reads the body of the last Response again, which works after the request helpers
            // because SendAsync buffered the content. Returns empty when no request has run.
            if (Response == null) return string.Empty;

            Task<string> readTask = Response.Content.ReadAsStringAsync();
            readTask.Wait();

            string content = readTask.Result;
            readTask.Dispose();
            return content;
        }

        public byte[] getContentBytes()
        {
            // Returns null, not an empty array, when no request has run.
            if (Response == null) return null;

            Task<byte[]> readTask = Response.Content.ReadAsByteArrayAsync();
            readTask.Wait();

            byte[] content = readTask.Result;
            readTask.Dispose();
            return content;
        }

        public T getContentJSON<T>()
        {
            // Deserializes whatever the status code; an empty body gives default(T).
            return JsonConvert.DeserializeObject<T>(getContentString(), _defaultSetting);
        }
        #endregion

        #region Get IP Address

        public static string getIPAddress()
        {
            // Returns the first non-loopback IPv4 address, in DNS order, for this host's name, or
            // empty when there is none. IPv6 addresses are skipped, and DNS errors reach the
            // caller.
            foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName())) 
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                {
                    return ip.ToString();
                }
            }
            return string.Empty;
        }

        #endregion
        #endregion

        /// <summary>
        /// Disposes the previous Response and puts a local message with the given status in its
        /// place, 408 by default. Callers that read Response.StatusCode after a failed call then
        /// see a failure code, not a stale success. The message has no RequestMessage.
        /// </summary>
        private void SetTimeoutResponse(HttpStatusCode statusCode = HttpStatusCode.RequestTimeout)
        {
            Response?.Dispose();
            Response = new HttpResponseMessage(statusCode);
        }
    }
}
