// Stand-in for Xamarin.Essentials' Browser (the served package's netstandard build throws on every
// platform call): the URI goes to the platform, as Android's build would.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum BrowserLaunchMode
    {
        SystemPreferred,
        External
    }

    public static class Browser
    {
        /// <summary>Set by the platform: opens a URI in the phone's browser.</summary>
        public static Action<string> Opener { get; set; }

        public static Task OpenAsync(string uri) => OpenAsync(uri, BrowserLaunchMode.SystemPreferred);

        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            Opener?.Invoke(uri);
            return Task.CompletedTask;
        }
    }
}
