/*
 * Builds a debug screen of action buttons and one editable line per stored setting, each line
 * showing the current value and writing edits back through a callback. Init clears the page and
 * rebuilds every control from the current Settings values, and it runs both at construction and
 * after an account reset. Edits to the token provider, external token, external id, user name and
 * picture URL also call Connector.LoadConnectionDetails so the connector sees the new values. The
 * dump actions read history rows asynchronously and log each one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;

namespace Hermes.Forms
{
    public class DebugPage : BaseDebugPage
    {
        /// <summary>
        /// Used only by edit callbacks, which need it to reload connection details after
        /// identity-related settings change.
        /// </summary>
        private readonly AccountConnector Connector;
        /// <summary>
        /// Format for the two time lines; "zz" prints the UTC offset as signed two-digit hours,
        /// e.g. 2024-01-05 09:30:00 +02.
        /// </summary>
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss zz";

        public DebugPage(AccountConnector accountConnector)
        {
            Connector = accountConnector;

            Init();
        }

        private void Init()
        {
            // Clearing first lets Init run again after a reset without appending a second copy of
            // every control.
            Clear();

            var resetButton = new TelralorButton
            {
                Text = "Reset account settings"
            };
            resetButton.ClickedCustom += (sender, e) =>
            {
                // Re-running Init afterwards refreshes every displayed value, since each line
                // shows the value read when it was built.
                Settings.ResetAccount();
                Init();
            };
            Add(resetButton);

            var notificationButton = new TelralorButton
            {
                Text = "Create notification"
            };
            notificationButton.ClickedCustom += (sender, e) =>
            {
                // The platform service is looked up through DependencyService on each click, not
                // cached.
                DependencyService.Get<IDebugService>().CreateNotification();
            };
            Add(notificationButton);

            // Each dictionary key is a button label under the row's title; the returned tasks are
            // passed to Forget rather than awaited, so the click handler returns at once.
            AddActionLine("Chat history", new Dictionary<string, EventHandler>
            {
                {
                    "Clear",
                    (sender, e) => HistoryDatabase.Instance.ClearChatHistory().Forget()
                },
                {
                    "Dump",
                    (sender, e) => DumpChatHistory().Forget()
                }
            });

            AddActionLine("Newsfeed history", new Dictionary<string, EventHandler>
            {
                {
                    "Clear",
                    (sender, e) => HistoryDatabase.Instance.ClearNewsfeedHistory().Forget()
                },
                {
                    "Dump",
                    (sender, e) => DumpNewsfeedHistory().Forget()
                }
            });

            AddLine(Settings.GuestExternalTokenKey, Settings.GuestExternalToken,
                value => Settings.GuestExternalToken = value);

            AddLine(Settings.ExternalTokenProviderKey, Settings.ExternalTokenProvider,
                value =>
                {
                    Settings.ExternalTokenProvider = value;
                    // The connector reads its connection details from Settings, so it reloads
                    // after the new value is stored.
                    Connector.LoadConnectionDetails();
                });

            AddLine(Settings.ExternalTokenKey, Settings.ExternalToken,
                value =>
                {
                    Settings.ExternalToken = value;
                    Connector.LoadConnectionDetails();
                });

            AddLine(Settings.AuthTokenKey, Settings.AuthToken,
                value => Settings.AuthToken = value);

            AddLine(Settings.RefreshTokenKey, Settings.RefreshToken,
                value => Settings.RefreshToken = value);

            AddLine(Settings.FacebookAccessTokenKey, Settings.FacebookAccessToken,
                value => Settings.FacebookAccessToken = value);

            AddLine(Settings.ExternalIdKey, Settings.ExternalId,
                value =>
                {
                    Settings.ExternalId = value;
                    Connector.LoadConnectionDetails();
                });

            AddLine(Settings.UserNameKey, Settings.UserName,
                value =>
                {
                    Settings.UserName = value;
                    Connector.LoadConnectionDetails();
                });

            AddLine(Settings.UserPictureUrlKey, Settings.UserPictureUrl,
                value =>
                {
                    Settings.UserPictureUrl = value;
                    Connector.LoadConnectionDetails();
                });

            AddLine(Settings.NotificationPendingQueryKey, Settings.NotificationPendingQuery,
                value => Settings.NotificationPendingQuery = value);

            AddLine(Settings.DebugPendingQueryKey, Settings.DebugPendingQuery,
                value => Settings.DebugPendingQuery = value);

            // Text is parsed with int.Parse and no check, so input such as "abc" throws
            // FormatException inside the callback and the setting keeps its old value.
            AddLine(Settings.CurrentScenarioStepKey, Settings.CurrentScenarioStep.ToString(),
                value => Settings.CurrentScenarioStep = int.Parse(value));
            
            // The cast selects the AddLine overload taking Action<string>; passing null gives this
            // line no setter, so the value is shown but not written back.
            AddLine(Settings.FirstAppLaunchTimeKey, Settings.FirstAppLaunchTime.ToString(DateTimeFormat), (Action<string>)null);
            
            AddLine(Settings.LastStoreFeedbackRequestTimeKey, Settings.LastStoreFeedbackRequestTime.ToString(DateTimeFormat), (Action<string>)null);

            AddLine(Settings.ArticleLikeCountKey, Settings.ArticleLikeCount.ToString(),
                value => Settings.ArticleLikeCount = int.Parse(value));

            AddLine(Settings.IsHomeViewNewsfeedKey, Settings.IsHomeViewNewsfeed,
                value => Settings.IsHomeViewNewsfeed = value);
                
            AddLine(Settings.LanguageKey, Settings.Language,
                value => Settings.Language = value);
                
            // Hour, minute and jitter are stored as separate integers; any text int.Parse accepts
            // is saved, with no range check here.
            AddLine(Settings.NotificationScheduleHourKey, Settings.NotificationScheduleHour.ToString(),
                value => Settings.NotificationScheduleHour = int.Parse(value));
                
            AddLine(Settings.NotificationScheduleMinuteKey, Settings.NotificationScheduleMinute.ToString(),
                value => Settings.NotificationScheduleMinute = int.Parse(value));
                
            AddLine(Settings.NotificationScheduleJitterMinutesKey, Settings.NotificationScheduleJitterMinutes.ToString(),
                value => Settings.NotificationScheduleJitterMinutes = int.Parse(value));
        }

        [SuppressMessage("ReSharper", "AsyncVoidLambda")]
        private static async Task DumpChatHistory()
        {
            // All rows are awaited before logging starts; each is written with its ToString form
            // under this page's tag.
            var rows = await HistoryDatabase.Instance.GetChatHistoryRows();
            foreach (var row in rows)
                Log.Debug(Tag, row.ToString());
        }

        [SuppressMessage("ReSharper", "AsyncVoidLambda")]
        private static async Task DumpNewsfeedHistory()
        {
            var rows = await HistoryDatabase.Instance.GetNewsfeedHistoryRows();
            foreach (var row in rows)
                Log.Debug(Tag, row.ToString());
        }

        /// <summary>
        /// Log tag built from this type, shared by both static dump methods.
        /// </summary>
        private static readonly string Tag = Log.CreateLogTag(typeof(DebugPage));
    }
}
