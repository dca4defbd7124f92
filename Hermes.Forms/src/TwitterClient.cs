/*
 * Speaks OAuth 1.0 to the Twitter API: each request gets a signed Authorization header declaring
 * HMAC-SHA1, sign-in runs as request token then access token, and the signed-in user's profile and
 * timeline links can then be read. The token pair saved by each sign-in step signs the calls after
 * it. So RequestToken comes before GetAccessToken, and GetAccessToken before VerifyCredentials or
 * GetUserTimelineLinks. Results arrive through the success events and HTTP errors through Failure
 * with the status code; the returned tasks carry no data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ValtaNor.Core;

namespace Hermes.Forms
{
	[SuppressMessage("Performance", "RECS0165:Asynchronous methods should return a Task instead of void")]
	public class TwitterClient
	{
		// https://dev.twitter.com/web/sign-in-with-twitter/implementing
		// https://dev.twitter.com/oauth/overview/creating-signatures
		// https://dev.twitter.com/oauth/oauth-authenticating-proxy

		private static readonly string Tag = Log.CreateLogTag(typeof(TwitterClient));

		public delegate void FailureHandler(int statusCode);
		public delegate void GetAccessTokenSuccessHandler(TwitterAccessTokenResponse response);
		public delegate void GetRequestTokenSuccessHandler(string oauthToken, string oauthTokenSecret);
		public delegate void GetUserTimelineLinksSuccessHandler(string[] links);
		public delegate void VerifyCredentialsSuccessHandler(TwitterProfile profile);

		public event GetRequestTokenSuccessHandler GetRequestTokenSuccess;
		public event GetAccessTokenSuccessHandler GetAccessTokenSuccess;
		public event VerifyCredentialsSuccessHandler VerifyCredentialsSuccess;
		public event GetUserTimelineLinksSuccessHandler GetUserTimelineLinksSuccess;
		public event FailureHandler Failure;

		readonly HttpClient HttpClient;

		/// <summary>
		/// Hold the request-token pair after RequestToken and the access-token pair after
		/// GetAccessToken; the secret forms the token half of every signing key.
		/// </summary>
		string AccessToken;
		string AccessTokenSecret;

		const string OAuthHeader = "Authorization";

		/// <summary>
		/// Read once when the type loads; the HERMES_TWITTER_API_ROOT environment variable replaces
		/// the default root.
		/// </summary>
		public static readonly string ApiRoot = Environment.GetEnvironmentVariable("HERMES_TWITTER_API_ROOT") ?? "https://api.twitter.com";
		public const string OAuthCallback = "http://localhost/sign-in-with-twitter/";

		public TwitterClient()
		{
			HttpClient = new HttpClient
			{
				// A timeline page of 200 tweets with their entities can pass a megabyte.
				MaxResponseContentBufferSize = 4096000
			};

			// Starts empty so a signature made before any token exists uses an empty token secret.
			AccessTokenSecret = string.Empty;
		}

		/// <summary>
		/// Adds the oauth_* fields and then oauth_signature to the given dictionary, so a
		/// dictionary can sign one request only. Query-string parameters join the signature base
		/// but not the header.
		/// </summary>
		void AddOAuthHeader(HttpRequestMessage request, Dictionary<string, string> oauthParameters)
		{
			var httpMethod = request.Method.ToString().ToUpperInvariant();

			// Whole seconds since the Unix epoch, as the timestamp field expects.
			int timestamp = (int)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);

			oauthParameters.Add("oauth_consumer_key", HConstants.TwitterConsumerKey);
			oauthParameters.Add("oauth_nonce", Guid.NewGuid().ToString());
			oauthParameters.Add("oauth_signature_method", "HMAC-SHA1");
			oauthParameters.Add("oauth_timestamp", timestamp.ToString());
			oauthParameters.Add("oauth_version", "1.0");

			// Copied so the query parameters enter the signature without appearing in the
			// Authorization header; a query key matching an oauth_* name makes Add throw.
			var parametersWithQueryParameters = new Dictionary<string, string>(oauthParameters);
			var queryParameters = GetQueryParameters(request.RequestUri);
			foreach (var qp in queryParameters)
			{
				parametersWithQueryParameters.Add(qp.Key, qp.Value);
			}

			var signature = OAuth1Utils.GetSignature(httpMethod, request.RequestUri, parametersWithQueryParameters, HConstants.TwitterConsumerSecret, AccessTokenSecret);
			oauthParameters.Add("oauth_signature", signature);

			// Every key and value is percent-encoded, and the pairs are comma-joined after the
			// OAuth scheme word.
			var oauthHeader = "OAuth " + string.Join(",", oauthParameters.Select(kv => kv.Key.PercentEncode() + "=" + kv.Value.PercentEncode()));

			request.Headers.Add(OAuthHeader, oauthHeader);
		}

		// https://dev.twitter.com/web/sign-in-with-twitter
		public async Task RequestToken()
		{
			string uri = ApiRoot + "/oauth/request_token";
			Log.Debug(Tag, "RequestToken uri=" + uri);

			// Clears any earlier pair so this call is signed with an empty token secret and a
			// failure leaves no stale token.
			AccessToken = string.Empty;
			AccessTokenSecret = string.Empty;

			var request = new HttpRequestMessage
			{
				RequestUri = new Uri(uri),
				Method = HttpMethod.Post
			};

			var requestParams = new Dictionary<string, string>
			{
				{ "oauth_callback", OAuthCallback }
			};

			AddOAuthHeader(request, requestParams);

			var response = await HttpClient.SendAsync(request);
			if (response.IsSuccessStatusCode)
			{
				var responseFields = ParseResponseFields(await response.Content.ReadAsStringAsync());

				var oauthToken = GetStringField(responseFields, "oauth_token");
				var oauthTokenSecret = GetStringField(responseFields, "oauth_token_secret");
				var callbackConfirmed = GetBoolField(responseFields, "oauth_callback_confirmed");

				// Tokens are stored and reported only when the callback is confirmed; otherwise
				// just a warning is logged and neither success nor Failure is raised.
				if (callbackConfirmed)
				{
					AccessToken = oauthToken;
					AccessTokenSecret = oauthTokenSecret;

					GetRequestTokenSuccess?.Invoke(oauthToken, oauthTokenSecret);
				}
				else
				{
					Log.Warn(Tag, "RequestToken failed because callback was not confirmed");
				}
			}
			else
			{
				int statusCode = (int)response.StatusCode;
				Log.Error(Tag, "RequestToken failed with statusCode=" + statusCode);

				Failure?.Invoke(statusCode);
			}
		}

		// https://dev.twitter.com/web/sign-in-with-twitter
		public async Task GetAccessToken(string oauthToken, string oauthVerifier)
		{
			string uri = ApiRoot + "/oauth/access_token";
			Log.Debug(Tag, "GetAccessToken uri=" + uri);

			var request = new HttpRequestMessage
			{
				RequestUri = new Uri(uri),
				Method = HttpMethod.Post
			};

			var requestParams = new Dictionary<string, string>
			{
				{ "oauth_token", oauthToken },
				{ "oauth_verifier", oauthVerifier }
			};

			AddOAuthHeader(request, requestParams);

			var response = await HttpClient.SendAsync(request);
			if (response.IsSuccessStatusCode)
			{
				var responseFields = ParseResponseFields(await response.Content.ReadAsStringAsync());

				// The access pair replaces the request pair and signs every later call through
				// BuildAuthenticatedRequest; missing fields become empty strings.
				AccessToken = GetStringField(responseFields, "oauth_token");
				AccessTokenSecret = GetStringField(responseFields, "oauth_token_secret");

				var accessTokenResponse = new TwitterAccessTokenResponse
				{
					oauth_token = AccessToken,
					user_id = GetStringField(responseFields, "user_id"),
					screen_name = GetStringField(responseFields, "screen_name")
				};

				GetAccessTokenSuccess?.Invoke(accessTokenResponse);
			}
			else
			{
				int statusCode = (int)response.StatusCode;
				Log.Error(Tag, "GetAccessToken failed with statusCode=" + statusCode);

				Failure?.Invoke(statusCode);
			}
		}

		// https://dev.twitter.com/rest/reference/get/account/verify_credentials
		public async Task VerifyCredentials()
		{
			string uri = ApiRoot + "/1.1/account/verify_credentials.json";
			Log.Debug(Tag, "VerifyCredentials uri=" + uri);

			var request = BuildAuthenticatedRequest(uri, HttpMethod.Get);
			var response = await HttpClient.SendAsync(request);
			if (response.IsSuccessStatusCode)
			{
				var profile = JsonConvert.DeserializeObject<TwitterProfile>(await response.Content.ReadAsStringAsync());

				// Twitter API docs say that twitter client should show "normal" image for
				// account verification.  However, this is personalization rather than verification.

				// NOTE: use "bigger" instead of "normal" (Twitter API suggestion)
				// see: https://dev.twitter.com/overview/general/user-profile-images-and-banners
				profile.profile_image_url_https = profile.profile_image_url_https.Replace("normal.jpg", "bigger.jpg");

				VerifyCredentialsSuccess?.Invoke(profile);
			}
			else
			{
				int statusCode = (int)response.StatusCode;
				Log.Error(Tag, "VerifyCredentials failed with statusCode=" + statusCode);

				Failure?.Invoke(statusCode);
			}
		}

		// https://dev.twitter.com/rest/reference/get/statuses/user_timeline
		// https://dev.twitter.com/rest/public/timelines
		public async Task GetUserTimelineLinks(int collectMax, int callMax, Func<string, bool> isValidLink)
		{
			var collected = new List<string>();
			int callCount = 0;
			long maxId = 0;
			bool isSuccess = false;

			do
			{
				// NOTE: queries must be pre-sorted in the correct order (Twitter API limitation)
				string uri = ApiRoot + "/1.1/statuses/user_timeline.json" +
					"?count=200" +
					"&trim_user=true" +
					"&include_rts=false" + // no retweets
					"&exclude_replies=true"; // no replies

				// The first page has no max_id; later pages ask for tweets with ids up to maxId.
				if (maxId > 0)
					uri += "&max_id=" + maxId;

				Log.Debug(Tag, "GetUserTimelineLinks uri=" + uri);

				var request = BuildAuthenticatedRequest(uri, HttpMethod.Get);
				var response = await HttpClient.SendAsync(request);
				isSuccess = response.IsSuccessStatusCode;

				if (isSuccess)
				{
					var timeline = JsonConvert.DeserializeObject<Tweet[]>(await response.Content.ReadAsStringAsync());

					// Every tweet must carry entities with a urls array, or this throws out of the
					// method.
					foreach (var tweet in timeline.Where(t => t.entities.urls.Any()))
					{
						// Contains checks the growing list, so links repeated within a page or
						// across pages are kept once.
						collected.AddRange(tweet.entities.urls.Where(e => isValidLink(e.expanded_url) && !collected.Contains(e.expanded_url)).Select(e => e.expanded_url));
					}

					// max_id includes its own id, so the last tweet's id minus one starts the next
					// page after it, e.g. 1000 gives 999; an empty page sets 0, which ends the
					// loop.
					maxId = timeline.Any() ? timeline.Last().id - 1 : 0; // avoid duplicate Tweet
				}
				else
				{
					int statusCode = (int)response.StatusCode;
					Log.Error(Tag, "GetUserTimelineLinks failed with statusCode=" + statusCode);

					Failure?.Invoke(statusCode);
				}
			}
			while (isSuccess && maxId != 0 && collected.Count < collectMax && ++callCount < callMax);

			if (isSuccess)
			{
				// Take trims the overshoot, since one page can add more links than collectMax;
				// after a failure only Failure was raised and no partial list is reported.
				GetUserTimelineLinksSuccess?.Invoke(collected.Take(collectMax).ToArray());
			}
		}

		// helper
		HttpRequestMessage BuildAuthenticatedRequest(string uri, HttpMethod method)
		{
			var request = new HttpRequestMessage
			{
				RequestUri = new Uri(uri),
				Method = method
			};

			// The stored AccessToken goes out as oauth_token, so user calls need GetAccessToken to
			// have succeeded first.
			var requestParams = new Dictionary<string, string>
			{
				{ "oauth_token", AccessToken }
			};

			AddOAuthHeader(request, requestParams);

			return request;
		}

		public static Dictionary<string, string> GetQueryParameters(Uri uri)
		{
			var query = uri.Query;

			if (string.IsNullOrEmpty(query))
			{
				return new Dictionary<string, string>();
			}

			// Uri.Query keeps the leading ?, which is dropped before splitting; values stay as
			// they appear in the URI.
			query = query.Substring(1); // trim ?

			return ParseResponseFields(query);
		}

		static Dictionary<string, string> ParseResponseFields(string response)
		{
			// Splits on & and then on every =, taking the first piece as key and the second as
			// value: "a=b=c" gives a → b, and a bare "a" gives a → null. A repeated key makes
			// ToDictionary throw.
			return response.Split('&').Select(f => f.Split('=')).ToDictionary(q => q.FirstOrDefault(), q => q.Skip(1).FirstOrDefault());
		}

		bool GetBoolField(Dictionary<string, string> fields, string key)
		{
			// Only the exact lowercase text true counts; a missing key is false.
			return fields.ContainsKey(key) && fields[key] == "true";
		}

		string GetStringField(Dictionary<string, string> fields, string key)
		{
			// A missing key yields an empty string, while a key present without = still yields
			// null.
			if (!fields.ContainsKey(key))
			{
				return string.Empty;
			}

			return fields[key];
		}
	}

	public class TwitterAccessTokenRequest
	{
		public string oauth_verifier { get; set; }

		public override string ToString()
		{
			return string.Format("[TwitterAccessTokenRequest: oauth_verifier={0}]", oauth_verifier);
		}
	}

	public class TwitterAccessTokenResponse
	{
		public string oauth_token { get; set; }
		public string user_id { get; set; }
		public string screen_name { get; set; }

		public override string ToString()
		{
			return string.Format("[TwitterAccessTokenResponse: oauth_token={0}, user_id={1}, screen_name={2}]", oauth_token, user_id, screen_name);
		}
	}

	// List of non-deprecated fields https://dev.twitter.com/rest/reference/get/account/verify_credentials
	public class TwitterProfile
	{
		public string id_str { get; set; }
		public string name { get; set; }
		public string screen_name { get; set; }
		public string profile_image_url_https { get; set; }

		public override string ToString()
		{
			return string.Format("[TwitterProfile: id_str={0}, name={1}, screen_name={2}, profile_image_url_https={3}]", id_str, name, screen_name, profile_image_url_https);
		}
	}

	// List of non-deprecated fields https://dev.twitter.com/rest/reference/get/statuses/user_timeline
	public class TwitterUrlEntity
	{
		public string url { get; set; }
		public string expanded_url { get; set; } // full url

		public override string ToString()
		{
			return string.Format("[TwitterUrlEntity: url={0}, expanded_url={1}]", url, expanded_url);
		}
	}

	// List of non-deprecated fields https://dev.twitter.com/rest/reference/get/statuses/user_timeline
	public class TwitterEntities
	{
		public TwitterUrlEntity[] urls { get; set; }

		public override string ToString()
		{
			return string.Format("[TwitterEntities: urls={0}]", urls.Array2String());
		}
	}

	// List of non-deprecated fields https://dev.twitter.com/rest/reference/get/statuses/user_timeline
	public class Tweet
	{
		public string created_at { get; set; }
		/// <summary>
		/// Used as the max_id cursor in GetUserTimelineLinks.
		/// </summary>
		public long id { get; set; }
		public TwitterEntities entities { get; set; }
		public string lang { get; set; } // https://dev.twitter.com/rest/reference/get/account/settings

		public override string ToString()
		{
			return string.Format("[Tweet: created_at={0}, id={1}, entities={2}, lang={3}]", created_at, id, entities, lang);
		}
	}
}
