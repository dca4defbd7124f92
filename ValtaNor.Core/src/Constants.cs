/*
 * Holds shared compile-time values: platform suffixes for version strings, three animation
 * durations and a click-throttle gap in milliseconds, two message key strings and a default iOS
 * status bar height.
 */
namespace ValtaNor.Core
{
    public static class Constants
    {
        public const string iOSVersionSuffix = "-ios";
        public const string AndroidVersionSuffix = "-android";
        public const string WidgetVersionSuffix = "-widget";
        public const string WatchVersionSuffix = "-watch";
        public const string NotificationVersionSuffix = "-notif";
        /// <summary>
        /// The three animation durations step down from 500 to 300 to 100 milliseconds.
        /// </summary>
        public const int SlowAnimationDurationMillis = 500;
        public const int MediumAnimationDurationMillis = 300;
        public const int FastAnimationDurationMillis = 100;
        public const int MinimumDelayBetweenClickMillis = 600;
        public const int PlaceholderAnimationCycleMillis = 2000;
        public const string MenuMessage = "TELRALOR.MenuMessage";
        public const string PageAppearingMessage = "TELRALOR.PageAppearing";
        public const int iOSDefaultStatusBarHeight = 20; // Navigation Bar Present
    }
}
