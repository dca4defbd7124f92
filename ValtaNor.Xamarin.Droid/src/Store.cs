/*
 * Opens this app's own Play Store listing, found by the context's package name. It tries the
 * market scheme first and falls back to the web page when no installed app can handle that intent.
 */
using System;
using Android.App;
using Android.Content;
using Android.Net;
using ValtaNor.Xamarin.Forms;

namespace ValtaNor.Xamarin.Droid
{
    public class Store : IStore
	{
        public void RequestReview()
		{
		}

        public void OpenAppStore(string appId = null)
		{
			Context context = global::Android.App.Application.Context;
			string packageName = context.PackageName;
			try
			{
				Intent marketIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + packageName));
				// The activity is started from the application context rather than from an
				// activity, which Android allows only with NewTask set.
				marketIntent.AddFlags(ActivityFlags.NewTask);

				context.StartActivity(marketIntent);
			}
			catch (ActivityNotFoundException)
			{
                Intent webIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("http://play.google.com/store/apps/details?id=" + packageName));
                webIntent.AddFlags(ActivityFlags.NewTask);
				context.StartActivity(webIntent);
			}
		}
	}
}
