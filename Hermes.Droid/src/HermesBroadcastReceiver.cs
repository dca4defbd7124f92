/*
 * Handles the broadcasts that keep notifications going: after boot it schedules notifications
 * again, and on the app's send action it runs the notification flow.
 */
using Android.App;
using Android.Content;
using ValtaNor.Core;
using Hermes.Forms;
using Android.OS;
using Xamarin.Forms;

namespace Hermes.Droid
{
    /// <summary>
    /// The filter names only boot completed, so the send-notification action reaches this receiver
    /// only when an intent is addressed to it directly.
    /// </summary>
    [BroadcastReceiver]
    [IntentFilter(new [] { Intent.ActionBootCompleted })]
    public class HermesBroadcastReceiver : BroadcastReceiver
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(HermesBroadcastReceiver));

        public override void OnReceive(Context context, Intent intent)
        {
            // Globals, Forms and the history database's file helper are set up before the switch,
            // because a broadcast can arrive while no activity has done so.
            MainActivity.InitGlobals(context);
            Log.Debug(Tag, $"OnReceive with intent={intent}");

            Xamarin.Forms.Forms.Init(context, (Bundle) null);
            HistoryDatabase.FileHelper = new FileHelper();
            
            switch (intent.Action)
            {
                case Intent.ActionBootCompleted:
                    NotificationsHelper.Schedule(context);
                    break;
                case NotificationsHelper.SendNotificationAction:
                    ArticleNotificationSender.SendNotification(context);
                    break;
                default:
                    Log.Error(Tag, $"OnReceive unknown intent={intent}");
                    break;
            }
        }
    }
}
