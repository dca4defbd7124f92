/*
 * Reports the device screen's pixel density and its width in density-independent units, both read
 * from the application context's DisplayMetrics.
 */
using Android.Content;
using ValtaNor.Xamarin.Forms;

namespace ValtaNor.Xamarin.Droid
{
    public class Screen : IScreen
    {
        // Returns pixel density for this screen
        public double GetPixelDensity()
        {
            Context context = global::Android.App.Application.Context;
            global::Android.Util.DisplayMetrics metrics = context.Resources.DisplayMetrics;
            return metrics.Density;
        }

        // Returns display width in design pixels, e.g. 320, 375
        public double GetDisplayScreenWidth()
        {
            Context context = global::Android.App.Application.Context;
            global::Android.Util.DisplayMetrics metrics = context.Resources.DisplayMetrics;
            // Pixel width over density gives the width in design units, for example 1080 pixels at
            // density 3.0 gives 360.
            return (double)metrics.WidthPixels / metrics.Density;
        }
    }
}
