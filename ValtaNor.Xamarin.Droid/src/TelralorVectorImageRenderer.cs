/*
 * Shows a drawable resource, named by the element's ImageResource, in the native ImageView and
 * optionally tints it with the element's Tint. The image is updated when the element is attached
 * and whenever either of these two properties changes. The drawable is looked up by name at run
 * time in the app's own package.
 */
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ValtaNor.Xamarin.Forms;

namespace ValtaNor.Xamarin.Droid
{
    public class TelralorVectorImageRenderer : ImageRenderer
    {
        public TelralorVectorImageRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);
            if (Element == null)
            {
                return;
            }

            UpdateImage();
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == TelralorVectorImage.ImageResourceProperty.PropertyName || e.PropertyName == TelralorVectorImage.TintProperty.PropertyName)
            {
                UpdateImage();
            }
        }

        private void UpdateImage()
        {
            // The element must be a TelralorVectorImage, because the cast throws for any other
            // Image.
            var formElement = (TelralorVectorImage)Element;
            var imageName = formElement.ImageResource;
            if (string.IsNullOrEmpty(imageName))
            {
                // An empty or null name replaces the image with the transparent colour resource
                // and leaves any earlier tint filter in place.
                Control.SetImageResource(global::Android.Resource.Color.Transparent);
                return;
            }

            // GetIdentifier returns 0 when no drawable in the package has that name.
            var id = Control.Resources.GetIdentifier(imageName, "drawable", Control.Context.PackageName);
            Control.SetImageResource(id);

            var tint = formElement.Tint;
            // The tint is applied only when set; a Tint back to Default clears an earlier filter.
            if (tint != Color.Default)
            {
                Control.SetColorFilter(tint.ToAndroid());
            }
            else
            {
                Control.SetColorFilter(null);
            }
        }
    }
}
