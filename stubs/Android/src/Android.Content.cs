// Stand-in for Mono.Android's Android.Content: contexts, intents, receivers and the clipboard. An
// activity started with a web address counts as opened in the browser; other addresses find no app.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ClipboardService = "clipboard";
        public const string NotificationService = "notification";
        public const string AlarmService = "alarm";

        static readonly Dictionary<string, Java.Lang.Object> Services = new Dictionary<string, Java.Lang.Object>
        {
            { ClipboardService, new ClipboardManager() },
            { NotificationService, new NotificationManager() },
            { AlarmService, new AlarmManager() },
        };

        public virtual Res.Resources Resources => Res.Resources.System;
        /// <summary>
        /// Always returns a fixed package name, unlike Android, which gives the running app's own
        /// package.
        /// </summary>
        public virtual string PackageName => "com.telralor.hermes";

        public Java.Lang.Object GetSystemService(string name) => Services.TryGetValue(name, out var service) ? service : null;

        /// <summary>
        /// Only VIEW intents with http or https data count as handled. Any other intent is recorded
        /// and logged but starts nothing, except that an intent naming the current activity's type
        /// restarts that activity if it is stopped. Android instead resolves intents against the
        /// installed apps.
        /// </summary>
        public virtual void StartActivity(Intent intent)
        {
            if (intent.Action == Intent.ActionView)
            {
                var uri = intent.Data?.ToString() ?? string.Empty;
                if (!uri.StartsWith("http://") && !uri.StartsWith("https://"))
                    throw new ActivityNotFoundException("No Activity found to handle " + intent);
                lock (AndroidSystem.OpenedUris)
                    AndroidSystem.OpenedUris.Add(uri);
                Util.Log.Info("ActivityManager", "opened in browser: " + uri);
                return;
            }
            lock (AndroidSystem.StartedActivities)
                AndroidSystem.StartedActivities.Add(intent);
            Util.Log.Info("ActivityManager", "START " + intent);
            // The app's own single-top activity is brought back with the intent.
            var current = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;
            if (current != null && intent.Component == current.GetType())
            {
                OS.Looper.MainLooper.Post(() =>
                {
                    if (current.IsStopped)
                    {
                        current.PerformRestart();
                        current.PerformStart();
                        current.PerformResume();
                    }
                });
            }
        }

        /// <summary>Delivers the intent to every declared receiver whose type it names or whose filter takes its action.</summary>
        public virtual void SendBroadcast(Intent intent)
        {
            // Receivers run synchronously on the calling thread, each in a new instance, unlike
            // Android, which delivers broadcasts asynchronously on the main thread.
            Util.Log.Info("ActivityManager", "broadcast " + intent);
            foreach (var type in AndroidSystem.Receivers.ToList())
            {
                var filters = type.GetCustomAttributes(typeof(IntentFilterAttribute), false).Cast<IntentFilterAttribute>();
                if (intent.Component == type || filters.Any(f => f.Actions.Contains(intent.Action)))
                    ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(this, intent);
            }
        }
    }

    public class ContextWrapper : Context
    {
    }

    [Flags]
    public enum ActivityFlags { NewTask = 268435456 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        public const string ExtraChosenComponent = "android.intent.extra.CHOSEN_COMPONENT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraChosenComponentIntentSender = "android.intent.extra.CHOSEN_COMPONENT_INTENT_SENDER";

        /// <summary>The system's app chooser for the target; the sender learns which app was chosen.</summary>
        public static Intent CreateChooser(Intent target, string title, IntentSender sender)
        {
            var chooser = new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
            if (sender != null)
                chooser.PutExtra(ExtraChosenComponentIntentSender, sender);
            return chooser;
        }

        public const string ExtraTitle = "android.intent.extra.TITLE";

        public Intent() { }

        public Intent(string action) => Action = action;

        public Intent(string action, Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        /// <summary>
        /// The context is ignored, unlike Android, which takes the package from it to build the
        /// component.
        /// </summary>
        public Intent(Context context, Type type) => Component = type;

        public string Action { get; set; }
        public Net.Uri Data { get; set; }
        public string Type { get; set; }
        /// <summary>The class that an explicit intent names.</summary>
        public Type Component { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public Bundle Extras { get; } = new Bundle();

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            Extras.PutString(name, value);
            return this;
        }

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            Extras.Put(name, value);
            return this;
        }

        public bool HasExtra(string name) => Extras.ContainsKey(name);

        public string GetStringExtra(string name) => Extras.Get(name)?.ToString();

        /// <summary>Whether the two intents match as the system compares pending intents.</summary>
        public bool Filters(Intent other) => Action == other.Action && Component == other.Component && Data?.ToString() == other.Data?.ToString();

        public override string ToString() => $"Intent {{ act={Action} dat={Data} cmp={Component?.Name} {Extras} }}";
    }

    /// <summary>Sends a pending intent with extras filled in by the system.</summary>
    public class IntentSender : Java.Lang.Object
    {
        readonly PendingIntent pendingIntent;

        public IntentSender(PendingIntent pendingIntent) => this.pendingIntent = pendingIntent;

        public void SendIntent(Intent fillIn)
        {
            foreach (var key in fillIn.Extras.Keys)
                pendingIntent.Intent.PutExtra(key, fillIn.Extras.Get(key));
            pendingIntent.Send();
        }
    }

    public class ActivityNotFoundException : Java.Lang.Exception
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; } = true;
    }

    /// <summary>An app component, as the share chooser reports the chosen one.</summary>
    public class ComponentName : Java.Lang.Object
    {
        /// <summary>
        /// The class name is ignored, unlike Android's ComponentName, which keeps it.
        /// </summary>
        public ComponentName(string packageName, string className) => PackageName = packageName;

        public string PackageName { get; }
    }

    public class ClipData : Java.Lang.Object
    {
        public string Label { get; private set; }
        public Net.Uri Uri { get; private set; }

        public static ClipData NewRawUri(string label, Net.Uri uri) => new ClipData { Label = label, Uri = uri };

        public override string ToString() => Uri?.ToString();
    }

    public class ClipboardManager : Java.Lang.Object
    {
        public ClipData PrimaryClip { get; set; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024, Locale = 4 }

    public enum LaunchMode { SingleTop = 1 }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public static Resources System { get; } = new Resources();

        public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();

        /// <summary>The id that the app's generated Resource class gives the name, as R does; 0 for an unknown name.</summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            // defPackage is ignored, and the first matching field in any loaded assembly wins,
            // unlike Android, which looks the name up in that package.
            var kind = char.ToUpperInvariant(defType[0]) + defType.Substring(1);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                var field = types.Where(t => t.Name == kind && t.DeclaringType?.Name == "Resource")
                    .Select(t => t.GetField(name)).FirstOrDefault(f => f != null);
                if (field != null)
                    return (int)field.GetValue(null);
            }
            return 0;
        }
    }

    public class ColorStateList : Java.Lang.Object
    {
        readonly int[][] states;
        readonly int[] colors;

        public ColorStateList(int[][] states, int[] colors)
        {
            this.states = states;
            this.colors = colors;
        }

        /// <summary>The colour of the first state set that the given states satisfy.</summary>
        public int GetColorForState(int[] stateSet, int defaultColor)
        {
            for (var i = 0; i < states.Length; i++)
            {
                if (states[i].All(s => s < 0 ? !(stateSet ?? new int[0]).Contains(-s) : (stateSet ?? new int[0]).Contains(s)))
                    return colors[i];
            }
            return defaultColor;
        }
    }
}
