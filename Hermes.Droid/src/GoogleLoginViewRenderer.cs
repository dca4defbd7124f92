/*
 * Runs Google sign-in once a GoogleLoginView is attached, and turns the account, or its absence,
 * into the view's completed or canceled event. The interactive path needs the activity to
 * implement IGoogleResultReceiver, because the handler registered here is what MainActivity calls
 * from OnActivityResult.
 */
using Android.Content;
using Android.Gms.Auth.Api.SignIn;
using Hermes.Forms;
using Plugin.CurrentActivity;
using Xamarin.Forms.Platform.Android;

namespace Hermes.Droid
{
    /// <summary>
    /// Signs in with Google when its view is shown: silently with the account signed in before,
    /// or through Google's sign-in screen, whose result the activity hands back.
    /// </summary>
    public class GoogleLoginViewRenderer : ViewRenderer<GoogleLoginView, Android.Views.View>
    {
        public GoogleLoginViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<GoogleLoginView> e)
        {
            base.OnElementChanged(e);
            // NewElement is null when the renderer is detached, so there is nothing to sign in.
            if (e.NewElement == null) return;

            var activity = CrossCurrentActivity.Current.Activity;
            // Asking for an ID token with the server client id is what fills IdToken in the
            // result.
            var options = new GoogleSignInOptions.Builder().RequestIdToken(HConstants.GoogleServerClientId).RequestScopes(e.NewElement.Scopes).Build();
            var client = GoogleSignIn.GetClient(activity, options);
            // The silent path reports straight away and never goes through the activity's result.
            if (e.NewElement.Silent)
            {
                Report(client.SilentSignIn());
                return;
            }
            (activity as IGoogleResultReceiver)?.RegisterGoogleCallback(data => Report(GoogleSignIn.GetSignedInAccountFromIntent(data)));
            activity.StartActivityForResult(client.SignInIntent, HConstants.SignInRequestCode);
        }

        private void Report(GoogleSignInAccount account)
        {
            // A null account is reported as a cancellation.
            if (account == null)
            {
                Element.SendCanceled();
                return;
            }
            Element.SendCompleted(new GoogleLoginResult
            {
                IdToken = account.IdToken,
                UserID = account.Id,
                Name = account.DisplayName,
                ImageUrl = account.PhotoUrl?.ToString(),
            });
        }
    }
}
