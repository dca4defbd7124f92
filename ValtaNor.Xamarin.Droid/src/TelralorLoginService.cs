/*
 * Starts a Facebook login with read permissions from the current activity and reports the outcome
 * to the FacebookLoginSettings it was given. The activity must implement IFacebookResultReceiver
 * to supply the callback manager on which the result callback is registered. The callback passes
 * on the current access token through SendCompleted, and every other outcome goes through
 * SendCanceled.
 */
using System;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Xamarin.Facebook;
using Xamarin.Facebook.Login;
using Plugin.CurrentActivity;

namespace ValtaNor.Xamarin.Droid
{
    public interface IFacebookResultReceiver
    {
        ICallbackManager GetFacebookCallbackManager();
    }

    public class FacebookLogin : IFacebookLogin
    {
        /// <summary>
        /// The tag labels this class's warnings.
        /// </summary>
        private static readonly string Tag = Log.CreateLogTag(typeof(FacebookLogin));

        public void ShowLoginView(FacebookLoginSettings settings)
        {
            var activity = CrossCurrentActivity.Current.Activity;

            var resultReceiver = activity as IFacebookResultReceiver;
            // If the activity does not supply a callback manager, or settings is null, only a
            // warning is logged and the settings get neither a completion nor a cancel.
            if (resultReceiver != null && settings != null)
            {
                // Logging out first clears any existing access token, so the token that OnSuccess
                // reads comes from this login.
                LoginManager.Instance.LogOut();
                LoginManager.Instance.RegisterCallback(resultReceiver.GetFacebookCallbackManager(), new FacebookCallback<LoginResult>(settings));

                LoginManager.Instance.LogInWithReadPermissions(activity, settings.ReadPermissions);
            } else {
                Log.Warn(Tag, string.Format("Failed to show login view with activity={0}", activity));
            }

        }
    }

    /// <summary>
    /// The type parameter, the Facebook result type, is never used.
    /// </summary>
    class FacebookCallback<TResult> : Java.Lang.Object, IFacebookCallback where TResult : Java.Lang.Object
    {
        readonly FacebookLoginSettings Owner;

        public FacebookCallback(FacebookLoginSettings owner)
        {
            Owner = owner;
        }

        public void OnSuccess(Java.Lang.Object obj)
        {
            // OnSuccess ignores the result object and reads the global current access token
            // instead. A missing or empty token is reported as a cancel.
            if (AccessToken.CurrentAccessToken != null && !string.IsNullOrEmpty(AccessToken.CurrentAccessToken.Token))
            {
                Owner.SendCompleted(AccessToken.CurrentAccessToken.Token);
            } else {
                Owner.SendCanceled();
            }
        }

        public void OnCancel()
        {
            Owner.SendCanceled();
        }

        public void OnError(FacebookException fbException)
        {
            // Errors are reported to the settings the same way as a cancel, and the exception is
            // not passed on.
            Owner.SendCanceled();
        }

    }
}
