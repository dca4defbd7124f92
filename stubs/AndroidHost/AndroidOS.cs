// Stand-in for the part of the Android OS that starts the app: it reads the manifest, creates the
// application and then the launcher activity, runs the activity lifecycle on the main thread, and
// delivers due alarms to their receivers.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.OS;
using Android.Runtime;
using Plugin.CurrentActivity;

namespace Hermes.AndroidHost
{
    public class AndroidOS
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        readonly Assembly appAssembly;
        readonly XElement application;
        Timer alarmClock;

        public Activity Activity { get; private set; }

        public AndroidOS(string manifestPath, Assembly appAssembly)
        {
            this.appAssembly = appAssembly;
            application = XDocument.Load(manifestPath).Root.Element("application");
        }

        /// <summary>"hermes.droid.MainActivity" names the class Hermes.Droid.MainActivity.</summary>
        Type ComponentType(XElement component)
        {
            var name = (string)component.Attribute(AndroidNs + "name");
            return appAssembly.GetTypes().First(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Posts the start of the app to the main thread: the receivers are registered, the
        /// application is created, then the launcher activity is created, started and resumed.
        /// </summary>
        public void Launch()
        {
            foreach (var receiver in application.Elements("receiver"))
                AndroidSystem.Receivers.Add(ComponentType(receiver));
            var launcher = application.Elements("activity").First(a => a.Descendants("action").Any(x => (string)x.Attribute(AndroidNs + "name") == "android.intent.action.MAIN"));
            Looper.MainLooper.Post(() =>
            {
                ((Application)Activator.CreateInstance(ComponentType(application), IntPtr.Zero, JniHandleOwnership.DoNotTransfer)).OnCreate();
                StartActivity(ComponentType(launcher));
            });
            alarmClock = new Timer(_ => Looper.MainLooper.Post(() => AndroidSystem.FireDueAlarms(DateTime.Now)), null, 1000, 1000);
        }

        void StartActivity(Type type)
        {
            Activity = (Activity)Activator.CreateInstance(type);
            CrossCurrentActivity.Current.Activity = Activity;
            Activity.PerformCreate(null);
            Activity.PerformStart();
            Activity.PerformResume();
        }

        /// <summary>
        /// The user backs out of the app, which destroys the activity, then starts it again from
        /// the launcher: a new activity is created in the same process.
        /// </summary>
        public void Relaunch()
        {
            Leave();
            Looper.MainLooper.Post(() =>
            {
                Activity.PerformDestroy();
                StartActivity(Activity.GetType());
            });
        }

        /// <summary>The user leaves the app: the activity is paused and stopped.</summary>
        public void Leave()
        {
            Looper.MainLooper.Post(() =>
            {
                Activity.PerformPause();
                Activity.PerformStop();
            });
        }

        /// <summary>The user comes back to the app.</summary>
        public void Return()
        {
            Looper.MainLooper.Post(() =>
            {
                Activity.PerformRestart();
                Activity.PerformStart();
                Activity.PerformResume();
            });
        }

        public void Shutdown()
        {
            alarmClock?.Dispose();
            Leave();
            Looper.MainLooper.Post(() => Activity.PerformDestroy());
            Looper.MainLooper.Quit();
        }
    }
}
