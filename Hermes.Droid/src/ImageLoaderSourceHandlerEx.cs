/*
 * Loads images with the stock Forms loader, then tells any status handler attached to the image
 * source whether loading succeeded. A non-null bitmap counts as success.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using ValtaNor.Core;
using Hermes.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Hermes.Droid
{
    public class ImageLoaderSourceHandlerEx : IImageSourceHandler
    {
        private readonly ImageLoaderSourceHandler ImageLoaderSourceHandler;

        public ImageLoaderSourceHandlerEx()
        {
            ImageLoaderSourceHandler = new ImageLoaderSourceHandler();
        }
        
        public async Task<Bitmap> LoadImageAsync(ImageSource imageSource, Context context, CancellationToken cancelationToken = new CancellationToken())
        {
            var bmp = await ImageLoaderSourceHandler.LoadImageAsync(imageSource, context, cancelationToken);

            var statusChangedHandler = imageSource.GetStatusChangedHandler();
            // If the load throws, for example on cancellation, the handler is not called and the
            // exception reaches the caller.
            statusChangedHandler?.Invoke(imageSource, bmp != null);

            return bmp;
        }
    }
}
