/*
 * Hosts the Forms app on Android and relays sign-in results. InitGlobals sets up process-wide
 * services, OnCreate builds App, and OnRestart runs its Init again. Facebook and Google sign-ins
 * started elsewhere get their results through OnActivityResult: Facebook through the callback
 * manager this activity owns, and Google through the single handler that GoogleLoginViewRenderer
 * registers.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common.Apis;
using Android.OS;
using Hermes.Forms;
using Plugin.Iconize;
using ValtaNor.Core;
using ValtaNor.Xamarin.Droid;
using ValtaNor.Xamarin.Forms;
using Xamarin.Facebook;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android.AppCompat;

namespace Hermes.Droid
{
    /// <summary>
    /// With SingleTop, a launch for the activity already on top goes to that instance. The listed
    /// configuration changes don't recreate it, so App and the registered callbacks survive
    /// rotation and locale changes.
    /// </summary>
    [Activity(Label = "Hermes", Icon = "@mipmap/notification_icon", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.Locale)]
    public class MainActivity : FormsAppCompatActivity, IFacebookResultReceiver, IGoogleResultReceiver
    {
        /// <summary>
        /// It is static, so it guards the one-time setup for the whole process, across activity
        /// instances and other entry points.
        /// </summary>
        private static bool GlobalsInitialized;

        private readonly ICallbackManager FacebookCallbackManager = CallbackManagerFactory.Create();
        private GoogleCallbackHandler GoogleCallback;
        private App App;

        /// <summary>
        /// What every entry point of the app needs before it runs the shared code: the logger, the
        /// JSON converter, the client version, Forms, the icon font and the platform services.
        /// </summary>
        public static void InitGlobals(Context context)
        {
            // This runs on every call, before the guard, so each caller's context gets Forms
            // initialised even when the rest is already done.
            Xamarin.Forms.Forms.Init(context, null);
            if (GlobalsInitialized) return;
            GlobalsInitialized = true;

            Log.Logger = new HandheldLogger();
            JsonConvert.Init(new NewtonsoftJsonConverter());
            HermesClient.ClientVersion = typeof(MainActivity).Assembly.GetName().Version.ToString(3) + Constants.AndroidVersionSuffix;

            TelralorIconCollection.Icons = HermesIconCollection.Icons;
            Iconize.SetModule(new TelralorIconModule());

            DependencyService.Register<IEmojiRendering, EmojiRendering>();
            DependencyService.Register<IScreen, Screen>();
            DependencyService.Register<IStore, Store>();
            DependencyService.Register<IFacebookLogin, FacebookLogin>();
            DependencyService.Register<ILocalize, LocalizeWithSettings>();
            DependencyService.Register<ICryptography, Cryptography>();
            DependencyService.Register<IDebugService, DebugService>();
            DependencyService.Register<IHttpClientSupport, HttpClientSupport>();
            DependencyService.Register<INativeViewHelper, NativeViewHelper>();
            DependencyService.Register<IUserEngagementTracker, UserEngagementTracker>();
            DependencyService.Register<IWebViewSupport, WebViewSupport>();
            DependencyService.Register<IFileHelper, FileHelper>();
            DependencyService.Register<INotificationsHelper, NotificationsHelper>();
            DependencyService.Register<IAuthHelper, AuthHelper>();
            DependencyService.Register<IOtherAppHelper, OtherAppHelper>();
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // InitGlobals runs before App is constructed, so the registrations already exist when
            // App's constructor runs.
            InitGlobals(this);
            App = new App(false);
            LoadApplication(App);
        }

        /// <summary>Back in front, from the launcher or a notification: the chat catches up with new history and a pending query.</summary>
        protected override void OnRestart()
        {
            base.OnRestart();
            // App was set in OnCreate, which Android runs before any restart of the same instance.
            App.Init();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Every result goes to the Facebook manager, whatever its requestCode.
            FacebookCallbackManager.OnActivityResult(requestCode, (int)resultCode, data);
            // The last handler registered through RegisterGoogleCallback receives the data of
            // every result, whatever its requestCode.
            GoogleCallback?.Invoke(data);
        }

        public ICallbackManager GetFacebookCallbackManager() => FacebookCallbackManager;

        public GoogleApiClient GetGoogleApiClient() => new GoogleApiClient();

        /// <summary>
        /// This replaces any earlier handler, so only one Google result receiver is kept.
        /// </summary>
        public void RegisterGoogleCallback(GoogleCallbackHandler callbackHandler) => GoogleCallback = callbackHandler;
    }
}
