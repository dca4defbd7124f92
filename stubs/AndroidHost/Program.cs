// The example that starts the program: Android's part, played on this machine. Runs until stopped
// (Ctrl+C). Point the app at the stand-in server with the variables that the README lists.
using System;
using System.IO;
using Android.OS;
using Hermes.AndroidHost;

var os = new AndroidOS(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"), typeof(Hermes.Droid.MainActivity).Assembly);
Console.CancelKeyPress += (s, e) =>
{
    e.Cancel = true;
    os.Shutdown();
};
os.Launch();
Looper.MainLooper.Loop();
