/*
 * Sends app events to the Facebook SDK. The logger is created on the first event, from the
 * application context and app id, and reused after that.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Xamarin.Facebook.AppEvents;
using Hermes.Forms;

namespace Hermes.Droid
{
    public class UserEngagementTracker : IUserEngagementTracker
    {
        private readonly Lazy<AppEventsLogger> Logger = new Lazy<AppEventsLogger>(() =>
        {
            var context = Application.Context;
            return AppEventsLogger.NewLogger(context, HConstants.FacebookAppId);
        });

        public void LogEvent(string eventName, Dictionary<string, string> parameters = null)
        {
            // Each parameter is copied into a Bundle as a string. An empty dictionary sends an
            // empty bundle, while null sends the event alone.
            if (parameters != null)
            {
                Bundle bundle = new Bundle();
                foreach (var entry in parameters)
                {
                    bundle.PutString(entry.Key, entry.Value);
                }
                Logger.Value.LogEvent(eventName, bundle);
            }
            else
            {
                Logger.Value.LogEvent(eventName);
            }
        }
    }
}
