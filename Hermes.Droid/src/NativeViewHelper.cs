/*
 * Controls system bar visibility through the current activity, and native scaling for Forms views.
 * ShowNativeBars and SetLowProfile write the decor view's system UI flags, while ScaleXY works on
 * the native view behind a Forms view.
 */
using Android.App;
using Android.Runtime;
using Android.Views;
using ValtaNor.Core;
using ValtaNor.Xamarin.Droid;
using ValtaNor.Xamarin.Forms;
using Hermes.Forms;
using Plugin.CurrentActivity;
using Xamarin.Forms;

namespace Hermes.Droid
{
    public class NativeViewHelper : INativeViewHelper
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(NativeViewHelper));
        public void ShowNativeBars(bool isVisible)
        {
            var activity = CrossCurrentActivity.Current.Activity;
            var view = activity.Window.DecorView;
            if (isVisible)
            {
                // Visible is zero, so showing the bars clears every flag, not only those set
                // below.
                view.SystemUiVisibility = StatusBarVisibility.Visible;
            }
            else
            {
                // Hiding adds to the flags already set. Without the sticky variant, Immersive
                // keeps the bars away until the user swipes them in.
                var uiOptions = (int) view.SystemUiVisibility;
                uiOptions |= (int) SystemUiFlags.LowProfile;
                uiOptions |= (int) SystemUiFlags.Fullscreen;
                uiOptions |= (int) SystemUiFlags.HideNavigation;
                uiOptions |= (int) SystemUiFlags.Immersive;
                
                #pragma warning disable CA1416
                view.SystemUiVisibility = (StatusBarVisibility) uiOptions;
                #pragma warning restore CA1416
            }
        }

        public void SetLowProfile(bool isLowProfile)
        {
            var activity = CrossCurrentActivity.Current.Activity;
            if (activity == null)
            {
                Log.Warn(Tag, "Failed to set low profile because current activity is null");
                return;
            }

            var view = activity.Window.DecorView;
            // Hidden has the same value as the low-profile flag, so this dims the bars rather than
            // removing them, and it drops any other flags.
            view.SystemUiVisibility = isLowProfile ? StatusBarVisibility.Hidden : StatusBarVisibility.Visible;
        }

        public void ScaleXY(Xamarin.Forms.View view, double scaleX, double scaleY)
        {
            var renderer = Xamarin.Forms.Platform.Android.Platform.GetRenderer(view);
            if (renderer != null)
            {
                var androidView = renderer.View;
                // The native scale is the Forms Scale times each factor: Scale 1.5 with factors 2
                // and 1 gives 3.0 and 1.5.
                androidView.ScaleX = (float) view.Scale * (float) scaleX;
                androidView.ScaleY = (float) view.Scale * (float) scaleY;
            }
            else
            {
                Log.Warn(Tag, $"Failed to get renderer for view={view}");
            }
        }
    }
}
