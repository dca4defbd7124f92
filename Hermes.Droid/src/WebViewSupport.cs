/*
 * Reports template literals as supported on Android 5.0 (API 21) and later.
 */
using Android.OS;
using Hermes.Forms;


namespace Hermes.Droid
{
    public class WebViewSupport : IWebViewSupport
    {
        public bool SupportTemplateLiterals()
        {
            return Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop;
        }
    }
}
