/*
 * Connects HermesWebView to a native CustomAndroidWebView. CreateNativeControl installs the tap
 * listener. OnElementChanged moves the script and scroll request subscriptions from the old
 * element to the new one and configures the control. The handlers pass taps, scroll positions and
 * script results back to the element, converting between Forms units and pixels through the
 * context's density.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Android.Views;
using Plugin.CurrentActivity;
using Xamarin.Forms;
using Hermes.Forms;
using Xamarin.Forms.Platform.Android;

namespace Hermes.Droid
{
    public class HermesWebViewRenderer : WebViewRenderer
    {
        private static readonly string LogTag = ValtaNor.Core.Log.CreateLogTag(typeof(HermesWebViewRenderer));

        public HermesWebViewRenderer(Context context) : base(context)
        {
        }

        protected override global::Android.Webkit.WebView CreateNativeControl()
        {
            var webView = new CustomAndroidWebView(Context);
            // Confirmed single taps end in HermesWebView.NotifyTapped through OnTap.
            webView.SetGestureListener(new TapGestureListener(() =>
            {
                OnTap();
            }));
            return webView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement is HermesWebView oldHermesWebView)
            {
                oldHermesWebView.JavascriptRequested -= OnJavascriptRequested;
                oldHermesWebView.ScrollRequested -= OnScrollRequested;
            }

            if (e.NewElement is HermesWebView newHermesWebView)
            {
                newHermesWebView.JavascriptRequested += OnJavascriptRequested;
                newHermesWebView.ScrollRequested += OnScrollRequested;
            }

            // Built-in zoom with hidden zoom buttons leaves pinch-zoom as the only way to zoom.
            Control.Settings.JavaScriptEnabled = true;
            Control.Settings.BuiltInZoomControls = true;
            Control.Settings.DisplayZoomControls = false;

            // The ScrollChange event needs API 23; on older devices scroll positions are never
            // reported. It is removed first, so a reused control reports once.
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                Control.ScrollChange -= OnScrollChange;
                Control.ScrollChange += OnScrollChange;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The handler is removed while Control still exists, before the base disposes of it.
            if (Control != null && Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                Control.ScrollChange -= OnScrollChange;
            }

            base.Dispose(disposing);
        }

        private string OnJavascriptRequested(string script, Action<string> callback)
        {
            // Scripts run only while a HermesWebView is attached. The result reaches the caller
            // through the callback, and the return value is always null.
            if (Element is HermesWebView hermesWebView)
            {
                Control.EvaluateJavascript(script, new JavascriptCallback(callback));
            }

            return null;
        }

        private void OnScrollRequested(double x, double y)
        {
            if (Control != null)
            {
                // Requests come in Forms units: on a density of 2.625, y = 100 becomes 262.5, and
                // the cast truncates it to 262 pixels.
                Control.ScrollX = (int) Context.ToPixels(x);
                Control.ScrollY = (int) Context.ToPixels(y);
            }
        }

        private void OnTap()
        {
            if (Element is HermesWebView hermesWebView)
            {
                hermesWebView.NotifyTapped();
            }
        }
        
        private void OnScrollChange(object sender, Android.Views.View.ScrollChangeEventArgs e)
        {
            if (Element is HermesWebView hermesWebView)
            {
                // Example: ScrollY 600 px and Height 1200 px on a density of 2.0 give an offset of
                // 300 and a visible bottom of 900. ContentHeight is passed on as Android reports
                // it, without conversion.
                var scrollOffset = Context.FromPixels(e.ScrollY);
                var visibleMostBottom = scrollOffset + Context.FromPixels(Control.Height);
                hermesWebView.NotifyScrolled(scrollOffset, visibleMostBottom, Control.ContentHeight);
            }
        }
    }
}
