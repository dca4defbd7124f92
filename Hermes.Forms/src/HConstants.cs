/*
 * Holds app-wide settings as static members: store and social sign-in identifiers, server
 * endpoints and client timing, sign-in provider names, chat and reading-time numbers,
 * store-feedback thresholds, analytics event names, languages, notification channel values,
 * share-target schemes and image limits. The only code that runs is in the two server addresses,
 * which read environment variables once when the class is initialized. Const members are copied
 * into calling code at compile time. The static arrays, dictionary and article are each a single
 * shared mutable object.
 */
using System;
using System.Collections.Generic;

using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;

namespace Hermes.Forms
{
    public static class HConstants
    {
        /* AppStore */

        public const string iOSAppStoreId = "YOUR_IOS_APP_STORE_ID";

        /* Facebook */

        public const string FacebookAppId = "YOUR_FACEBOOK_APP_ID";

        /// <summary>
        /// This is a static field, not a constant: every reader shares this one array, so writing
        /// to an element changes it for all callers, and the same holds for the other arrays below.
        /// </summary>
        public static string[] FacebookReadImportPermissions = new string[] { "user_posts" };

        /* Google */

        public static string[] GoogleScopes = new string[]
        {
            "profile", "openid"
        };

        public static string GoogleServerClientId = "YOUR_GOOGLE_SERVER_CLIENT_ID";

        /* Twitter */

        public static string TwitterConsumerKey = "YOUR_TWITTER_CONSUMER_KEY";

        public static string TwitterConsumerSecret = "YOUR_TWITTER_CONSUMER_SECRET";

        /* Server */

        public const int SignInRequestCode = 42;

        /// <summary>
        /// If HERMES_SERVER_ADDRESS is unset, the fallback is used; an empty value is kept, because
        /// ?? replaces only null. Changing the variable after the class is initialized has no
        /// effect on this field.
        /// </summary>
        public static readonly string HermesServerAddress = Environment.GetEnvironmentVariable("HERMES_SERVER_ADDRESS") ?? "https://server.example";

        /// <summary>
        /// Uses the same lookup-with-fallback for the WebSocket endpoint, whose fallback carries
        /// its own port.
        /// </summary>
        public static readonly string HermesWSServerAddress = Environment.GetEnvironmentVariable("HERMES_WS_SERVER_ADDRESS") ?? "wss://server.example:8084/ws";

        public const int HermesClientTimeoutMillis = 12000;

        public const int HermesClientExtraDelayByAttemptMillis = 1000;

        public const int HermesClientMaxRetryDelayMillis = 6000;

        public const int TutorialResumePostFlowDelayMillis = 1000;

        public const string GuestProvider = "guest";

        public const string FacebookProvider = "facebook";

        public const string GoogleProvider = "google";

        public const string TwitterProvider = "twitter";

        public const string RefreshTokenProvider = "refreshToken";

        /* Chat */

        public const int ArticleInitialReadingTimeMillis = 1300;

        public const int EnglishCharacterReadingTimeMillis = 65;

        public const int KoreanCharacterReadingTimeMillis = 162;

        /// <summary>
        /// One shared instance with settable fields; an edit made through this field is seen by
        /// every later reader.
        /// </summary>
        public static HermesArticle KoreanWeatherArticle = new HermesArticle
        {
            title = "네이버 날씨",
            description = "생활에 꼭 필요한 날씨와 대기환경정보",
            imageUrl = "https://ssl.pstatic.net/static/weather/m/og_weather.png",
            favIconUrl = "https://ssl.pstatic.net/static/www/nFavicon24.png",
            url = "https://weather.naver.com"
        };

        public const int HistoryRestoreItemCount = 20;

        public const int ChatTrimmingTriggerChildCount = 50;

        public const int ChatTrimmingMaxChildCount = 20;

        /* Store Feedback */

        public const int StoreFeedbackRequestMinArticleLikeCount = 3;

        public const int StoreFeedbackRequestMinDaysAfterFirstLaunch = 3;

        public const int StoreFeedbackRequestIntervalInDays = 124;

        /* Analytics */

        public const string AnalyticsEventShareTo = "Share To";

        public const string AnalyticsEventAddBookmark = "Add Bookmark";

        public const string AnalyticsEventSettingDailyNotifications = "Setting - Daily Notifications";

        public const string AnalyticsEventSettingExternalBrowser = "Setting - External Browser";

        public const string AnalyticsEventSettingReaderModeAuto = "Setting - Reader Mode - Auto";

        public const string AnalyticsEventSettingReaderModeTheme = "Setting - Reader Mode - Theme";

        public const string AnalyticsEventSettingReaderModeFont = "Setting - Reader Mode - Font";

        /* Language */

        public const string LanguageEnglish = "en";

        public const string LanguageFrench = "fr";

        public const string LanguageKorean = "ko";

        /// <summary>
        /// Keys are the language constants above, so DefaultLanguage starts out as a key; a new
        /// language needs both a constant and an entry here.
        /// </summary>
        public static Dictionary<string, string> LanguageOptions = new Dictionary<string, string>
        {
            [LanguageEnglish] = "English",
            [LanguageFrench] = "Français",
            [LanguageKorean] = "한국어"
        };

        /// <summary>
        /// Bound to LanguageEnglish at compile time, so changing that constant's value changes the
        /// default too.
        /// </summary>
        public const string DefaultLanguage = LanguageEnglish;

        /* Notification */

        public const string NotificationTopic = "notification";

        public const string NotificationAndroidChannelId = "neil_article";

        public const string NotificationAndroidChannelName = "Neil";

        /* AppSchemes */

        public const string CopyLinkAppScheme = "copy";

        public const string SafariAppScheme = "safari";

        public const string FirefoxAppScheme = "firefox";

        public const string GoogleChromeAppScheme = "googlechrome";

        public const string FacebookAppScheme = "fb";

        public const string TwitterAppScheme = "twitter";

        /// <summary>
        /// Holds all six scheme constants in its own order: Twitter before Facebook, and copy last.
        /// Through OtherAppUtils.NormalizeAppName, "fb" becomes "facebook" and "googlechrome"
        /// becomes "chrome", while the other four come back unchanged.
        /// </summary>
        public static string[] AllAppSchemes = new string[]
        {
            SafariAppScheme,
            FirefoxAppScheme,
            GoogleChromeAppScheme,
            TwitterAppScheme,
            FacebookAppScheme,
            CopyLinkAppScheme
        };

        /* Image */

        public const double ArticleImageDimensionRatio = 0.6;

        public const int ArticleOriginalImageMinDimension = 100;

        public const string DefaultSubdomain = "www.";
    }
}
