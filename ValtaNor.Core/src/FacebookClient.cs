/*
 * Calls the Facebook Graph API over a single HttpClient, with the settable AccessToken placed in
 * each query string, and reports results through events instead of return values. Each Get method
 * deserializes the JSON body through JsonConvert, which must already be initialised, and raises
 * its success event; GetProfile and GetPermissions raise Failure with the HTTP status, while
 * GetFriends and GetPostedLinks only log a failed status. The base URL comes from an environment
 * variable, with the public Graph host as the default. Every URI is passed through HideAccessToken
 * before it is logged. The plain classes below mirror the JSON by lowercase property names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ValtaNor.Core
{
    // http://developers.facebook.com/docs/graph-api
    public class FacebookClient
    {
        static readonly string Tag = Log.CreateLogTag(typeof(FacebookClient));

        /// <summary>
        /// Matches the parameter up to the next '&amp;' or the end of the string, so only the token
        /// value is masked.
        /// </summary>
        static readonly Regex AccessTokenRegex = new Regex("access_token=[^&]*");

        /// <summary>
        /// Created once per client and used for every request it makes.
        /// </summary>
        readonly HttpClient HttpClient;

        /// <summary>
        /// Read once, when the type is initialised; an unset variable falls back to the public
        /// Graph host.
        /// </summary>
        static readonly string GraphApi = Environment.GetEnvironmentVariable("HERMES_FACEBOOK_GRAPH_API") ?? "https://graph.facebook.com";

        /// <summary>
        /// Put into every request URI by string.Format, so it must be set before any Get method is
        /// called.
        /// </summary>
        public string AccessToken { get; set; }

        public delegate void GetProfileSuccessHandler(FacebookProfile profile);
        public event GetProfileSuccessHandler GetProfileSuccess;

        public delegate void GetPermissionsSuccessHandler(FacebookPermission[] permissions);
        public event GetPermissionsSuccessHandler GetPermissionsSuccess;

        public delegate void GetFriendsSuccessHandler(FacebookProfile[] friends);
        public event GetFriendsSuccessHandler GetFriendsSuccess;

        public delegate void GetPostedLinksSuccessHandler(string[] links);
        public event GetPostedLinksSuccessHandler GetPostedLinksSuccess;

        /// <summary>
        /// Raised with the numeric HTTP status, and only by GetProfile and GetPermissions.
        /// </summary>
        public delegate void FailureHandler(int statusCode);
        public event FailureHandler Failure;

        public FacebookClient()
        {
            // A response body larger than 256000 bytes makes SendAsync throw while it buffers the
            // content.
            HttpClient = new HttpClient()
            {
                MaxResponseContentBufferSize = 256000
            };
        }

        /// <summary>
        /// e.g. "/me?access_token=abc&amp;fields=name" is logged as
        /// "/me?access_token=***&amp;fields=name"; null passes through unchanged.
        /// </summary>
        static string HideAccessToken(string uri)
        {
            return uri == null ? null : AccessTokenRegex.Replace(uri, "access_token=***");
        }

        // http://developers.facebook.com/docs/graph-api/reference/v21.0/user
        public async Task GetProfile()
        {
            // One call asks for the name, a 200x200 picture and the permissions edge, which fill
            // FacebookProfile.picture and FacebookProfile.permissions.
            var uri = GraphApi + string.Format("/me?access_token={0}&fields=name,picture.width(200).height(200),permissions", AccessToken);
            Log.Debug(Tag, "GetProfile uri=" + HideAccessToken(uri));
            var requestMessage = new HttpRequestMessage()
            {
                RequestUri = new Uri(uri),
                Method = HttpMethod.Get
            };
            // Network errors and timeouts throw from here to the caller; only a received
            // non-success status reaches the else branch and Failure.
            var response = await HttpClient.SendAsync(requestMessage);
            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                var profile = JsonConvert.DeserializeObject<FacebookProfile>(responseString);
                // Handlers run in the continuation after the await, on the caller's captured
                // context if there is one.
                GetProfileSuccess?.Invoke(profile);
            }
            else
            {
                var statusCode = (int)response.StatusCode;
                Log.Error(Tag, "GetProfile failed with statusCode=" + statusCode);
                Failure?.Invoke(statusCode);
            }
        }

        // http://developers.facebook.com/docs/graph-api/reference/v21.0/user/permissions
        public async Task GetPermissions()
        {
            var uri = GraphApi + string.Format("/me/permissions?access_token={0}", AccessToken);
            Log.Debug(Tag, "GetPermissions uri=" + HideAccessToken(uri));
            var requestMessage = new HttpRequestMessage()
            {
                RequestUri = new Uri(uri),
                Method = HttpMethod.Get
            };
            var response = await HttpClient.SendAsync(requestMessage);
            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                var pr = JsonConvert.DeserializeObject<FacebookPermissionsResponse>(responseString);
                // Subscribers get only the data array from the wrapper object.
                GetPermissionsSuccess?.Invoke(pr.data);
            }
            else
            {
                var statusCode = (int)response.StatusCode;
                Log.Error(Tag, "GetPermissions failed with statusCode=" + statusCode);
                Failure?.Invoke(statusCode);
            }
        }

        // http://developers.facebook.com/docs/graph-api/reference/v21.0/user/friends
        // Facebook hides list of all user's friends since April 30, 2014
        // Your app can only get the list of friends who also use the same app.
        public async Task GetFriends()
        {
            var uri = GraphApi + string.Format("/me/friends?access_token={0}&fields=name,picture.width(200).height(200)", AccessToken);
            Log.Debug(Tag, "GetFriends uri=" + HideAccessToken(uri));
            var requestMessage = new HttpRequestMessage()
            {
                RequestUri = new Uri(uri),
                Method = HttpMethod.Get
            };
            var response = await HttpClient.SendAsync(requestMessage);
            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                var friends = JsonConvert.DeserializeObject<FacebookFriendsResponse>(responseString);
                GetFriendsSuccess?.Invoke(friends.data);
            }
            else
            {
                var statusCode = (int)response.StatusCode;
                // A failed status is only logged, and no event is raised.
                Log.Error(Tag, "GetFriends failed with statusCode=" + statusCode);
            }
        }

        // http://developers.facebook.com/docs/graph-api/reference/v21.0/user/posts
        // Requires user_posts permission
        // https://developers.facebook.com/docs/facebook-login/review/#filereview
        // View Your Published Posts msut be approval by Facebook Login Review process
        // so not use this until approved.
        public async Task GetPostedLinks(int collectMax, int callMax, Func<string, bool> isValidLink)
        {
            // limit=150 asks for up to 150 posts per page; each later request uses paging.next as
            // the whole URI.
            var uri = GraphApi + string.Format("/me/feed?access_token={0}&limit=150&fields=type,created_time,link", AccessToken);
            var collected = new List<string>();
            int callCount = 0;
            bool isSuccess;
            // The loop stops after a failed call, when there is no next page, once collectMax
            // links are held, or after callMax requests. ++callCount runs only if the earlier
            // tests pass, so callMax 3 allows three requests, and callMax 0 or 1 still makes one.
            do
            {
                Log.Debug(Tag, "GetPostedLinks uri=" + HideAccessToken(uri));
                var requestMessage = new HttpRequestMessage()
                {
                    RequestUri = new Uri(uri),
                    Method = HttpMethod.Get
                };
                var response = await HttpClient.SendAsync(requestMessage);
                isSuccess = response.IsSuccessStatusCode;
                if (isSuccess)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<FacebookPostedLinksResponse>(responseString);
                    var posts = result.data;
                    // Keeps posts of type "link" that isValidLink accepts, skipping links already
                    // collected from earlier pages.
                    collected.AddRange(posts.Where(p => p.type == "link" && isValidLink(p.link) && !collected.Contains(p.link)).Select(p => p.link));
                    // A missing paging object or next link gives null, which ends the loop through
                    // the IsNullOrEmpty test.
                    uri = result.paging?.next;
                }
                else
                {
                    var statusCode = (int)response.StatusCode;
                    Log.Error(Tag, "GetPostedLinks failed with statusCode=" + statusCode);
                }
            }
            while (isSuccess && !String.IsNullOrEmpty(uri) && collected.Count < collectMax && ++callCount < callMax);

            if (isSuccess)
            {
                // Take trims surplus from the last page, e.g. collectMax 10 with 8 links and then
                // 5 more gives 10. A failure on any page discards everything collected and raises
                // no event.
                GetPostedLinksSuccess?.Invoke(collected.Take(collectMax).ToArray());
            }
        }
    }

    // http://developers.facebook.com/docs/graph-api/reference/v21.0/user
    public class FacebookProfile
    {
        public string id { get; set; }
        public string name { get; set; }
        public FacebookPicture picture { get; set; }
        /// <summary>
        /// Filled from the permissions field that GetProfile requests; it has the same data-wrapper
        /// shape as the /me/permissions reply.
        /// </summary>
        public FacebookPermissionsResponse permissions { get; set; }

        public override string ToString()
        {
            return $"[FacebookProfile: id={id}, name={name}, picture={picture}, permissions={permissions}]";
        }
    }

    public class FacebookPermissionsResponse
    {
        public FacebookPermission[] data { get; set; }

        public override string ToString()
        {
            // When data is null, ?. yields null, which interpolates as empty text.
            return $"[FacebookPermissionsResponse: data={data?.Array2String()}]";
        }
    }

    // http://developers.facebook.com/docs/graph-api/reference/v21.0/user/permissions
    public class FacebookPermission
    {
        public string permission { get; set; }
        public string status { get; set; }

        public override string ToString()
        {
            return $"[FacebookPermission: permission={permission}, status={status}]";
        }
    }

    // http://developers.facebook.com/docs/graph-api/reference/v21.0/user/picture
    public class FacebookPicture
    {
        public FacebookPictureData data { get; set; }

        public override string ToString()
        {
            return $"[FacebookPicture: data={data}]";
        }
    }

    // http://developers.facebook.com/docs/graph-api/reference/v21.0/user/picture
    public class FacebookPictureData
    {
        public bool is_silhouette { get; set; }
        public string url { get; set; }

        public override string ToString()
        {
            return $"[FacebookPictureData: is_silhouette={is_silhouette}, url={url}]";
        }
    }

    // https://developers.facebook.com/docs/graph-api/reference/user/posts
    public class FacebookPost
    {
        public string type { get; set; }
        public string created_time { get; set; }
        public string link { get; set; }

        public override string ToString()
        {
            return $"[FacebookPost: type={type}, created_time={created_time}, link={link}]";
        }
    }

    public class FacebookPaging
    {
        public string previous { get; set; }
        /// <summary>
        /// GetPostedLinks uses this value as the URI of its next request.
        /// </summary>
        public string next { get; set; }

        public override string ToString()
        {
            return $"[FacebookPaging: previous={previous}, next={next}]";
        }
    }

    public class FacebookFriendsResponse
    {
        public FacebookProfile[] data { get; set; }

        public override string ToString()
        {
            return $"[FacebookFriendsResponse: data={data?.Array2String()}]";
        }
    }

    public class FacebookPostedLinksResponse
    {
        public FacebookPost[] data { get; set; }
        public FacebookPaging paging { get; set; }

        public override string ToString()
        {
            return $"[FacebookPostedLinksResponse: data={data?.Array2String()}, paging={paging}]";
        }
    }
}
