using System;
using Android.App;
using Android.Content;
using Hermes.Forms;

namespace Hermes.Droid
{
    /// <summary>
    /// The daily alarm that sends the "send_notification" broadcast to HermesBroadcastReceiver at
    /// Settings.NotificationScheduleHour:NotificationScheduleMinute, plus a random jitter.
    /// </summary>
    public class NotificationsHelper : INotificationsHelper
    {
        public const string SendNotificationAction = "send_notification";

        private static readonly Random Random = new Random();

        public void AuthorizeNotifications()
        {
            Schedule(Application.Context);
        }

        public void StopNotifications()
        {
            var context = Application.Context;
            ((AlarmManager)context.GetSystemService(Context.AlarmService)).Cancel(GetPendingIntent(context));
        }

        public static void Schedule(Context context)
        {
            var now = DateTime.Now;
            var next = now.Date.AddHours(Settings.NotificationScheduleHour).AddMinutes(Settings.NotificationScheduleMinute)
                .AddMinutes(Random.Next(Math.Max(1, Settings.NotificationScheduleJitterMinutes)));
            if (next <= now)
            {
                next = next.AddDays(1);
            }
            var alarmManager = (AlarmManager)context.GetSystemService(Context.AlarmService);
            alarmManager.SetInexactRepeating(AlarmType.RtcWakeup, new DateTimeOffset(next).ToUnixTimeMilliseconds(), AlarmManager.IntervalDay, GetPendingIntent(context));
        }

        private static PendingIntent GetPendingIntent(Context context)
        {
            var intent = new Intent(context, typeof(HermesBroadcastReceiver)).SetAction(SendNotificationAction);
            return PendingIntent.GetBroadcast(context, 0, intent, PendingIntentFlags.UpdateCurrent);
        }
    }
}
