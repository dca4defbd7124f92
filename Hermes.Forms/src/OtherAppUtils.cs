/*
 * Maps an app or share-target identifier to a short lowercase name. It tests exact identifiers and
 * substrings in a fixed order, and returns anything unmatched lowercased.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Hermes.Forms
{
    public static class OtherAppUtils
    {
        public static string NormalizeAppName(string app)
        {
            // Lowercasing first makes every comparison below case-insensitive; a null app throws
            // here.
            app = app.ToLowerInvariant();

            if (app == "copy" || app == "com.apple.uikit.activity.copytopasteboard" || app == "com.google.android.apps.docs")
            {
                return "copy";
            }
            else if (app == "fb" || app.Contains("facebook"))
            {
                return "facebook";
            }
            else if (app.Contains("twitter"))
            {
                return "twitter";
            }
            else if (app.Contains("firefox"))
            {
                return "firefox";
            }
            else if (app.Contains("chrome"))
            {
                return "chrome";
            }
            else if (app.Contains("whatsapp"))
            {
                return "whatsapp";
            }
            else if (app == "com.alohabrowser.alohabrowser.alohabrowsershare")
            {
                return "aloha browser";
            }
            else if (app == "com.ideashower.readitlater.pro")
            {
                return "pocket";
            }
            else if (app == "com.kakao.talk" || app == "com.iwilab.kakaotalk.share")
            {
                return "kakaotalk";
            }
            else if (app == "com.marcoarment.instapaperpro.instapapersave")
            {
                return "instapaper";
            }
            else if (app == "com.nhn.android.band")
            {
                return "band";
            }
            else if (app == "com.samsung.android.messaging")
            {
                return "samsung messages";
            }
            else if (app == "fr.gaulupeau.apps.inthepoche")
            {
                return "wallabag";
            }
            else if (app == "org.thoughtcrime.securesms")
            {
                return "signal";
            }
            else
            {
                // Unknown identifiers come back lowercased, not in their original case; for
                // example, "Safari" becomes "safari".
                return app;
            }
        }
    }
}
