// Stand-in for Mono.Android's Android.App and Android.Content: the application and activity, intents,
// broadcast receivers, notifications and alarms. What the app hands to the system (started activities,
// opened URIs, notifications, alarms) is kept in AndroidSystem and logged; broadcasts are logged.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute
    {
        public bool Debuggable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
    }

    public class Application : ContextWrapper
    {
        /// <summary>The running application's context, set when the host creates it.</summary>
        public static Context Context { get; private set; }

        public Application(IntPtr handle, Runtime.JniHandleOwnership transfer)
        {
            Context = this;
        }

        public virtual void OnCreate() { }
    }

    public class Activity : ContextWrapper
    {
        public Window Window { get; } = new Window();
        public Intent Intent { get; set; }
        /// <summary>Stopped: no longer visible, until it is restarted.</summary>
        public bool IsStopped { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        /// <summary>Google's sign-in screen answers at once, as the local test user who signs in; other activities are only started.</summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            if (intent.Action == Android.Gms.Auth.Api.SignIn.GoogleSignInClient.SignInAction)
            {
                Util.Log.Info("ActivityManager", "START Google sign-in for result " + requestCode);
                OS.Looper.MainLooper.Post(() => OnActivityResult(requestCode, Result.Ok, Android.Gms.Auth.Api.SignIn.GoogleSignIn.TestUserResult()));
                return;
            }
            StartActivity(intent);
        }

        /// <summary>What the OS calls, in the order of the activity lifecycle.</summary>
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformStart()
        {
            IsStopped = false;
            OnStart();
        }

        public void PerformRestart() => OnRestart();
        public void PerformResume() => OnResume();
        public void PerformPause() => OnPause();
        public void PerformStop()
        {
            IsStopped = true;
            OnStop();
        }
        public void PerformDestroy() => OnDestroy();
    }

    public enum Result { Ok = -1 }

    public class Window
    {
        public Views.View DecorView { get; } = new Views.View(null);
    }

    public enum NotificationImportance { Default = 3 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel) { }
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public PendingIntent ContentIntent { get; set; }

        public override string ToString() => $"Notification[channel={ChannelId}, title={Title}, text={Text}]";
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 134217728 }

    /// <summary>An intent that the system sends later on the app's behalf.</summary>
    public class PendingIntent : Java.Lang.Object
    {
        public Intent Intent { get; private set; }
        public bool IsBroadcast { get; private set; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent { Intent = intent };

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent { Intent = intent, IsBroadcast = true };

        /// <summary>Delivers the intent: a broadcast goes to its receiver, an activity is started.</summary>
        public void Send()
        {
            if (IsBroadcast)
                Application.Context.SendBroadcast(Intent);
            else
                Application.Context.StartActivity(Intent);
        }

        public IntentSender IntentSender => new IntentSender(this);

        public override bool Equals(object obj) => obj is PendingIntent other && IsBroadcast == other.IsBroadcast && Intent.Filters(other.Intent);
        public override int GetHashCode() => Intent.Action?.GetHashCode() ?? 0;
        public override string ToString() => $"PendingIntent[{Intent}]";
    }

    public enum AlarmType { RtcWakeup = 0 }

    public class AlarmManager : Java.Lang.Object
    {
        public const long IntervalDay = 86400000;

        public void SetInexactRepeating(AlarmType type, long triggerAtMillis, long intervalMillis, PendingIntent operation)
        {
            Cancel(operation);
            var alarm = new Alarm { TriggerAtMillis = triggerAtMillis, IntervalMillis = intervalMillis, Operation = operation };
            lock (AndroidSystem.Alarms)
                AndroidSystem.Alarms.Add(alarm);
            Util.Log.Info("AlarmManager", $"set {alarm}");
        }

        public void Cancel(PendingIntent operation)
        {
            lock (AndroidSystem.Alarms)
                AndroidSystem.Alarms.RemoveAll(a => a.Operation.Equals(operation));
        }
    }

    public class Alarm
    {
        public long TriggerAtMillis { get; set; }
        public long IntervalMillis { get; set; }
        public PendingIntent Operation { get; set; }

        public DateTime TriggerAt => DateTimeOffset.FromUnixTimeMilliseconds(TriggerAtMillis).LocalDateTime;

        public override string ToString() => $"Alarm[at={TriggerAt:yyyy-MM-dd HH:mm}, every={IntervalMillis}ms, {Operation}]";
    }

    /// <summary>
    /// The system's side of what the app asked for: kept here for whoever plays the OS (the host
    /// or a test), and logged.
    /// </summary>
    public static class AndroidSystem
    {
        public static readonly Dictionary<string, Notification> Notifications = new Dictionary<string, Notification>();
        public static readonly List<Alarm> Alarms = new List<Alarm>();
        public static readonly List<Intent> StartedActivities = new List<Intent>();
        public static readonly List<string> OpenedUris = new List<string>();

        /// <summary>The receivers that the manifest declares, by type.</summary>
        public static readonly List<Type> Receivers = new List<Type>();

        /// <summary>The user picks an app in the last chooser that was shown; the app that asked learns the choice.</summary>
        public static void ChooseInLastChooser(ComponentName app)
        {
            Intent chooser;
            lock (StartedActivities)
                chooser = StartedActivities.LastOrDefault(i => i.Action == Intent.ActionChooser) ?? throw new InvalidOperationException("no chooser was shown");
            Util.Log.Info("ChooserActivity", $"chose {app.PackageName} for {chooser}");
            if (chooser.Extras.Get(Intent.ExtraChosenComponentIntentSender) is IntentSender sender)
                sender.SendIntent(new Intent().PutExtra(Intent.ExtraChosenComponent, app));
        }

        /// <summary>Delivers due alarms to their receivers and moves them to their next time.</summary>
        public static int FireDueAlarms(DateTime now)
        {
            List<Alarm> due;
            lock (Alarms)
                due = Alarms.Where(a => a.TriggerAt <= now).ToList();
            foreach (var alarm in due)
            {
                while (alarm.TriggerAt <= now)
                    alarm.TriggerAtMillis += alarm.IntervalMillis;
                alarm.Operation.Send();
            }
            return due.Count;
        }
    }
}
