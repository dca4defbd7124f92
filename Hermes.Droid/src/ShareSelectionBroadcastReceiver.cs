/*
 * Receives the callback sent after the user picks a target in a share chooser, and logs which app
 * got the shared URL. Setup and logging happen only when the chosen component is reported, which
 * Android does from 5.1 (API 22).
 */
using Android.Content;
using ValtaNor.Core;
using Hermes.Forms;
using Xamarin.Forms;

namespace Hermes.Droid
{
    [BroadcastReceiver]
    public class ShareSelectionBroadcastReceiver : BroadcastReceiver
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(ShareSelectionBroadcastReceiver));

        /// <summary>
        /// Key for the shared URL in the intent, also used as the parameter name in the analytics
        /// event.
        /// </summary>
        public const string ExtraUrl = "URL";
        
        public override void OnReceive(Context context, Intent intent)
        {
#pragma warning disable CA1416
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.LollipopMr1 &&
                intent.HasExtra(Intent.ExtraChosenComponent))
            {
                MainActivity.InitGlobals(context);
                Xamarin.Forms.Forms.Init(context, (Android.OS.Bundle) null);

                var url = intent.GetStringExtra(ExtraUrl);
                var targetInfo = intent.Extras.Get(Intent.ExtraChosenComponent);
                // An empty URL, or a chosen component that isn't a ComponentName, logs nothing.
                if (!string.IsNullOrEmpty(url) && targetInfo is Android.Content.ComponentName c)
                {
                    var targetAppName = c.PackageName;
                    Log.Debug(Tag, $"OnReceive shared to app={targetAppName}");
                    // The raw package name is logged before it is normalized.
                    targetAppName = OtherAppUtils.NormalizeAppName(targetAppName);
                    var analytics = DependencyService.Get<IUserEngagementTracker>();
                    analytics.LogEvent(HConstants.AnalyticsEventShareTo, new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "App", targetAppName },
                        { ExtraUrl, url }
                    });
                }
            }
#pragma warning restore CA1416
        }
    }
}
