/*
 * Keeps the app's saved preferences and account values in the platform settings store from
 * Plugin.Settings, each behind a typed static property with a string key constant. Getters read
 * the store and supply a default for that property when no value is stored. Setters go through one
 * of four SetAndNotify overloads. Each overload reads the old value, writes the new one and, only
 * when the two differ, logs and raises Changed. DateTime values are stored as round-trip "O"
 * strings and parsed back, and unreadable entries are removed. Some setters also log an analytics
 * event or re-arm daily notifications through services resolved from the Xamarin.Forms
 * DependencyService, always after the value is stored.
 */
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Plugin.Settings.Abstractions;
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

namespace Hermes.Forms
{
    public static class Settings
    {
        /// <summary>
        /// Log tag shared by every debug and warning message written from this class.
        /// </summary>
        private static readonly string Tag = Log.CreateLogTag(typeof(Settings));

        /// <summary>
        /// Handlers receive the key constant plus the old and new values boxed as object, so a
        /// subscriber must cast them to the type that key's property uses: string, bool, int or
        /// DateTime.
        /// </summary>
        public delegate void ChangedHandler(string key, object oldValue, object newValue);
        /// <summary>
        /// Raised synchronously inside the setter, after the new value is stored and only when it
        /// differs from the old one, so an exception thrown by a handler reaches the code that
        /// assigned the property. Being a static event, it keeps a reference to each subscriber
        /// until that handler is removed.
        /// </summary>
        public static event ChangedHandler Changed;

        #region Setting Constants

        /// <summary>
        /// Store keys, each used by one property below; renaming a string would leave the value
        /// already saved under the old key unread.
        /// </summary>
        public const string GuestExternalTokenKey = "guest_external_token";
        public const string ExternalTokenProviderKey = "external_token_provider";
        public const string ExternalTokenKey = "external_token";
        public const string ExternalIdKey = "external_id";
        public const string UserNameKey = "user_name";
        public const string UserPictureUrlKey = "user_picture_url";
        public const string AuthTokenKey = "auth_token";
        public const string RefreshTokenKey = "refresh_token";
        public const string FacebookAccessTokenKey = "facebook_access_token";
        public const string LanguageKey = "language";
        public const string UseExternalBrowserKey = "use_external_browser";
        public const string AutoReaderModeKey = "auto_reader_mode";
        public const string ReaderModeDarkKey = "reader_mode_dark";
        public const string ReaderModeSerifKey = "reader_mode_serif";
        public const string SendDailyNotificationsKey = "send_daily_notifications";
        public const string NotificationScheduleHourKey = "notification_schedule_hour";
        public const string NotificationScheduleMinuteKey = "notification_schedule_minute";
        public const string NotificationScheduleJitterMinutesKey = "notification_schedule_jitter_minutes";
        public const string LastNotificationTimeKey = "last_notification_time";
        public const string HasUnviewedNotificationArticleKey = "has_unviewed_notification_article";
        public const string LastPendingQueryCheckTimeKey = "last_pending_query_check_time";
        public const string NotificationPendingQueryKey = "notification_pending_query";
        public const string FirstAppLaunchTimeKey = "first_app_launch_time";
        public const string CurrentScenarioStepKey = "current_scenario_step";
        public const string ArticleLikeCountKey = "article_like_count";
        public const string LastStoreFeedbackRequestTimeKey = "last_store_feedback_request_time";
        public const string IsHomeViewNewsfeedKey = "is_home_view_newsfeed";
        public const string DebugPendingQueryKey = "debug_pending_query";
        #endregion

        /// <summary>
        /// Keys whose values the string SetAndNotify overload keeps out of the debug log; only the
        /// key name is logged for them.
        /// </summary>
        private static readonly HashSet<string> SecretKeys = new HashSet<string>
        {
            GuestExternalTokenKey, ExternalTokenKey, AuthTokenKey, RefreshTokenKey, FacebookAccessTokenKey
        };

        #region Settings getters and setters

        /// <summary>
        /// Evaluated on each access rather than cached, so every read and write goes to whatever
        /// CrossSettings.Current returns at that moment.
        /// </summary>
        public static ISettings AppSettings => Plugin.Settings.CrossSettings.Current;

        /// <summary>
        /// String getters return string.Empty when the store has no value for the key, so callers
        /// test for empty rather than null.
        /// </summary>
        public static string GuestExternalToken
        {
            get
            {
                return AppSettings.GetValueOrDefault(GuestExternalTokenKey, string.Empty);
            }
            set
            {
                SetAndNotify(GuestExternalTokenKey, value);
            }
        }

        public static string ExternalTokenProvider
        {
            get
            {
                return AppSettings.GetValueOrDefault(ExternalTokenProviderKey, string.Empty);
            }

            set
            {
                SetAndNotify(ExternalTokenProviderKey, value);
            }
        }

        public static string ExternalToken
        {
            get
            {
                return AppSettings.GetValueOrDefault(ExternalTokenKey, string.Empty);
            }

            set
            {
                SetAndNotify(ExternalTokenKey, value);
            }
        }

        public static string ExternalId
        {
            get
            {
                return AppSettings.GetValueOrDefault(ExternalIdKey, string.Empty);
            }

            set
            {
                SetAndNotify(ExternalIdKey, value);
            }
        }

        public static string UserName
        {
            get
            {
                return AppSettings.GetValueOrDefault(UserNameKey, string.Empty);
            }

            set
            {
                SetAndNotify(UserNameKey, value);
            }
        }

        public static string UserPictureUrl
        {
            get
            {
                return AppSettings.GetValueOrDefault(UserPictureUrlKey, string.Empty);
            }

            set
            {
                SetAndNotify(UserPictureUrlKey, value);
            }
        }

        public static string AuthToken
        {
            get
            {
                return AppSettings.GetValueOrDefault(AuthTokenKey, string.Empty);
            }

            set
            {
                SetAndNotify(AuthTokenKey, value);
            }
        }

        public static string RefreshToken
        {
            get
            {
                return AppSettings.GetValueOrDefault(RefreshTokenKey, string.Empty);
            }

            set
            {
                SetAndNotify(RefreshTokenKey, value);
            }
        }

        public static string FacebookAccessToken
        {
            get
            {
                return AppSettings.GetValueOrDefault(FacebookAccessTokenKey, string.Empty);
            }
            set
            {
                SetAndNotify(FacebookAccessTokenKey, value);
            }
        }

        /// <summary>
        /// Clears the signed-in account values by assigning null through each setter, so Changed
        /// fires for each one whose old value was read back as something other than null.
        /// GuestExternalToken and FacebookAccessToken are not touched here and keep their stored
        /// values.
        /// </summary>
        public static void ResetAccount()
        {
            ExternalTokenProvider = null;
            ExternalToken = null;
            ExternalId = null;
            UserName = null;
            UserPictureUrl = null;
            AuthToken = null;
            RefreshToken = null;
        }

        /// <summary>
        /// Bypasses SetAndNotify because a change must also reset AppResources.Culture before
        /// listeners are told.
        /// </summary>
        public static string Language
        {
            get
            {
                // With nothing stored, falls back to the two-letter code of AppResources.Culture,
                // or null if that culture is null; SuggestionUtils treats any unmatched value,
                // null included, as unset.
                return AppSettings.GetValueOrDefault(LanguageKey, AppResources.Culture?.TwoLetterISOLanguageName);
            }

            set
            {
                // A code not found in HConstants.LanguageOptions is replaced by
                // HConstants.DefaultLanguage, so the store receives only option keys or the
                // default.
                var correctedValue = HConstants.LanguageOptions.ContainsKey(value) ? value : HConstants.DefaultLanguage;
                // Read with a null default, unlike the getter, so the first explicit set differs
                // from the old value and fires Changed even when it equals the culture fallback.
                var oldValue = AppSettings.GetValueOrDefault(LanguageKey, default(string));
                AppSettings.AddOrUpdateValue(LanguageKey, correctedValue);
                if (!String.Equals(oldValue, correctedValue))
                {
                    // Reset the app's CurrentUICulture so that it matches the device's culture upon app restart
                    AppResources.Culture = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
                    Log.Debug(Tag, $"SetAndNotify with key={LanguageKey}, oldValue={oldValue}, newValue={correctedValue}");
                    // Handlers run after the culture reset above and receive the corrected value,
                    // not the one that was assigned.
                    Settings.Changed?.Invoke(LanguageKey, oldValue, correctedValue);
                }
            }
        }

        /// <summary>
        /// The four reader and browser toggles log their analytics event on every assignment,
        /// including ones that leave the value unchanged, since LogEvent sits outside
        /// SetAndNotify's change check.
        /// </summary>
        public static bool UseExternalBrowser
        {
            get
            {
                return AppSettings.GetValueOrDefault(UseExternalBrowserKey, false);
            }

            set
            {
                SetAndNotify(UseExternalBrowserKey, value);
                // The enabled flag is sent as bool.ToString(), so the event carries "True" or
                // "False".
                DependencyService.Get<IUserEngagementTracker>().LogEvent(HConstants.AnalyticsEventSettingExternalBrowser, new Dictionary<string, string>
                {
                    { "enabled", value.ToString() }
                });
            }
        }

        public static bool AutoReaderMode
        {
            get
            {
                return AppSettings.GetValueOrDefault(AutoReaderModeKey, false);
            }

            set
            {
                SetAndNotify(AutoReaderModeKey, value);
                DependencyService.Get<IUserEngagementTracker>().LogEvent(HConstants.AnalyticsEventSettingReaderModeAuto, new Dictionary<string, string>
                {
                    { "enabled", value.ToString() }
                });
            }
        }

        public static bool ReaderModeDark
        {
            get
            {
                return AppSettings.GetValueOrDefault(ReaderModeDarkKey, false);
            }

            set
            {
                SetAndNotify(ReaderModeDarkKey, value);
                // Logs the theme as the words dark or light rather than the bool itself.
                DependencyService.Get<IUserEngagementTracker>().LogEvent(HConstants.AnalyticsEventSettingReaderModeTheme, new Dictionary<string, string>
                {
                    { "theme", value ? "dark" : "light" }
                });
            }
        }

        public static bool ReaderModeSerif
        {
            get
            {
                return AppSettings.GetValueOrDefault(ReaderModeSerifKey, false);
            }

            set
            {
                SetAndNotify(ReaderModeSerifKey, value);
                // Logs the font as serif or sans-serif rather than the bool itself.
                DependencyService.Get<IUserEngagementTracker>().LogEvent(HConstants.AnalyticsEventSettingReaderModeFont, new Dictionary<string, string>
                {
                    { "font", value ? "serif" : "sans-serif" }
                });
            }
        }

        public static bool SendDailyNotifications
        {
            get
            {
                return AppSettings.GetValueOrDefault(SendDailyNotificationsKey, false);
            }

            set
            {
                SetAndNotify(SendDailyNotificationsKey, value);
                var notificationsHelper = DependencyService.Get<INotificationsHelper>();
                // On Android, notifications are authorized whether the toggle is on or off.
                // StopNotifications is reached only on other platforms when the value is false.
                // This is the same condition UpdateNotificationSchedule uses.
                if (Device.RuntimePlatform == Device.Android || value)
                {
                    notificationsHelper.AuthorizeNotifications();
                }
                else
                {
                    notificationsHelper.StopNotifications();
                }
                DependencyService.Get<IUserEngagementTracker>().LogEvent(HConstants.AnalyticsEventSettingDailyNotifications, new Dictionary<string, string>
                {
                    { "enabled", value.ToString() }
                });
            }
        }

        /// <summary>
        /// The new schedule value is stored before UpdateNotificationSchedule runs, so
        /// re-authorization happens with the new value already in the store.
        /// </summary>
        public static int NotificationScheduleHour
        {
            get
            {
                // Getter defaults are 6 for the hour, 0 for the minute and 60 jitter minutes, but
                // SetAndNotify compares against 0 for a missing key; a first assignment of 6 to
                // the hour therefore raises Changed with oldValue 0.
                return AppSettings.GetValueOrDefault(NotificationScheduleHourKey, 6);
            }
            set
            {
                SetAndNotify(NotificationScheduleHourKey, value);
                UpdateNotificationSchedule();
            }
        }

        public static int NotificationScheduleMinute
        {
            get
            {
                return AppSettings.GetValueOrDefault(NotificationScheduleMinuteKey, 0);
            }
            set
            {
                SetAndNotify(NotificationScheduleMinuteKey, value);
                UpdateNotificationSchedule();
            }
        }

        public static int NotificationScheduleJitterMinutes
        {
            get
            {
                return AppSettings.GetValueOrDefault(NotificationScheduleJitterMinutesKey, 60);
            }
            set
            {
                SetAndNotify(NotificationScheduleJitterMinutesKey, value);
                UpdateNotificationSchedule();
            }
        }

        // Re-authorizes notifications, which re-schedules notifications
        // Should be called anytime we update a schedule value or the daily notifications preference
        public static void UpdateNotificationSchedule()
        {
            // Android always re-authorizes; other platforms do so only while daily notifications
            // are enabled, and otherwise nothing happens here.
            if (Device.RuntimePlatform == Device.Android || SendDailyNotifications)
            {
                DependencyService.Get<INotificationsHelper>().AuthorizeNotifications();
            }
        }

        // This is the time of the last Newly Recommended notification (even if it got little or no engagement)
        public static DateTime LastNotificationTime
        {
            get
            {
                return GetDateTimeFromString(LastNotificationTimeKey);
            }

            set
            {
                SetAndNotify(LastNotificationTimeKey, value);
            }
        }

        // This is true if the previous notification has generated results that we don't yet know the user has viewed
        public static bool HasUnviewedNotificationArticle
        {
            get
            {
                return AppSettings.GetValueOrDefault(HasUnviewedNotificationArticleKey, false);
            }

            set
            {
                SetAndNotify(HasUnviewedNotificationArticleKey, value);
            }
        }

        /// <summary>
        /// DateTime properties read DateTime.MinValue when unset or unreadable, so a missing entry
        /// compares earlier than any real time.
        /// </summary>
        public static DateTime LastPendingQueryCheckTime
        {
            get
            {
                return GetDateTimeFromString(LastPendingQueryCheckTimeKey);
            }

            set
            {
                SetAndNotify(LastPendingQueryCheckTimeKey, value);
            }
        }

        public static string NotificationPendingQuery
        {
            get
            {
                return AppSettings.GetValueOrDefault(NotificationPendingQueryKey, string.Empty);
            }

            set
            {
                SetAndNotify(NotificationPendingQueryKey, value);
            }
        }

        public static DateTime FirstAppLaunchTime
        {
            get
            {
                return GetDateTimeFromString(FirstAppLaunchTimeKey);
            }

            set
            {
                SetAndNotify(FirstAppLaunchTimeKey, value);
            }
        }

        /// <summary>
        /// Defaults to -1 when no step is stored, while the int SetAndNotify treats a missing key
        /// as 0 when deciding whether to raise Changed.
        /// </summary>
        public static int CurrentScenarioStep
        {
            get
            {
                return AppSettings.GetValueOrDefault(CurrentScenarioStepKey, -1);
            }

            set
            {
                SetAndNotify(CurrentScenarioStepKey, value);
            }
        }

        public static int ArticleLikeCount
        {
            get
            {
                return AppSettings.GetValueOrDefault(ArticleLikeCountKey, 0);
            }

            set
            {
                SetAndNotify(ArticleLikeCountKey, value);
            }
        }

        public static DateTime LastStoreFeedbackRequestTime
        {
            get
            {
                return GetDateTimeFromString(LastStoreFeedbackRequestTimeKey);
            }

            set
            {
                SetAndNotify(LastStoreFeedbackRequestTimeKey, value);
            }
        }

        public static bool IsHomeViewNewsfeed
        {
            get
            {
                return AppSettings.GetValueOrDefault(IsHomeViewNewsfeedKey, false);
            }

            set
            {
                SetAndNotify(IsHomeViewNewsfeedKey, value);
            }
        }

        public static string DebugPendingQuery
        {
            get
            {
                return AppSettings.GetValueOrDefault(DebugPendingQueryKey, string.Empty);
            }

            set
            {
                SetAndNotify(DebugPendingQueryKey, value);
            }
        }
        #endregion

        /// <summary>
        /// The change check uses ordinal string equality, so a case-only change counts. Null and
        /// empty are distinct, so writing empty over a missing value still raises Changed.
        /// </summary>
        private static void SetAndNotify(string key, string newValue)
        {
            // Read with a null default, so writing any non-null string to a new key raises Changed
            // with oldValue null.
            var oldValue = AppSettings.GetValueOrDefault(key, default(string));
            AppSettings.AddOrUpdateValue(key, newValue);

            if (!string.Equals(oldValue, newValue))
            {
                // Keys in SecretKeys are logged by name only, keeping token values out of the
                // debug log.
                if (SecretKeys.Contains(key))
                {
                    Log.Debug(Tag, $"SetAndNotify with key={key}");
                }
                else
                {
                    Log.Debug(Tag, $"SetAndNotify with key={key}, oldValue={oldValue}, newValue={newValue}");
                }
                Changed?.Invoke(key, oldValue, newValue);
            }
        }

        private static void SetAndNotify(string key, bool newValue)
        {
            // A missing key reads as false, so assigning false to an unset bool stores it without
            // raising Changed.
            var oldValue = AppSettings.GetValueOrDefault(key, default(bool));
            AppSettings.AddOrUpdateValue(key, newValue);

            if (oldValue != newValue)
            {
                Log.Debug(Tag, $"SetAndNotify with key={key}, oldValue={oldValue}, newValue={newValue}");
                Changed?.Invoke(key, oldValue, newValue);
            }
        }

        private static void SetAndNotify(string key, int newValue)
        {
            // A missing key reads as 0 here, whatever default the property's own getter uses.
            var oldValue = AppSettings.GetValueOrDefault(key, default(int));
            AppSettings.AddOrUpdateValue(key, newValue);
            if (oldValue != newValue)
            {
                Log.Debug(Tag, $"SetAndNotify with key={key}, oldValue={oldValue}, newValue={newValue}");
                Changed?.Invoke(key, oldValue, newValue);
            }
        }

        private static void SetAndNotify(string key, DateTime newValue)
        {
            // Uses the same parser as the getters, so an absent or unparsable entry counts as
            // MinValue. A parse failure also removes the entry before the new value is written.
            var oldValue = GetDateTimeFromString(key);
            SetDateTimeAsString(key, newValue);

            // DateTime inequality compares ticks only and ignores Kind, so rewriting the same
            // instant with a different Kind raises no Changed.
            if (oldValue != newValue)
            {
                Log.Debug(Tag, $"SetAndNotify with key={key}, oldValue={oldValue.ToString(CultureInfo.InvariantCulture)}, newValue={newValue.ToString(CultureInfo.InvariantCulture)}");
                Changed?.Invoke(key, oldValue, newValue);
            }
        }

        /// <summary>
        /// The "O" round-trip format keeps full tick precision and the Kind marker, which
        /// GetDateTimeFromString relies on to restore the exact value.
        /// </summary>
        private static void SetDateTimeAsString(string key, DateTime newValue)
        {
            AppSettings.AddOrUpdateValue(key, newValue.ToString("O", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Does not throw. A missing, empty or unparsable entry, or any exception from the store,
        /// yields MinValue. Both failure paths delete the stored entry, so the warning is logged
        /// once rather than on every read.
        /// </summary>
        private static DateTime GetDateTimeFromString(string key)
        {
            try
            {
                var value = AppSettings.GetValueOrDefault(key, string.Empty);
                if (!string.IsNullOrEmpty(value))
                {
                    // The "O" string parses back with its Kind, so a UTC value stays UTC and keeps
                    // its ticks.
                    if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime result))
                    {
                        return result;
                    }

                    // This should never happen, but if it does log it and clear the invalid value
                    Log.Warn(Tag, $"Failed to recover value for key={key} with value={value}");
                    // With the bad entry removed, the next read finds nothing stored and returns
                    // MinValue without another warning.
                    AppSettings.Remove(key);
                }
            }
            catch (Exception e)
            {
                Log.Warn(Tag, $"Failed to recover value for key={key} with exception={e}");
                AppSettings.Remove(key);
            }
            return DateTime.MinValue;
        }
    }
}
