/*
 * Answers true on Android 5.0 (API 21) and later, and false before, for the shared HTTP code's
 * check on sending a body with DELETE.
 */
using Android.OS;
using ValtaNor.Core;
using Hermes.Forms;

namespace Hermes.Droid
{
    public class HttpClientSupport : IHttpClientSupport
    {
        public bool SupportDeleteBody()
        {
            return Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop;
        }
    }
}
