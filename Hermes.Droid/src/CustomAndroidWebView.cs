/*
 * A WebView that reports confirmed single taps and replaces the built-in long-press context menu
 * with an app action sheet. TapGestureListener turns the gesture detector's confirmed single tap
 * into a plain Action. A caller installs it through SetGestureListener, after which every touch
 * event goes to the detector once the WebView has handled it. Long presses on links or images open
 * a sheet with share, copy and open actions on the URL Android reports for the hit.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.Webkit;
using Android.Views;
using ValtaNor.Core;
using ValtaNor.Xamarin.Droid;
using ValtaNor.Xamarin.Forms;
using Hermes.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using WebView = Android.Webkit.WebView;

namespace Hermes.Droid
{
    internal class TapGestureListener : GestureDetector.SimpleOnGestureListener
    {
        private Action SingleTapConfirmed;

        public TapGestureListener(Action onSingleTapConfirmed)
        {
            SingleTapConfirmed = onSingleTapConfirmed;
        }
        
        /// <summary>
        /// Fires only after the detector rules out a double tap, so a double tap to zoom is not
        /// counted as a tap.
        /// </summary>
        public override bool OnSingleTapConfirmed(MotionEvent e)
        {
            var result = base.OnSingleTapConfirmed(e);
            SingleTapConfirmed?.Invoke();
            return result;
        }
    }

    public class CustomAndroidWebView : WebView
    {
        private static readonly string LogTag = Log.CreateLogTag(typeof(CustomAndroidWebView));
        /// <summary>
        /// Null until SetGestureListener is called; until then, touches reach no detector.
        /// </summary>
        private GestureDetector GestureDetector;

        public CustomAndroidWebView(Context context) : base(context)
        {
        }

        public CustomAndroidWebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public void SetGestureListener(GestureDetector.IOnGestureListener listener)
        {
            GestureDetector = new GestureDetector(Context, listener);
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // The WebView handles the touch first, so scrolling and link clicks keep working. The
            // detector only watches, and its return value is ignored.
            var result = base.OnTouchEvent(e);
            GestureDetector?.OnTouchEvent(e);
            return result;
        }

        protected override void OnCreateContextMenu(IContextMenu menu)
        {
            var result = GetHitTestResult();
            var extra = result.Extra;
            Log.Debug(LogTag, $"OnCreateContextMenu Type={result.Type}, Extra={extra}");
            // Other hit types, such as plain text, show nothing, since the base menu is never
            // built here.
            switch (result.Type)
            {
                case Android.Webkit.HitTestResult.SrcAnchor:
                case Android.Webkit.HitTestResult.SrcImageAnchor:
                    ValtaNor.Xamarin.Forms.FormsUtils.DisplayActionSheet(extra,
                        AppResources.Cancel,
                        new List<MoreMenuEntry>
                        {
                            new MoreMenuEntry(AppResources.Share, () => { Share(extra); }),
                            new MoreMenuEntry(AppResources.CopyLink, () => { CopyLink(extra); }),
                            new MoreMenuEntry(AppResources.OpenInBrowser, () => { Browser.OpenAsync(extra); })
                        },
                        null,
                        Xamarin.Forms.Application.Current.MainPage);
                    break;
                // Plain images get no open-in-browser entry, and the copy entry copies the image's
                // address.
                case Android.Webkit.HitTestResult.Image:
                    ValtaNor.Xamarin.Forms.FormsUtils.DisplayActionSheet(extra,
                        AppResources.Cancel,
                        new List<MoreMenuEntry>
                        {
                            new MoreMenuEntry(AppResources.Share, () => { Share(extra); }),
                            new MoreMenuEntry(AppResources.CopyImageLocation, () => { CopyLink(extra); })
                        },
                        null,
                        Xamarin.Forms.Application.Current.MainPage);
                    break;
            }
        }

        private void Share(string extra)
        {
            Xamarin.Forms.DependencyService.Get<IOtherAppHelper>()
                .ShareUrl(extra, extra, null, null);
        }

        private void CopyLink(string extra)
        {
            AndroidUtils.CopyUrlToClipboard(Context, extra);
        }
    }
}
