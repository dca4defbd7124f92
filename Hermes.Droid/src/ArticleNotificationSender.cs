/*
 * Fetches content from the Hermes server and posts at most one notification at a time: either a
 * prompt for a pending query or the newest article. SendNotification clears the current
 * notification, builds one shared HermesClient with its event handlers on first use, then starts
 * authentication. The rest runs in those handlers as server replies arrive. OnAuthenticated asks
 * for the pending query; OnPendingQuery either notifies about it or asks for one article;
 * OnArticles stores that article and notifies about it. The client and its subscriptions live in a
 * static field for the life of the process.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using ValtaNor.Core;
using Hermes.Forms;

namespace Hermes.Droid
{
    public static class ArticleNotificationSender
    {
        /// <summary>
        /// Tag and id together name the one notification slot. Cancel and both Notify calls use the
        /// same pair, so a new notification replaces the old one.
        /// </summary>
        public const string NotificationTag = "article";
        public const int NotificationId = 100;

        private static readonly string Tag = Log.CreateLogTag(typeof(ArticleNotificationSender));
        /// <summary>
        /// Created on the first SendNotification call and reused afterwards, so the handlers are
        /// attached only once.
        /// </summary>
        private static HermesClient HermesClient;

        public static void ClearNotification(Context context)
        {
            Log.Debug(Tag, "ClearNotification");
            var notificationManager = NotificationManagerCompat.From(context);
            notificationManager.Cancel(NotificationTag, NotificationId);
        }

        public static void SendNotification(Context context)
        {
            Log.Debug(Tag, "SendNotification");

            ClearNotification(context);
            
            // The lambdas below capture the context of this first call, and later calls keep using
            // them with that same context.
            if (HermesClient == null)
            {
                HermesClient = new HermesClient(HConstants.HermesServerAddress);
                HermesClient.Authenticated += OnAuthenticated;
                HermesClient.GetPendingQuerySuccess += (query) =>
                {
                    OnPendingQuery(context, query);
                };
                HermesClient.GetArticlesSuccess += (articles) =>
                {
                    OnArticles(context, articles).Forget();
                };
            }

            // Google sign-ins authenticate again with the stored refresh token, while Facebook and
            // guest accounts hand the client to AccountConnector. An unknown provider only logs a
            // warning, and no request is made.
            switch (Settings.ExternalTokenProvider)
            {
                case HConstants.GoogleProvider:
                    HermesClient
                        .Authenticate(
                            new HermesAuthenticateRequest
                            {
                                externalToken = Settings.RefreshToken,
                                provider = HConstants.RefreshTokenProvider
                            }).Forget();
                    break;
                case HConstants.FacebookProvider:
                case HConstants.GuestProvider:
                    var accountConnector = new AccountConnector(HermesClient);
                    accountConnector.InitAccount();
                    break;
                default:
                    Log.Warn(Tag, $"SendNotification unknown ExternalTokenProvider={Settings.ExternalTokenProvider}");
                    break;
            }
        }

        private static void OnAuthenticated(string provider, string externalToken, string authToken)
        {
            // Records the time of this check before the pending query is requested.
            Settings.LastPendingQueryCheckTime = DateTime.UtcNow;
            HermesClient.GetPendingQuery().Forget();
        }
        
        private static void OnPendingQuery(Context context, string query)
        {
            Log.Debug(Tag, $"OnPendingQuery with query={query}");
            // A null or empty query falls back to the newest article: the stored pending query is
            // cleared and one article is requested, and OnArticles handles the reply.
            if (string.IsNullOrEmpty(query))
            {
                Settings.NotificationPendingQuery = null;
                HermesClient.GetArticles(1, null).Forget();
            }
            else
            {
                // With daily notifications off, a pending query is neither stored nor shown.
                if (Settings.SendDailyNotifications)
                {
                    Settings.HasUnviewedNotificationArticle = false;
                    Settings.NotificationPendingQuery = query;
                    NotifyPendingQuery(context, query);
                }
            }
        }

        private static async Task OnArticles(Context context, HermesArticle[] articles)
        {
            Log.Debug(Tag, $"OnArticles with articles={articles?.Array2String()}");
            
            // A null or empty array posts nothing, and only the first article is used even if more
            // arrive.
            if (articles != null && articles.Length > 0)
            {
                var article = articles[0].CleanUp();

                // Adding to chat history is awaited before the view is registered and the
                // notification is posted; the registration itself is not awaited.
                await App.AddNotificationArticleToChatHistory(article);

                HermesClient.RegisterArticleView(article.url).Forget();

                NotifyNewArticle(context, article);
            }
        }

        private static void CreateChannel(Context context)
        {
            // Notification channels exist from Android 8 (API 26). On earlier versions this does
            // nothing and the builder's channel id is ignored. It is called before each notify, so
            // the channel is there before the first post.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new Android.App.NotificationChannel(
                    HConstants.NotificationAndroidChannelId, 
                    HConstants.NotificationAndroidChannelName, 
                    Android.App.NotificationImportance.Default);

                var notificationManager = (Android.App.NotificationManager) context.GetSystemService(Context.NotificationService);
                notificationManager.CreateNotificationChannel(channel);
            }
        }

        private static void NotifyPendingQuery(Context context, string query)
        {
            CreateChannel(context);

            var intent = new Intent(context, typeof(MainActivity));
            // Request code 0 with UpdateCurrent makes both kinds of notification share one
            // PendingIntent that opens MainActivity.
            var pendingIntent = Android.App.PendingIntent.GetActivity(
                context, 0, intent, Android.App.PendingIntentFlags.UpdateCurrent);

            // string.Format puts the query into the resource text's placeholder; AutoCancel
            // removes the notification once it is tapped.
            var notification = new NotificationCompat.Builder(context, HConstants.NotificationAndroidChannelId)
                .SetContentIntent(pendingIntent)
                .SetContentText(string.Format(AppResources.PendingQueryNotification, query))
                .SetSmallIcon(Resource.Mipmap.notification_icon)
                .SetAutoCancel(true)
                .Build();
            
            var notificationManager = NotificationManagerCompat.From(context);
            notificationManager.Notify(NotificationTag, NotificationId, notification);
        }
        
        private static void NotifyNewArticle(Context context, HermesArticle article)
        {
            CreateChannel(context);
            
            var intent = new Intent(context, typeof(MainActivity));
            var pendingIntent = Android.App.PendingIntent.GetActivity(
                context, 0, intent, Android.App.PendingIntentFlags.UpdateCurrent);
            
            var notification = new NotificationCompat.Builder(context, HConstants.NotificationAndroidChannelId)
                .SetContentIntent(pendingIntent)
                .SetContentTitle(article.title)
                .SetContentText(article.description)
                .SetSmallIcon(Resource.Mipmap.notification_icon)
                .SetAutoCancel(true)
                .Build();
            
            var notificationManager = NotificationManagerCompat.From(context);
            notificationManager.Notify(NotificationTag, NotificationId, notification);
        }
    }
}
