/*
 * Implements the core ILogger by sending each level to the matching Android.Util.Log call, using
 * the component as the log tag. Errors are also forwarded to Crashlytics.
 */
using System;
using Android.Util;
using Crashlytics;
using Java.Lang;
using ILogger = ValtaNor.Core.ILogger;

namespace ValtaNor.Xamarin.Droid
{
	public class HandheldLogger : ILogger
	{
		void ILogger.Debug(string component, string message)
		{
			Android.Util.Log.Debug(component, message);
		}
		void ILogger.Info(string component, string message)
		{
			Android.Util.Log.Info(component, message);
		}
		void ILogger.Warn(string component, string message)
		{
			Android.Util.Log.Warn(component, message);
		}
		void ILogger.Error(string component, string message)
		{
			Android.Util.Log.Error(component, message);
            // A Java exception from Crashlytics is caught and logged locally, so a failed report
            // never reaches the caller of Error.
            try
            {
                global::Crashlytics.Crashlytics.Log(0, component, message);
            }
            catch(Java.Lang.Exception e)
            {
                Android.Util.Log.Error(component, e, "failed to report error to Firebase");
            }
        }
	}
}
