/*
 * Keeps the app's sign-in state. It loads saved provider-token details from Settings and signs up
 * as a guest when none are usable. Otherwise it runs a Facebook or Google login to get a token,
 * external id, name and picture. Each provider result goes through OnConnectedToExternalProvider,
 * which either links the current guest to the new provider (while Connecting is true) or
 * authenticates through HermesClient. HermesClient events steer the next step: Authenticated ends
 * the attempt, UserNotFound resets the account and starts over, and ExternalAuthenticationFailed
 * reruns the provider login while holding the pending retry action.
 */
using System;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Hermes.Forms;
using Xamarin.Forms;

using Log = ValtaNor.Core.Log;

namespace Hermes.Forms
{
	public class AccountConnector
	{
		private static readonly string Tag = Log.CreateLogTag(typeof(AccountConnector));

		public delegate void SignInCanceledHandler();
		public delegate void AuthenticationNetworkFailedHandler();

		/// <summary>
		/// Backs Connecting. While true, a finished provider login links the guest through
		/// ConnectGuestUser instead of authenticating, and the new details reach Settings only when
		/// the server accepts or rejects the link.
		/// </summary>
		private bool _connecting;

		private HermesClient HermesClient;
		private FacebookClient FacebookClient;

		/// <summary>
		/// These in-memory copies of the account details are filled by LoadConnectionDetails and by
		/// the provider callbacks, and written back only by SaveConnectionDetails.
		/// </summary>
		private string ExternalTokenProvider;
		private string ExternalToken;
		private string ExternalId;
		private string UserName;
		private string UserPictureUrl;

		public bool Connecting { get { return _connecting; } set { _connecting = value; } }

		private FacebookLoginSettings FacebookLoginSettings;
		private GoogleLoginView GoogleLoginView;
		/// <summary>
		/// ConnectingWithGoogle assigns Content without a null check, so this must be set before
		/// any Google login; OnExternalAuthenticationFailed does nothing further while it is null.
		/// </summary>
		public ContentView LoginViewPlaceHolder { get; set; }
		/// <summary>
		/// Holds the retry action from an external-auth failure until the provider login succeeds
		/// again; it is then handed to Authenticate and cleared.
		/// </summary>
		private Action ActionFollowingExternalReauthentication;
		/// <summary>
		/// FinalizeSignIn resets this to zero; only the first failure since then tries a silent
		/// Google login.
		/// </summary>
		private int ExternalAuthenticationFailureCount;

		public event SignInCanceledHandler SignInCanceled;
		public event AuthenticationNetworkFailedHandler AuthenticationNetworkFailed;

		/// <summary>
		/// The Authenticated handler ignores its three arguments and only ends the sign-in attempt.
		/// </summary>
		public AccountConnector(HermesClient hermesClient)
		{
			HermesClient = hermesClient;
			HermesClient.UserNotFound += OnUserNotFound;
			HermesClient.ExternalAuthenticationFailed += OnExternalAuthenticationFailed;
			HermesClient.ConnectGuestUserSuccess += OnConnectGuestUserSuccess;
			HermesClient.ConnectGuestUserFailed += OnConnectGuestUserFailed;
			HermesClient.Authenticated += (p, e, a) => {
				FinalizeSignIn();
			};
			HermesClient.AuthenticationFailed += OnHermesAuthenticationFailed;

			FacebookClient = new FacebookClient();
			FacebookClient.GetProfileSuccess += OnFacebookProfile;
		}

		/// <summary>
		/// Ends a sign-in attempt whatever the outcome: it resets the failure count, drops the
		/// pending retry and clears Connecting. The token fields are refilled from Settings only
		/// when either is empty, so an unsaved provider token stays in memory. The login view is
		/// removed on the main thread because callers may run elsewhere.
		/// </summary>
		public void FinalizeSignIn()
		{
			Log.Debug(Tag, "FinalizeSignIn");
			ExternalAuthenticationFailureCount = 0;
			if (string.IsNullOrEmpty(ExternalTokenProvider) || string.IsNullOrEmpty(ExternalToken)) {
				ExternalTokenProvider = Settings.ExternalTokenProvider;
				ExternalToken = Settings.ExternalToken;
			}
			ActionFollowingExternalReauthentication = null;
			Connecting = false;

			if (LoginViewPlaceHolder != null) {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					LoginViewPlaceHolder.Content = null;
				});
			}
		}

		/// <summary>
		/// Saved details are usable when provider and token are both present and the provider is
		/// guest, or Facebook or Google with external id, name and picture URL all present. Usable
		/// details go straight to OnConnectedToExternalProvider; otherwise a new guest sign-up is
		/// started without awaiting it.
		/// </summary>
		public void InitAccount()
		{
			LoadConnectionDetails();
			if (!string.IsNullOrEmpty(ExternalTokenProvider) && !string.IsNullOrEmpty(ExternalToken)) {
				if (ExternalTokenProvider == HConstants.GuestProvider ||
				    (ExternalTokenProvider == HConstants.FacebookProvider || ExternalTokenProvider == HConstants.GoogleProvider) &&
				    (!string.IsNullOrEmpty(ExternalId) && !string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(UserPictureUrl))) {
					Log.Debug(Tag, $"Existing authentication details with ExternalTokenProvider={ExternalTokenProvider}, ExternalId={ExternalId}, UserName={UserName}");
					OnConnectedToExternalProvider();
					return;
				}
			}

			Log.Debug(Tag, "No authentication details. Signing up as guest...");
			HermesClient.GuestSignUp().Forget();
		}

		public void LoadConnectionDetails()
		{
			// When no provider is stored but an earlier guest token is, that token becomes the
			// active account in Settings before the fields are read, so the old guest is reused
			// instead of a new one being created.
			if (string.IsNullOrEmpty(Settings.ExternalTokenProvider) && !string.IsNullOrEmpty(Settings.GuestExternalToken)) {
				Settings.ExternalTokenProvider = HConstants.GuestProvider;
				Settings.ExternalToken = Settings.GuestExternalToken;
				Log.Debug(Tag, "LoadConnectionDetails reuse guest account");
			}
			ExternalTokenProvider = Settings.ExternalTokenProvider;
			ExternalToken = Settings.ExternalToken;
			ExternalId = Settings.ExternalId;
			UserName = Settings.UserName;
			UserPictureUrl = Settings.UserPictureUrl;
		}

		private void SaveConnectionDetails()
		{
			Settings.ExternalTokenProvider = ExternalTokenProvider;
			Settings.ExternalToken = ExternalToken;
			Settings.ExternalId = ExternalId;
			Settings.UserName = UserName;
			Settings.UserPictureUrl = UserPictureUrl;
		}

		/// <summary>
		/// Handlers are detached from the previous settings object first, so a late event from an
		/// earlier login no longer reaches this connector.
		/// </summary>
		public void ConnectingWithFacebook()
		{
			Log.Debug(Tag, "ConnectingWithFacebook");

			if (FacebookLoginSettings != null) {
				FacebookLoginSettings.Completed -= OnFacebookLoginCompleted;
				FacebookLoginSettings.Canceled -= OnLoginCanceled;
			}

			FacebookLoginSettings = new FacebookLoginSettings();
			FacebookLoginSettings.Completed += OnFacebookLoginCompleted;
			FacebookLoginSettings.Canceled += OnLoginCanceled;
			DependencyService.Get<IFacebookLogin>().ShowLoginView(FacebookLoginSettings);
		}

		/// <summary>
		/// Only the token is known at this point; the profile fields arrive in OnFacebookProfile,
		/// which continues the flow.
		/// </summary>
		public void OnFacebookLoginCompleted(object sender, string token)
		{
			Log.Debug(Tag, "OnFacebookLoginCompleted");
			ExternalToken = token;
			ExternalTokenProvider = HConstants.FacebookProvider;
			FacebookClient.AccessToken = token;
			FacebookClient.GetProfile().Forget();
		}

		/// <summary>
		/// Shared by both providers. FinalizeSignIn runs before SignInCanceled is raised, so
		/// listeners already see Connecting as false.
		/// </summary>
		private void OnLoginCanceled(object sender, EventArgs e)
		{
			Log.Debug(Tag, "OnLoginCanceled");
			FinalizeSignIn();
			SignInCanceled?.Invoke();
		}

		/// <summary>
		/// silent is passed to the view's Silent flag; the view is shown by placing it in
		/// LoginViewPlaceHolder.
		/// </summary>
		public void ConnectingWithGoogle(bool silent = false)
		{
			Log.Debug(Tag, $"ConnectingWithGoogle with silent={silent}");

			if (GoogleLoginView != null) {
				GoogleLoginView.Completed -= OnGoogleLoginCompleted;
				GoogleLoginView.Canceled -= OnLoginCanceled;
			}

			GoogleLoginView = new GoogleLoginView() { Scopes = HConstants.GoogleScopes, Silent = silent };
			GoogleLoginView.Completed += OnGoogleLoginCompleted;
			GoogleLoginView.Canceled += OnLoginCanceled;
			LoginViewPlaceHolder.Content = GoogleLoginView;
		}

		/// <summary>
		/// The Google result carries the token and profile together, so unlike the Facebook path
		/// this continues at once.
		/// </summary>
		public void OnGoogleLoginCompleted(object sender, GoogleLoginResult result)
		{
			Log.Debug(Tag, $"OnGoogleLoginCompleted with result={result}");
			ExternalToken = result.IdToken;
			ExternalTokenProvider = HConstants.GoogleProvider;
			ExternalId = result.UserID;
			UserName = result.Name;
			UserPictureUrl = result.ImageUrl;
			if (!Connecting) {
				SaveConnectionDetails();
			}
			OnConnectedToExternalProvider();
		}

		/// <summary>
		/// Sends the in-memory provider and token. The continuation reports only faulted or
		/// canceled tasks, as AuthenticationNetworkFailed.
		/// </summary>
		private void Authenticate(Action retryAction = null)
		{
			HermesAuthenticateRequest request = new HermesAuthenticateRequest() {
				provider = ExternalTokenProvider,
				externalToken = ExternalToken,
			};
			HermesClient.Authenticate(request, retryAction).ContinueWith(t => {
				if (t.IsFaulted || t.IsCanceled) {
					Log.Warn(Tag, "network error on authenticate");
					AuthenticationNetworkFailed?.Invoke();
				}
			});
		}

		/// <summary>
		/// Retries with the same in-memory token and passes HermesClient's retry action back to it.
		/// </summary>
		private void OnHermesAuthenticationFailed(Action retryAction)
		{
			Log.Warn(Tag, "OnHermesAuthenticationFailed");
			Authenticate(retryAction);
		}

		/// <summary>
		/// If the unknown user was the stored guest, the guest token is forgotten so
		/// LoadConnectionDetails cannot revive it. Then the account is reset and InitAccount starts
		/// over.
		/// </summary>
		private void OnUserNotFound(HermesAuthenticateRequest authenticateRequest)
		{
			Log.Warn(Tag, $"OnUserNotFound with authenticateRequest={authenticateRequest}");
			if (authenticateRequest.externalToken == Settings.GuestExternalToken) {
				Settings.GuestExternalToken = null;
			}
			Settings.ResetAccount();
			InitAccount();
		}

		/// <summary>
		/// The count rises even when no placeholder is set. On the main thread, Facebook reopens
		/// its login. Google tries silently on the first failure (count 1 &lt;= 1) and
		/// interactively from the second on (count 2). Any other provider, guest included, leaves
		/// the retry action stored without a login.
		/// </summary>
		private void OnExternalAuthenticationFailed(Action retryAction)
		{
			ExternalAuthenticationFailureCount++;

			if (LoginViewPlaceHolder == null) {
				Log.Warn(Tag, "OnExternalAuthenticationFailed and LoginViewPlaceHolder is not initialized");
				return;
			}

			Log.Debug(Tag, $"OnExternalAuthenticationFailed with retryAction={retryAction}");
			ActionFollowingExternalReauthentication = retryAction;
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
				switch (ExternalTokenProvider) {
					case HConstants.FacebookProvider:
						ConnectingWithFacebook();
						break;
					case HConstants.GoogleProvider:
						ConnectingWithGoogle(ExternalAuthenticationFailureCount <= 1);
						break;
				}
			});
		}

		/// <summary>
		/// The link was accepted, so the provider details kept in memory are now persisted.
		/// </summary>
		private void OnConnectGuestUserSuccess()
		{
			Log.Debug(Tag, "OnConnectGuestUserSuccess");
			SaveConnectionDetails();
			FinalizeSignIn();
		}

		private void OnConnectGuestUserFailed(int statusCode)
		{
			// On PreconditionFailed the provider details are saved and a normal authentication
			// with them is tried instead of the link.
			if (statusCode == (int)HermesStatusCodes.PreconditionFailed) {
				Log.Debug(Tag, $"Sign in with ExternalTokenProvider={ExternalTokenProvider}");
				SaveConnectionDetails();
				Authenticate();
			} else {
				Log.Warn(Tag, $"OnConnectGuestUserFailed with statusCode={statusCode}");
				// The unsaved external details are dropped, so the guest stays signed in as saved.
				LoadConnectionDetails();
				FinalizeSignIn();
			}
		}

		/// <summary>
		/// Fills the profile fields from the Graph profile, with the picture URL read from
		/// picture.data.url, then continues like the Google path.
		/// </summary>
		private void OnFacebookProfile(FacebookProfile me)
		{
			ExternalId = me.id;
			UserName = me.name;
			UserPictureUrl = me.picture.data.url;
			if (!Connecting) {
				SaveConnectionDetails();
			}
			OnConnectedToExternalProvider();
		}

		/// <summary>
		/// While Connecting, the guest is linked using the name, provider and token. Otherwise a
		/// pending retry is run on the main thread; the field is read by Authenticate before it is
		/// cleared.
		/// </summary>
		private void OnConnectedToExternalProvider()
		{
			if (Connecting) {
				HermesSignUpRequest request = new HermesSignUpRequest() {
					userName = UserName,
					provider = ExternalTokenProvider,
					externalToken = ExternalToken,
				};
				HermesClient.ConnectGuestUser(request).Forget();
			} else {
				if (ActionFollowingExternalReauthentication != null) {
					Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
						Authenticate(ActionFollowingExternalReauthentication);
						ActionFollowingExternalReauthentication = null;
					});
				} else {
					Authenticate();
				}
			}
		}

		/// <summary>
		/// The provider is read from Settings before ResetAccount, and InitAccount then reloads
		/// from the reset settings.
		/// </summary>
		public void SignOut()
		{
			DependencyService.Get<IAuthHelper>().SignOut(Settings.ExternalTokenProvider);
			Settings.ResetAccount();
			InitAccount();
		}
	}
}
