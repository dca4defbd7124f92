// Stand-in for Mono.Android's Android.OS, Android.Runtime, Android.Util, Android.Net and Android.Resource:
// the values a phone would report. Log writes to standard output, as logcat would.
using System;
using System.Collections.Generic;

namespace Android.Runtime
{
    /// <summary>
    /// Provides fixed device values, a stdout log and a main-thread queue; Looper.Loop must be
    /// running on the thread chosen as main before posted work, or an await resumed through its
    /// SynchronizationContext, can run.
    /// </summary>
    public enum JniHandleOwnership { DoNotTransfer }

    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { Lollipop = 21, LollipopMr1 = 22, M = 23, O = 26 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The stand-in reports Android 8.0.</summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.O;
        }
    }

    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, Java.Lang.Object> values = new Dictionary<string, Java.Lang.Object>();
        public void PutString(string key, string value) => values[key] = new Java.Lang.String(value);
        public void Put(string key, Java.Lang.Object value) => values[key] = value;
        public Java.Lang.Object Get(string key) => values.TryGetValue(key, out var v) ? v : null;
        public bool ContainsKey(string key) => values.ContainsKey(key);
        public IEnumerable<string> Keys => values.Keys;
        public override string ToString() => "Bundle[" + string.Join(", ", values) + "]";
    }
}

namespace Android.Util
{
    public interface IAttributeSet { }

    public enum ComplexUnitType { Px = 0, Dip = 1 }

    public class DisplayMetrics
    {
        public float Density { get; set; } = 2f;
        public int WidthPixels { get; set; } = 720;
        public int HeightPixels { get; set; } = 1280;
    }

    public static class Log
    {
        static readonly object Gate = new object();

        /// <summary>
        /// Returns 0 in this stub, unlike Android's Log, which returns the number of bytes written.
        /// </summary>
        static int Write(string level, string tag, string message)
        {
            lock (Gate)
                Console.Out.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level}/{tag}: {message}");
            return 0;
        }

        public static int Debug(string tag, string msg) => Write("D", tag, msg);
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Warn(string tag, string msg) => Write("W", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);
        public static int Error(string tag, Java.Lang.Throwable tr, string msg) => Write("E", tag, msg + " " + tr);
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string value;
        Uri(string value) => this.value = value;
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => value;
    }
}

namespace Android
{
    /// <summary>The framework's own resource ids.</summary>
    public static class Resource
    {
        public static class Attribute
        {
            public const int StateChecked = 16842912;
            public const int StateEnabled = 16842910;
        }

        public static class Color
        {
            public const int Transparent = 17170445;
        }

        public static class Layout
        {
            public const int SimpleSpinnerItem = 17367048;
        }
    }
}

namespace Android.OS
{
    /// <summary>
    /// The main thread's message queue. Whoever plays the OS runs Loop on the thread that is to be
    /// the main thread; work posted from anywhere runs there, in order, and awaits resume there.
    /// </summary>
    public sealed class Looper
    {
        readonly System.Collections.Concurrent.BlockingCollection<Action> queue = new System.Collections.Concurrent.BlockingCollection<Action>();

        public static Looper MainLooper { get; } = new Looper();

        public System.Threading.Thread Thread { get; private set; }

        public bool IsCurrentThread => System.Threading.Thread.CurrentThread == Thread;

        /// <summary>What would have crashed the app: kept, so that whoever watches can tell.</summary>
        public System.Collections.Generic.List<System.Exception> UncaughtExceptions { get; } = new System.Collections.Generic.List<System.Exception>();

        /// <summary>Queues the work; after Quit nothing more runs.</summary>
        public void Post(Action action)
        {
            try
            {
                queue.Add(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>Runs posted work on the calling thread until Quit.</summary>
        public void Loop()
        {
            Thread = System.Threading.Thread.CurrentThread;
            System.Threading.SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                // An exception from posted work is caught, kept and logged, and the loop goes on,
                // unlike Android, where an uncaught exception on the main thread ends the app.
                try
                {
                    action();
                }
                catch (System.Exception e)
                {
                    lock (UncaughtExceptions)
                        UncaughtExceptions.Add(e);
                    Util.Log.Error("Looper", "uncaught exception on the main thread: " + e);
                }
            }
        }

        public void Quit() => queue.CompleteAdding();

        class LooperSynchronizationContext : System.Threading.SynchronizationContext
        {
            readonly Looper looper;
            public LooperSynchronizationContext(Looper looper) => this.looper = looper;
            public override void Post(System.Threading.SendOrPostCallback d, object state) => looper.Post(() => d(state));
            public override System.Threading.SynchronizationContext CreateCopy() => this;
        }
    }
}
