/*
 * Keeps one daily alarm that broadcasts send_notification to HermesBroadcastReceiver.
 * AuthorizeNotifications and StopNotifications pass the application context. Schedule and Cancel
 * build the same PendingIntent, so a cancel finds what a schedule set, and a new schedule replaces
 * the earlier alarm.
 */
using System;
using Android.App;
using Android.Content;
using Hermes.Forms;

namespace Hermes.Droid
{
    /// <summary>
    /// The daily alarm that sends the "send_notification" broadcast to HermesBroadcastReceiver at
    /// Settings.NotificationScheduleHour:NotificationScheduleMinute, plus a random jitter, while
    /// Settings.SendDailyNotifications is on.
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
            Cancel(Application.Context);
        }

        private static void Cancel(Context context)
        {
            ((AlarmManager)context.GetSystemService(Context.AlarmService)).Cancel(GetPendingIntent(context));
        }

        /// <summary>Sets the alarm while the daily notifications are on; cancels it while they are off.</summary>
        public static void Schedule(Context context)
        {
            if (!Settings.SendDailyNotifications)
            {
                Cancel(context);
                return;
            }
            var now = DateTime.Now;
            // The jitter is drawn in [0, max(1, jitter)). With 8:30 and 20 minutes, the alarm
            // falls between 08:30 and 08:49; with 0 or 1 it is exactly 08:30.
            var next = now.Date.AddHours(Settings.NotificationScheduleHour).AddMinutes(Settings.NotificationScheduleMinute)
                .AddMinutes(Random.Next(Math.Max(1, Settings.NotificationScheduleJitterMinutes)));
            // A time already passed today moves to tomorrow: at 09:00, an 08:30 slot becomes 08:30
            // the next day.
            if (next <= now)
            {
                next = next.AddDays(1);
            }
            var alarmManager = (AlarmManager)context.GetSystemService(Context.AlarmService);
            // The alarm is inexact and repeats daily, so the system may shift each firing. The
            // jitter is drawn once per Schedule call, not once a day.
            alarmManager.SetInexactRepeating(AlarmType.RtcWakeup, new DateTimeOffset(next).ToUnixTimeMilliseconds(), AlarmManager.IntervalDay, GetPendingIntent(context));
        }

        private static PendingIntent GetPendingIntent(Context context)
        {
            var intent = new Intent(context, typeof(HermesBroadcastReceiver)).SetAction(SendNotificationAction);
            // Request code 0 with UpdateCurrent makes every call yield the matching PendingIntent,
            // with its extras refreshed.
            return PendingIntent.GetBroadcast(context, 0, intent, PendingIntentFlags.UpdateCurrent);
        }
    }
}
