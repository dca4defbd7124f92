using Android.App;
using Android.Content;
using Hermes.Forms;
using Plugin.CurrentActivity;
using Xamarin.Forms;

namespace Hermes.Droid
{
    /// <summary>
    /// Shares through Android's app chooser; the chosen app is reported to
    /// ShareSelectionBroadcastReceiver with the shared URL.
    /// </summary>
    public class OtherAppHelper : IOtherAppHelper
    {
        public void ShareUrl(string url, string subject, VisualElement ve, string app = null)
        {
            var context = CrossCurrentActivity.Current.Activity;
            var share = new Intent(Intent.ActionSend).SetType("text/plain")
                .PutExtra(Intent.ExtraSubject, subject)
                .PutExtra(Intent.ExtraText, url);
            var chosen = new Intent(context, typeof(ShareSelectionBroadcastReceiver))
                .PutExtra(ShareSelectionBroadcastReceiver.ExtraUrl, url);
            var pendingIntent = PendingIntent.GetBroadcast(context, 0, chosen, PendingIntentFlags.UpdateCurrent);
            context.StartActivity(Intent.CreateChooser(share, AppResources.AndroidShareTitle, pendingIntent.IntentSender));
        }

        /// <summary>Android offers every app in its chooser, so no app is listed on its own.</summary>
        public bool HasApp(string appName)
        {
            return false;
        }
    }
}
