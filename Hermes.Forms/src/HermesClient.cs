/*
 * Wraps the Hermes backend's HTTP API for a Xamarin.Forms app. Each public async method builds a
 * request from ServerAddress plus a fixed path, sends it through one HttpClient owned by the
 * instance, and runs inside TaskUtils.RetryWhile with ShouldRetry and RetryDelay. Outcomes reach
 * callers through events, not return values. Authentication calls write tokens into the static
 * Settings store, and every authenticated request reads Settings.AuthToken when it is built. Most
 * data calls route a non-success status to HandleDefaultFailure, which raises AuthenticationFailed
 * with a retry action on an unauthorized status. A platform capability flag picks DELETE with a
 * body or a POST fallback for deletions.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ValtaNor.Core;
using Xamarin.Forms;

namespace Hermes.Forms
{
    /// <summary>
    /// Holds no response state of its own: each call reports through its own event. Token state
    /// lives in Settings, so every instance shares the same authentication.
    /// </summary>
    public class HermesClient
    {
        /// <summary>
        /// Header that carries Settings.AuthToken. BuildAuthenticatedRequest is the only method
        /// that adds it.
        /// </summary>
        private const string AuthTokenHeader = "X-Hermes-Auth-Token";
        private const string ClientVersionHeader = "X-Hermes-Client-Version";
        
        private static readonly string Tag = Log.CreateLogTag(typeof(HermesClient));

        /// <summary>
        /// A single instance serves every request this client sends. Its buffer limit and timeout
        /// therefore apply to all endpoints alike.
        /// </summary>
        private readonly HttpClient HttpClient;
        /// <summary>
        /// Base URL that each path is appended to by plain concatenation. Every path starts with
        /// "/", so a value ending in "/" would produce "//" in the request URI.
        /// </summary>
        private readonly string ServerAddress;

        /// <summary>
        /// Static, so it is shared by every HermesClient instance. It becomes the client-version
        /// header value whenever a request builder gets no explicit version, and every caller here
        /// leaves the version out.
        /// </summary>
        public static string ClientVersion { get; set; }

        /// <summary>
        /// Per-instance switch read by ShouldRetry. When true, the retry predicate declines every
        /// time.
        /// </summary>
        public bool NoRetry { get; set; }

        /// <summary>
        /// Resolved once per instance, in the field initializer, before the constructor body runs.
        /// It decides whether DeleteArticle sends anything at all and whether DeleteBookmark uses
        /// DELETE or the POST route.
        /// </summary>
        private bool IsDeleteBodySupported = DependencyService.Get<IHttpClientSupport>().SupportDeleteBody();

        public HermesClient(string serverAddress)
        {
            ServerAddress = serverAddress;
            // MaxResponseContentBufferSize caps buffered response bodies at 256000 bytes. A larger
            // body makes the read fail rather than being truncated. The timeout value comes from
            // HConstants and covers each single send.
            HttpClient = new HttpClient
            {
                MaxResponseContentBufferSize = 256000,
                Timeout = TimeSpan.FromMilliseconds(HConstants.HermesClientTimeoutMillis)
            };
        }

        /// <summary>
        /// Attaches a UTF-8 JSON body only when json is non-null, so GET requests and body-less
        /// POSTs carry no content. The client-version header is added to every request.
        /// </summary>
        private static HttpRequestMessage BuildUnauthenticatedRequest(HttpMethod method, string uri, string json = null, string version = "")
        {
            HttpRequestMessage request = new HttpRequestMessage(method, uri);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            // Both null and "" fall back to the static ClientVersion, so the default parameter
            // value "" always means "use the shared version".
            string header = string.IsNullOrEmpty(version) ? ClientVersion : version;
            request.Headers.Add(ClientVersionHeader, header);
            return request;
        }

        /// <summary>
        /// Builds the unauthenticated request first, then adds the token header on top.
        /// </summary>
        private static HttpRequestMessage BuildAuthenticatedRequest(HttpMethod method, string uri, string json = null, string version = "")
        {
            HttpRequestMessage request = BuildUnauthenticatedRequest(method, uri, json, version);
            // The token is read when the request is built, not when the client is created. A retry
            // action therefore picks up a token that was refreshed after AuthenticationFailed
            // fired.
            request.Headers.Add(AuthTokenHeader, Settings.AuthToken);
            return request;
        }

        /// <summary>
        /// Shared failure path for the data endpoints. Only an unauthorized status is passed on to
        /// subscribers; every other status is logged and dropped.
        /// </summary>
        private void HandleDefaultFailure(HttpResponseMessage response, Action retryAction)
        {
            Uri uri = response.RequestMessage.RequestUri;
            int statusCode = (int)response.StatusCode;
            // With no AuthenticationFailed subscriber, an unauthorized response is neither logged
            // nor raised, because the null-conditional invoke does nothing.
            if (statusCode == (int)HermesStatusCodes.Unauthorized)
            {
                AuthenticationFailed?.Invoke(retryAction);
            }
            else
            {
                // Logs only the path and query of the request, so the server address is left out
                // of the message.
                string path = uri.PathAndQuery;
                Log.Error(Tag, $"Call to uri={path} failed with status={statusCode}");
            }
        }

        /// <summary>
        /// Retry predicate handed to TaskUtils.RetryWhile. It ignores both the exception type and
        /// the attempt count: only NoRetry decides. It also logs a warning each time it is
        /// consulted.
        /// </summary>
        private bool ShouldRetry(Exception exception, int attempts)
        {
            bool shouldRetry = !NoRetry;
            Log.Warn(Tag, $"ShouldRetry {shouldRetry} for attempts={attempts}, exception={exception}");
            return shouldRetry;
        }

        private static int RetryDelay(int attempts)
        {
            // The delay grows linearly with the attempt number and is capped by
            // HConstants.HermesClientMaxRetryDelayMillis. For example, attempt 3 waits three
            // per-attempt steps unless that total exceeds the cap, in which case it waits the cap.
            return Math.Min(HConstants.HermesClientMaxRetryDelayMillis, HConstants.HermesClientExtraDelayByAttemptMillis * attempts);
        }

        #region Internal requests/responses
        public delegate void AuthenticatedHandler(string provider, string externalToken, string authToken);
        public event AuthenticatedHandler Authenticated;

        /// <summary>
        /// Raised by Authenticate when the server answers PreconditionFailed. Handlers get the
        /// original request back.
        /// </summary>
        public delegate void UserNotFoundHandler(HermesAuthenticateRequest authenticateRequest);
        public event UserNotFoundHandler UserNotFound;

        /// <summary>
        /// Raised by Authenticate on an unauthorized status. It receives the caller's
        /// onAuthenticatedAction, which may be null, and not a retry of Authenticate itself.
        /// </summary>
        public delegate void ExternalAuthenticationFailedHandler(Action retryAction);
        public event ExternalAuthenticationFailedHandler ExternalAuthenticationFailed;

        /// <summary>
        /// Raised through HandleDefaultFailure when a data call gets an unauthorized status. The
        /// action re-runs that same call with the same arguments.
        /// </summary>
        public delegate void AuthenticationFailedHandler(Action retryAction);
        public event AuthenticationFailedHandler AuthenticationFailed;

        /// <summary>
        /// Carries the raw HTTP status of any non-success /connect response, unauthorized included.
        /// </summary>
        public delegate void ConnectGuestUserFailedHandler(int statusCode);
        public event ConnectGuestUserFailedHandler ConnectGuestUserFailed;

        public delegate void ConnectGuestUserSuccessHandler();
        public event ConnectGuestUserSuccessHandler ConnectGuestUserSuccess;

        /// <summary>
        /// Posts with no body and no auth header. On success the returned tokens pass through
        /// OnAuthenticated. A failure status is only logged and raises no event.
        /// </summary>
        public async Task GuestSignUp()
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string uri = $"{ServerAddress}/guest/signup";
                    Log.Debug(Tag, $"GuestSignUp uri={uri}");
                    HttpRequestMessage request = BuildUnauthenticatedRequest(HttpMethod.Post, uri);
                    HttpResponseMessage response = await HttpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        HermesGuestSignUpResponse signUpResponse = JsonConvert.DeserializeObject<HermesGuestSignUpResponse>(body);

                        // OnAuthenticated keeps the guest token only for this provider.
                        Settings.ExternalTokenProvider = HConstants.GuestProvider;
                        // ExternalTokenProvider is assigned first, so OnAuthenticated receives the
                        // guest provider and also saves the token as GuestExternalToken.
                        Settings.ExternalToken = signUpResponse.externalToken;
                        OnAuthenticated(Settings.ExternalTokenProvider, Settings.ExternalToken, signUpResponse.authToken);
                    }
                    else
                    {
                        // Failures here bypass HandleDefaultFailure, so an unauthorized status
                        // does not raise AuthenticationFailed.
                        int statusCode = (int)response.StatusCode;
                        Log.Error(Tag, "GuestSignUp failed with status=" + statusCode);
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        /// <summary>
        /// Serialises the whole request as the body and sends it without an auth token. Success
        /// stores tokens and then runs the optional callback. Failure statuses map to specific
        /// events.
        /// </summary>
        public async Task Authenticate(HermesAuthenticateRequest authenticateRequest, Action onAuthenticatedAction = null)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string uri = $"{ServerAddress}/authenticate";
                    string json = JsonConvert.SerializeObject(authenticateRequest);
                    Log.Debug(Tag, "Authenticate uri=" + uri);
                    HttpRequestMessage request = BuildUnauthenticatedRequest(HttpMethod.Post, uri, json);
                    HttpResponseMessage response = await HttpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        HermesAuthenticateResponse authenticateResponse = JsonConvert.DeserializeObject<HermesAuthenticateResponse>(body);

                        // Stored before OnAuthenticated raises Authenticated, so handlers already
                        // see the new refresh token.
                        Settings.RefreshToken = authenticateResponse.refreshToken;
                        OnAuthenticated(authenticateRequest.provider, authenticateRequest.externalToken, authenticateResponse.authToken);
                        // Runs after the Authenticated event and only on success.
                        onAuthenticatedAction?.Invoke();
                    }
                    else
                    {
                        int statusCode = (int)response.StatusCode;
                        // Unauthorized and PreconditionFailed each raise their own event. Any
                        // other status is only logged, and nothing reaches the caller.
                        switch (statusCode)
                        {
                            case (int)HermesStatusCodes.Unauthorized:
                            {
                                ExternalAuthenticationFailed?.Invoke(onAuthenticatedAction);
                                break;
                            }
                            case (int)HermesStatusCodes.PreconditionFailed:
                            {
                                // The request object is passed back unchanged, so a handler can
                                // reuse its provider and external token.
                                UserNotFound?.Invoke(authenticateRequest);
                                break;
                            }
                            default:
                            {
                                Log.Error(Tag, "Authenticate failed with status=" + statusCode);
                                break;
                            } 
                        }
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        /// <summary>
        /// Needs the current (guest) auth token. Success and failure are both reported only through
        /// the ConnectGuest events.
        /// </summary>
        public async Task ConnectGuestUser(HermesSignUpRequest request)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string uri = $"{ServerAddress}/connect";
                    string json = JsonConvert.SerializeObject(request);
                    Log.Debug(Tag, "ConnectGuestUser uri=" + uri);
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Post, uri, json);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);

                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        // The response body is stored as the refresh token verbatim, with no JSON
                        // decoding. This differs from Authenticate, which reads refreshToken from
                        // a parsed response.
                        Settings.RefreshToken = body;
                        ConnectGuestUserSuccess?.Invoke();
                    }
                    else
                    {
                        int statusCode = (int)response.StatusCode;
                        ConnectGuestUserFailed?.Invoke(statusCode);
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }
        
        /// <summary>
        /// Common success step for both authentication paths. An override that skips the base call
        /// leaves Settings.AuthToken unchanged and raises no Authenticated event.
        /// </summary>
        protected virtual void OnAuthenticated(string provider, string externalToken, string authToken)
        {
            Log.Debug(Tag, $"OnAuthenticated with provider={provider}");
            if (provider == HConstants.GuestProvider)
            {
                // Only the guest provider's external token is kept here. For other providers the
                // token reaches subscribers but is not saved by this method.
                Settings.GuestExternalToken = externalToken;
            }
            // Set before the event fires, so handlers that immediately make authenticated calls
            // send the new token.
            Settings.AuthToken = authToken;
            Authenticated?.Invoke(provider, externalToken, authToken);
        }
        #endregion

        #region Search, Articles
        /// <summary>
        /// The corrected query is the server's value, and the original query is the caller's
        /// unescaped text.
        /// </summary>
        public delegate void SearchSuccessHandler(HermesArticle article, string originalQuery, string correctedQuery);
        public event SearchSuccessHandler SearchSuccess;

        public async Task Search(string query)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    // EscapeDataString percent-encodes reserved characters. For example, "a b&c"
                    // becomes "a%20b%26c", so the query cannot inject extra parameters. A null
                    // query throws ArgumentNullException.
                    string encodedQuery = Uri.EscapeDataString(query);
                    string url = ServerAddress + string.Format("/search?query={0}", encodedQuery);
                    Log.Debug(Tag, "Search uri=" + url);
                    HttpRequestMessage request = BuildAuthenticatedRequest(HttpMethod.Get, url);
                    HttpResponseMessage response = await HttpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        SearchResult results = JsonConvert.DeserializeObject<SearchResult>(body);
                        // The null-conditional on results gives a null corrected query when the
                        // body deserialises to null. The article argument can also be null in that
                        // case.
                        SearchSuccess?.Invoke(results, query, results?.query);
                    }
                    else
                    {
                        // The retry action restarts the whole Search with the original, unescaped
                        // query and is not awaited.
                        HandleDefaultFailure(response, () => Search(query).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void GetArticlesSuccessHandler(HermesArticle[] articles);
        public event GetArticlesSuccessHandler GetArticlesSuccess;

        /// <summary>
        /// When topic is null or empty the topic parameter is left out entirely. Otherwise it is
        /// appended to the URL escaped.
        /// </summary>
        public async Task GetArticles(int count = 10, string topic = null)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    // For example, count 5 and topic "world news" give
                    // "/articles?count=5&topic=world%20news". With no topic, the URL is
                    // "/articles?count=5".
                    string url = ServerAddress + $"/articles?count={count}";
                    if (!string.IsNullOrEmpty(topic))
                    {
                        url += "&topic=" + Uri.EscapeDataString(topic);
                    }
                    Log.Debug(Tag, $"GetArticles with count={count}, topic={topic}");
                    HttpRequestMessage request = BuildAuthenticatedRequest(HttpMethod.Get, url);
                    HttpResponseMessage response = await HttpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        GetArticlesSuccess?.Invoke(JsonConvert.DeserializeObject<HermesArticle[]>(body));
                    }
                    else
                    {
                        // Captures count and topic, so a retry repeats the identical request.
                        HandleDefaultFailure(response, () => GetArticles(count, topic).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void RegisterArticleViewSuccessHandler(string url);
        public event RegisterArticleViewSuccessHandler RegisterArticleViewSuccess;

        /// <summary>
        /// PUT with a JSON body naming the article. Success echoes the caller's url, not any
        /// response content.
        /// </summary>
        public async Task RegisterArticleView(string url)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string articleViewUri = ServerAddress + "/article/view";
                    string request = JsonConvert.SerializeObject(new HermesArticleViewRequest
                    {
                        url = url
                    });
                    Log.Debug(Tag, $"RegisterArticleView uri={articleViewUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Put, articleViewUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        // Only the status matters, so the response body is never read.
                        RegisterArticleViewSuccess?.Invoke(url);
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => RegisterArticleView(url).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void DeleteArticleSuccessHandler(string url);
        public event DeleteArticleSuccessHandler DeleteArticleSuccess;

        public async Task DeleteArticle(string url)
        {
            // When the platform cannot send a DELETE body, the method returns before any request
            // is made, and neither a success nor a failure event fires.
            if (!IsDeleteBodySupported)
            {
                return;
            }
            await TaskUtils.RetryWhile(
                async () =>
                {
                    // Same path as RegisterArticleView. The server tells the two apart by the HTTP
                    // method, PUT versus DELETE.
                    string articleViewUri = ServerAddress + "/article/view";
                    string request = JsonConvert.SerializeObject(new HermesArticleViewRequest
                    {
                        url = url
                    });
                    Log.Debug(Tag, $"DeleteArticle uri={articleViewUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Delete, articleViewUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        DeleteArticleSuccess?.Invoke(url);
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => DeleteArticle(url).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void RateArticleSuccessHandler(string url, bool isPositive);
        public event RateArticleSuccessHandler RateArticleSuccess;

        /// <summary>
        /// PUT of a URL with a positive/negative flag. A positive rating also bumps a locally kept
        /// like counter once the server accepts it.
        /// </summary>
        public async Task RateArticle(string url, bool isPositive)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string articleRateBackendUri = ServerAddress + "/article/rate";
                    string request = JsonConvert.SerializeObject(new HermesArticleRateRequest
                    {
                        url = url,
                        isPositive = isPositive
                    });
                    Log.Debug(Tag, $"RateArticle uri={articleRateBackendUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Put, articleRateBackendUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        // The counter changes only after a successful response and only for
                        // positive ratings. A negative rating leaves it untouched.
                        if (isPositive)
                        {
                            // Incremented before RateArticleSuccess fires, so handlers read the
                            // updated count.
                            Settings.ArticleLikeCount += 1;
                        }
                        RateArticleSuccess?.Invoke(url, isPositive);
                    }
                    else
                    {
                        // A retry re-sends the same rating, and it increments the counter again
                        // only if that retry succeeds.
                        HandleDefaultFailure(response, () => RateArticle(url, isPositive).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void GetSimilarArticleSuccessHandler(HermesArticle article);
        public event GetSimilarArticleSuccessHandler GetSimilarArticleSuccess;

        /// <summary>
        /// Uses POST with a body, not GET, to send the article URL. The response is a single
        /// article.
        /// </summary>
        public async Task GetSimilarArticle(string url)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string articleMoreUri = ServerAddress + "/article/more";
                    string request = JsonConvert.SerializeObject(new HermesSimilarArticleRequest
                    {
                        url = url
                    });
                    Log.Debug(Tag, $"GetSimilarArticle uri={articleMoreUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Post, articleMoreUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        GetSimilarArticleSuccess?.Invoke(JsonConvert.DeserializeObject<HermesArticle>(body));
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => GetSimilarArticle(url).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }
        #endregion

        #region Bookmarks
        public delegate void AddBookmarkSuccessHandler(HermesArticle article);
        public event AddBookmarkSuccessHandler AddBookmarkSuccess;

        public delegate void DeleteBookmarkSuccessHandler(string url);
        public event DeleteBookmarkSuccessHandler DeleteBookmarkSuccess;

        public delegate void GetBookmarksSuccessHandler(HermesArticle[] articles);
        public event GetBookmarksSuccessHandler GetBookmarksSuccess;

        /// <summary>
        /// GET without parameters. The body is deserialised as an array of articles.
        /// </summary>
        public async Task GetBookmarks()
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string articleBackendUri = ServerAddress + "/bookmarks";
                    Log.Debug(Tag, $"GetBookmarks");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Get, articleBackendUri);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        GetBookmarksSuccess?.Invoke(JsonConvert.DeserializeObject<HermesArticle[]>(body));
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => GetBookmarks().Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        /// <summary>
        /// Sends the full article object. Success echoes the caller's article, not a server copy.
        /// </summary>
        public async Task AddBookmark(HermesArticle article)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string articleBackendUri = ServerAddress + "/article/bookmark";
					string request = JsonConvert.SerializeObject(new HermesBookmarkAddRequest
					{
                        article = article
                    });                    
                    Log.Debug(Tag, $"AddBookmark uri={articleBackendUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Put, articleBackendUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode) 
                    {
                        AddBookmarkSuccess?.Invoke(article);
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => AddBookmark(article).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        /// <summary>
        /// Chooses DELETE with a JSON body when the platform supports it, otherwise the POST route.
        /// Both report through DeleteBookmarkSuccess.
        /// </summary>
        public async Task DeleteBookmark(string url)
        {
            if (!IsDeleteBodySupported) 
            {
                // Awaited and then returned, so the DELETE path below is never also attempted.
                await DeleteBookmarkByPost(url);
                return;
            }
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string articleBackendUri = ServerAddress + "/article/bookmark";
                    string request = JsonConvert.SerializeObject(new HermesBookmarkDeleteRequest
					{
                        url = url
                    });                    
                    Log.Debug(Tag, $"DeleteBookmark uri={articleBackendUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Delete, articleBackendUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode) 
                    {
                        DeleteBookmarkSuccess?.Invoke(url);
                    }
                    else
                    {
                        // The retry goes back through DeleteBookmark, which checks platform
                        // support again before choosing a route.
                        HandleDefaultFailure(response, () => DeleteBookmark(url).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        /// <summary>
        /// Same body as DeleteBookmark, sent by POST to a separate path. Public, so callers may use
        /// it directly as well.
        /// </summary>
        public async Task DeleteBookmarkByPost(string url)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string articleBackendUri = ServerAddress + "/kitkatDelete/article/bookmark";
                    string request = JsonConvert.SerializeObject(new HermesBookmarkDeleteRequest
					{
                        url = url
                    });                    
                    Log.Debug(Tag, $"DeleteBookmarkByPost uri={articleBackendUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Post, articleBackendUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode) 
                    {
                        // Raises the same event as the DELETE route, so subscribers need not know
                        // which route was taken.
                        DeleteBookmarkSuccess?.Invoke(url);
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => DeleteBookmarkByPost(url).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }
        #endregion

        #region Query, Chat, Train, Topics, GetPendingQuery
        public delegate void ChatSuccessHandler(HermesChatResponse response);
        public event ChatSuccessHandler ChatSuccess;

        /// <summary>
        /// POST of the query with an optional topic. The parsed chat response is handed to
        /// ChatSuccess.
        /// </summary>
        public async Task Chat(string query, string topic = null)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string chatUri = ServerAddress + "/chat";
                    string request = JsonConvert.SerializeObject(new HermesChatRequest {
						query = query,
                        topic = topic
					});
                    Log.Debug(Tag, $"Chat uri={chatUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Post, chatUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        ChatSuccess?.Invoke(JsonConvert.DeserializeObject<HermesChatResponse>(body));
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => Chat(query, topic).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void GetLanguageSuccessHandler(string languageCode);
        public event GetLanguageSuccessHandler GetLanguageSuccess;

        /// <summary>
        /// Reads the language code from the parsed response. Only that string reaches
        /// GetLanguageSuccess.
        /// </summary>
        public async Task GetLanguage()
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string languageUri = ServerAddress + "/language";
                    Log.Debug(Tag, $"GetLanguage uri={languageUri}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Get, languageUri);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        string languageCode = JsonConvert.DeserializeObject<HermesLanguageResponse>(body).language;
                        GetLanguageSuccess?.Invoke(languageCode);
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => GetLanguage().Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void SetLanguageSuccessHandler(string languageCode);
        public event SetLanguageSuccessHandler SetLanguageSuccess;

        /// <summary>
        /// PUT of the new code. The event echoes the caller's value rather than anything the server
        /// returned.
        /// </summary>
        public async Task SetLanguage(string languageCode)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string languageUri = ServerAddress + "/language";
                    string request = JsonConvert.SerializeObject(new HermesLanguageRequest {
						language = languageCode
					});
                    Log.Debug(Tag, $"SetLanguage uri={languageUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Put, languageUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        SetLanguageSuccess?.Invoke(languageCode);
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => SetLanguage(languageCode).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void TrainByInterestSuccessHandler(string interest, string manualTopic, bool isSuggestion, HermesTrainResponse response);
        public event TrainByInterestSuccessHandler TrainByInterestSuccess;

        /// <summary>
        /// Only interest and manualTopic are sent to the server. isSuggestion stays local: it is
        /// passed through to the event and carried into the retry action.
        /// </summary>
        public async Task TrainByInterest(string interest, string manualTopic = null, bool isSuggestion = false) 
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string trainUri = ServerAddress + "/topic/train";
                    string request = JsonConvert.SerializeObject(new HermesTrainRequest {
						text = interest,
                        topic = manualTopic,
					});
                    Log.Debug(Tag, $"TrainByInterest uri={trainUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Post, trainUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        // The handler receives the caller's three arguments alongside the parsed
                        // server response.
                        TrainByInterestSuccess?.Invoke(interest, manualTopic, isSuggestion, JsonConvert.DeserializeObject<HermesTrainResponse>(body));
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => TrainByInterest(interest, manualTopic, isSuggestion).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void TrainFromLinksSuccessHandler(string[] urls);
        public event TrainFromLinksSuccessHandler TopicImportStartSuccess;

        /// <summary>
        /// Posts provider, external id and URLs to start an import. Success echoes the URL array
        /// back through TopicImportStartSuccess.
        /// </summary>
        public async Task StartTopicImport(string provider, string externalId, string[] urls)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string trainLinksUri = ServerAddress + "/import/start";
                    string request = JsonConvert.SerializeObject(new HermesImportStartRequest {
						provider = provider,
                        externalId = externalId,
                        urls = urls
					});
                    Log.Debug(Tag, $"StartTopicImport uri={trainLinksUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Post, trainLinksUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode) 
                    {
                        TopicImportStartSuccess?.Invoke(urls);
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => StartTopicImport(provider, externalId, urls).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void TopicImportStateSuccessHandler(HermesImportState state);
        public event TopicImportStateSuccessHandler TopicImportStateSuccess;

        /// <summary>
        /// Read-only GET of the current import state. Callers poll it between StartTopicImport and
        /// CompleteTopicImport if they need progress.
        /// </summary>
        public async Task GetTopicImportState()
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string topicImportStateUri = ServerAddress + "/import/state";
                    Log.Debug(Tag, $"GetTopicImportState uri={topicImportStateUri}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Get, topicImportStateUri);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        TopicImportStateSuccess?.Invoke(JsonConvert.DeserializeObject<HermesImportState>(body));
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => GetTopicImportState().Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void TopicImportCompleteSuccessHandler();
        public event TopicImportCompleteSuccessHandler TopicImportCompleteSuccess;

        /// <summary>
        /// Posts the chosen topics. The success event carries no data, so callers keep their own
        /// copy of the topics.
        /// </summary>
        public async Task CompleteTopicImport(string[] topics)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string importCompleteUri = ServerAddress + "/import/complete";
                    string request = JsonConvert.SerializeObject(new HermesImportCompleteRequest {
						topics = topics
					});
                    Log.Debug(Tag, $"CompleteTopicImport uri={importCompleteUri}, request={request}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Post, importCompleteUri, request);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        TopicImportCompleteSuccess?.Invoke();
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => CompleteTopicImport(topics).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void GetTopicsSuccessHandler(string[] topics);
        public event GetTopicsSuccessHandler GetTopicsSuccess;

        /// <summary>
        /// GET returning a bare JSON array of topic names.
        /// </summary>
        public async Task GetTopics()
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string topicsUri = ServerAddress + "/topics";
                    Log.Debug(Tag, $"GetTopics uri={topicsUri}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Get, topicsUri);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        GetTopicsSuccess?.Invoke(JsonConvert.DeserializeObject<string[]>(body));
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => GetTopics().Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void DeleteTopicSuccessHandler(string topic);
        public event DeleteTopicSuccessHandler DeleteTopicSuccess;

        /// <summary>
        /// With a null or empty topic the request goes to /topics with no query, and the event then
        /// reports that same null or empty value. A non-empty topic is appended escaped.
        /// </summary>
        public async Task DeleteTopic(string topic = null)
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string topicUri = ServerAddress + "/topics";
                    if (!string.IsNullOrEmpty(topic))
                    {
                        topicUri += "?topic=" + Uri.EscapeDataString(topic);
                    }
                    Log.Debug(Tag, $"DeleteTopic uri={topicUri}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Delete, topicUri);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        DeleteTopicSuccess?.Invoke(topic);
                    }
                    else
                    {
                        // Captures the original topic value, so a retry with null or empty again
                        // targets "/topics" with no query.
                        HandleDefaultFailure(response, () => DeleteTopic(topic).Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }

        public delegate void GetPendingQuerySuccessHandler(string query);
        public event GetPendingQuerySuccessHandler GetPendingQuerySuccess;

        /// <summary>
        /// GET of the pending training query. Only its query string is passed to subscribers.
        /// </summary>
        public async Task GetPendingQuery()
        {
            await TaskUtils.RetryWhile(
                async () =>
                {
                    string pendingQueryUri = ServerAddress + "/topic/train/pending";
                    Log.Debug(Tag, $"GetPendingQuery uri={pendingQueryUri}");
                    HttpRequestMessage httpRequest = BuildAuthenticatedRequest(HttpMethod.Get, pendingQueryUri);
                    HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                    if (response.IsSuccessStatusCode)
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        PendingQuery result = JsonConvert.DeserializeObject<PendingQuery>(body);
                        // A null string from the server reaches handlers as-is.
                        GetPendingQuerySuccess?.Invoke(result.query);
                    }
                    else
                    {
                        HandleDefaultFailure(response, () => GetPendingQuery().Forget());
                    }
                },
                ShouldRetry,
                RetryDelay
            );
        }
        #endregion
    }
}
