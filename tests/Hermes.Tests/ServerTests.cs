/*
 * Runs HermesClient and FacebookClient calls against the server at HConstants.HermesServerAddress,
 * with no app shown. Each call goes through TestEnvironment.Next, which is given a hook for the
 * result event and the call to start, and the test awaits the value that event hands over. Guest
 * sign-up stores its provider and token in Settings, and the second authentication replaces that
 * token.
 */
using System.Threading.Tasks;
using Hermes.Forms;
using ValtaNor.Core;
using Xunit;
using static Hermes.Tests.TestEnvironment;

namespace Hermes.Tests
{
    /// <summary>The app's own clients against the stand-in server.</summary>
    public class ServerTests
    {
        static async Task<HermesClient> SignedUpGuest()
        {
            var client = new HermesClient(HConstants.HermesServerAddress);
            // Sign-up counts as done only when Authenticated fires, so callers get a client that
            // already holds a token.
            await Next<string>(h => client.Authenticated += (p, e, token) => h(token), client.GuestSignUp);
            return client;
        }

        [Fact]
        public async Task GuestSignsUpThenAuthenticatesWithItsToken()
        {
            var client = await SignedUpGuest();
            Assert.Equal("guest", Settings.ExternalTokenProvider);
            var firstToken = Settings.AuthToken;

            // Authenticating again with the stored external token must give a new token and write
            // it to Settings.
            var token = await Next<string>(h => client.Authenticated += (p, e, t) => h(t),
                () => client.Authenticate(new HermesAuthenticateRequest { provider = "guest", externalToken = Settings.ExternalToken }));
            Assert.False(string.IsNullOrEmpty(token));
            Assert.NotEqual(firstToken, token);
            Assert.Equal(token, Settings.AuthToken);
        }

        [Fact]
        public async Task UnknownGuestTokenIsUserNotFound()
        {
            var client = new HermesClient(HConstants.HermesServerAddress);
            // An unknown guest token raises UserNotFound with the same request instead of
            // Authenticated.
            var request = await Next<HermesAuthenticateRequest>(h => client.UserNotFound += r => h(r),
                () => client.Authenticate(new HermesAuthenticateRequest { provider = "guest", externalToken = "guest-unknown" }));
            Assert.Equal("guest-unknown", request.externalToken);
        }

        [Fact]
        public async Task FacebookGivesTheGrantedPermissionsAndTheFriendsWhoUseTheApp()
        {
            var facebook = new FacebookClient { AccessToken = Xamarin.Facebook.AccessToken.TestUserToken };
            var permissions = await Next<FacebookPermission[]>(h => facebook.GetPermissionsSuccess += p => h(p), facebook.GetPermissions);
            Assert.Contains(permissions, p => p.permission == "user_posts" && p.status == "granted");
            // The test user has no friends using the app, so the friend list is empty.
            Assert.Empty(await Next<FacebookProfile[]>(h => facebook.GetFriendsSuccess += f => h(f), facebook.GetFriends));
        }
    }
}
