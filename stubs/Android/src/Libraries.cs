// Stand-ins for the Android libraries that the app's Android code calls: the support libraries,
// Google Play services, Plugin.CurrentActivity, Plugin.Iconize.Droid, FFImageLoading's Android
// renderer, Facebook's SDK and Crashlytics. Facebook sign-in signs in one local test user, whose
// access token the stand-in Graph server accepts.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Support.V4.App
{
    public class NotificationCompat
    {
        public class Builder
        {
            readonly Notification notification = new Notification();

            public Builder(Context context, string channelId) => notification.ChannelId = channelId;

            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            /// <summary>
            /// The icon is dropped in this stub, while the support library's builder sets it on the
            /// notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            /// <summary>
            /// Ignored in this stub; the support library marks the notification so that a tap on it
            /// removes it.
            /// </summary>
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Notification Build() => notification;
        }
    }

    public class NotificationManagerCompat
    {
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

        /// <summary>
        /// Nothing reaches a status bar: the notification is only kept under the key tag:id (tag
        /// "chat", id 3 gives "chat:3"), so a later Notify with the same tag and id replaces it, as
        /// Android does.
        /// </summary>
        public void Notify(string tag, int id, Notification notification)
        {
            lock (AndroidSystem.Notifications)
                AndroidSystem.Notifications[tag + ":" + id] = notification;
            Util.Log.Info("NotificationManager", $"notify {tag}:{id} {notification}");
        }

        public void Cancel(string tag, int id)
        {
            lock (AndroidSystem.Notifications)
                AndroidSystem.Notifications.Remove(tag + ":" + id);
        }
    }
}

namespace Android.Support.V4.Graphics
{
    public static class PaintCompat
    {
        /// <summary>The stand-in's font has a glyph for every text.</summary>
        public static bool HasGlyph(Paint paint, string text) => true;
    }
}

namespace Android.Support.V4.View
{
    public class GestureDetectorCompat : GestureDetector
    {
        public GestureDetectorCompat(Context context, IOnGestureListener listener) : base(context, listener) { }
    }
}

namespace Android.Support.V4.Widget
{
    public static class CompoundButtonCompat
    {
        /// <summary>
        /// Does nothing in this stub, while the support library applies the tint to the button's
        /// drawable.
        /// </summary>
        public static void SetButtonTintList(Android.Widget.CompoundButton button, Android.Content.Res.ColorStateList tint) { }
    }
}

namespace Android.Support.V7.Widget
{
    public class AppCompatCheckBox : Android.Widget.CompoundButton
    {
        public AppCompatCheckBox(Context context) : base(context) { }
    }

    public class AppCompatButton : Android.Widget.Button
    {
        public AppCompatButton(Context context) : base(context) { }
    }
}

namespace Android.Gms.Common.Apis
{
    public class GoogleApiClient : Java.Lang.Object
    {
    }
}

namespace Android.Gms.Auth.Api.SignIn
{
    public class GoogleSignInAccount : Java.Lang.Object
    {
        public string IdToken { get; set; }
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public Android.Net.Uri PhotoUrl { get; set; }
    }

    public class GoogleSignInOptions
    {
        public class Builder
        {
            readonly GoogleSignInOptions options = new GoogleSignInOptions();

            /// <summary>
            /// The server client ID is ignored in this stub, while the library builds options that
            /// ask for an ID token meant for that server; the scopes are ignored the same way.
            /// </summary>
            public Builder RequestIdToken(string serverClientId) => this;

            public Builder RequestScopes(params string[] scopes) => this;

            public GoogleSignInOptions Build() => options;
        }
    }

    public class GoogleSignInClient
    {
        public const string SignInAction = "com.google.android.gms.auth.GOOGLE_SIGN_IN";

        public Intent SignInIntent => new Intent(SignInAction);

        /// <summary>The account signed in before, without asking the user; null when none is.</summary>
        public GoogleSignInAccount SilentSignIn() => GoogleSignIn.LastSignedInAccount;

        public void SignOut() => GoogleSignIn.LastSignedInAccount = null;
    }

    /// <summary>
    /// Google sign-in as the local test user, whose ID token the stand-in Hermes server accepts.
    /// </summary>
    public static class GoogleSignIn
    {
        public const string TestUserIdToken = "local-test-user-google-id-token";
        const string ExtraAccount = "googleSignInAccount";

        internal static GoogleSignInAccount LastSignedInAccount { get; set; }

        public static GoogleSignInClient GetClient(Activity activity, GoogleSignInOptions options) => new GoogleSignInClient();

        internal static Intent TestUserResult()
        {
            LastSignedInAccount = new GoogleSignInAccount { IdToken = TestUserIdToken, Id = "2002", DisplayName = "Local Test User" };
            return new Intent().PutExtra(ExtraAccount, LastSignedInAccount);
        }

        public static GoogleSignInAccount GetSignedInAccountFromIntent(Intent data) => data?.Extras.Get(ExtraAccount) as GoogleSignInAccount;
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }
    }

    public class CrossCurrentActivity : ICurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CrossCurrentActivity();

        public Activity Activity { get; set; }
    }
}

namespace Plugin.Iconize.Droid
{
    public static class IconizeExtensions
    {
        public static Typeface ToTypeface(this IIconModule module, Context context) => Typeface.Create(module.FontPath, TypefaceStyle.Normal);
    }
}

namespace FFImageLoading.Forms.Platform
{
    public class CachedImageRenderer : Xamarin.Forms.Platform.Android.ViewRenderer<CachedImage, Android.Widget.ImageView>
    {
        public CachedImageRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<CachedImage> e)
        {
            base.OnElementChanged(e);
            // Only an empty image view is made: the element's source is never loaded, unlike
            // FFImageLoading's renderer.
            if (Control == null && e.NewElement != null)
                SetNativeControl(new Android.Widget.ImageView(Context));
        }
    }
}

namespace Xamarin.Facebook
{
    public class FacebookException : Java.Lang.Exception
    {
        public FacebookException(string message) : base(message) { }
    }

    public interface ICallbackManager
    {
        bool OnActivityResult(int requestCode, int resultCode, Intent data);
    }

    public static class CallbackManagerFactory
    {
        public static ICallbackManager Create() => new CallbackManager();

        class CallbackManager : ICallbackManager
        {
            /// <summary>
            /// Every result counts as handled in this stub, while the SDK's callback manager
            /// returns true only for the request codes it handles.
            /// </summary>
            public bool OnActivityResult(int requestCode, int resultCode, Intent data) => true;
        }
    }

    public interface IFacebookCallback
    {
        void OnSuccess(Java.Lang.Object result);
        void OnCancel();
        void OnError(FacebookException error);
    }

    public class AccessToken : Java.Lang.Object
    {
        /// <summary>The token of the local test user, which the stand-in Graph server accepts.</summary>
        public const string TestUserToken = "local-test-user-facebook-token";

        public AccessToken(string token) => Token = token;

        public string Token { get; }

        public static AccessToken CurrentAccessToken { get; internal set; }
    }
}

namespace Xamarin.Facebook.Login
{
    public class LoginResult : Java.Lang.Object
    {
        public LoginResult(AccessToken accessToken) => AccessToken = accessToken;
        public AccessToken AccessToken { get; }
    }

    public class LoginManager
    {
        public static LoginManager Instance { get; } = new LoginManager();

        IFacebookCallback callback;

        /// <summary>What the next sign-in does: sign the test user in, or cancel.</summary>
        public bool CancelNextLogIn { get; set; }

        public void RegisterCallback(ICallbackManager callbackManager, IFacebookCallback callback) => this.callback = callback;

        /// <summary>Signs in the local test user at once, as a user who accepts would.</summary>
        public void LogInWithReadPermissions(Activity activity, ICollection<string> permissions)
        {
            Android.Util.Log.Info("LoginManager", "LogInWithReadPermissions " + string.Join(",", permissions ?? new string[0]));
            if (CancelNextLogIn)
            {
                CancelNextLogIn = false;
                callback?.OnCancel();
                return;
            }
            AccessToken.CurrentAccessToken = new AccessToken(AccessToken.TestUserToken);
            callback?.OnSuccess(new LoginResult(AccessToken.CurrentAccessToken));
        }

        public void LogOut() => AccessToken.CurrentAccessToken = null;
    }
}

namespace Xamarin.Facebook.AppEvents
{
    /// <summary>Keeps the logged events, as the SDK's queue would before sending them.</summary>
    public class AppEventsLogger
    {
        public static readonly List<string> LoggedEvents = new List<string>();

        public static AppEventsLogger NewLogger(Context context, string applicationId = null) => new AppEventsLogger();

        public void LogEvent(string eventName) => LogEvent(eventName, null);

        public void LogEvent(string eventName, Android.OS.Bundle parameters)
        {
            var logged = parameters == null ? eventName : eventName + " " + parameters;
            lock (LoggedEvents)
                LoggedEvents.Add(logged);
            Android.Util.Log.Info("AppEventsLogger", logged);
        }
    }
}

namespace Crashlytics
{
    public static class Crashlytics
    {
        /// <summary>
        /// Writes at Info level under the tag Crashlytics whatever the priority, and keeps nothing
        /// for crash reports, while the Crashlytics SDK logs with the given priority and tag and
        /// adds the message to the report.
        /// </summary>
        public static void Log(int priority, string tag, string msg) => Android.Util.Log.Info("Crashlytics", $"{priority} {tag}: {msg}");
    }
}
