/*
 * Ends the session of the provider an account was linked with: Facebook through its login manager,
 * or Google through a client built on the current activity.
 */
using Android.Gms.Auth.Api.SignIn;
using Hermes.Forms;
using Plugin.CurrentActivity;
using Xamarin.Facebook.Login;

namespace Hermes.Droid
{
    /// <summary>Signs out of the external provider that the account was connected with.</summary>
    public class AuthHelper : IAuthHelper
    {
        public void SignOut(string provider)
        {
            // A provider that matches neither constant does nothing.
            switch (provider)
            {
                case HConstants.FacebookProvider:
                    LoginManager.Instance.LogOut();
                    break;
                case HConstants.GoogleProvider:
                    GoogleSignIn.GetClient(CrossCurrentActivity.Current.Activity, new GoogleSignInOptions.Builder().Build()).SignOut();
                    break;
            }
        }
    }
}
