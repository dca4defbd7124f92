/*
 * Shows a named drawable placeholder, optionally tinted, in a TelralorCircleImage whenever its
 * Source is null. OnAttached subscribes to the image's property changes only when the element
 * carries a PlaceholderEffect. After that, every Source change runs UpdatePlaceholder again, and
 * OnDetached unsubscribes. Failures are logged and never thrown.
 */
using System;
using System.Linq;
using Android.Widget;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Android.Graphics;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;

namespace ValtaNor.Xamarin.Droid
{
    public class ImagePlaceholderEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            try
            {
                // The handler is added only for TelralorCircleImage elements carrying a
                // PlaceholderEffect, and removed in OnDetached.
                var effect = (PlaceholderEffect)Element.Effects.FirstOrDefault(e => e is PlaceholderEffect);
                if(effect != null && Element is TelralorCircleImage image)
                {
                    image.PropertyChanged += OnImagePropertyChanged;
                    this.UpdatePlaceholder();
                }
            }
            catch (Exception e)
            {
                Log.Error(Tag, $"Failed to load placeholder with exception={e}");
            }
        }

        private static readonly string Tag = Log.CreateLogTag(typeof(ImagePlaceholderEffect));

        private void OnImagePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(TelralorCircleImage.Source))
            {
                UpdatePlaceholder();
            }
        }
        
        private void UpdatePlaceholder()
        {
            try
            {
                ImageView control = this.Control as ImageView;
                // The placeholder drawable is looked up by name at runtime in the app package's
                // "drawable" resources, so the name has to match a drawable file.
                if(((FFImageLoading.Forms.CachedImage)Element).Source == null)
                { 
                    var resourceName = PlaceholderEffect.GetPlaceholderSource(Element);
                    var res = control.Resources.GetIdentifier(resourceName, "drawable", control.Context.PackageName);
                    control.SetImageResource(res);
                    var placeholderColor = PlaceholderEffect.GetPlaceholderColor(Element);
                    // Color.Default means no tint was set, so the drawable keeps its own colors.
                    if (placeholderColor != global::Xamarin.Forms.Color.Default)
                        control.SetColorFilter(placeholderColor.ToAndroid());
                }
                else
                {
                    // Once a real Source exists, the placeholder tint is cleared so that it does
                    // not color the loaded image.
                    control.SetColorFilter(null);
                }
            }
            catch (Exception e)
            {
                Log.Warn(Tag, $"Failed to load placeholder with exception={e}");
            }
        }

        protected override void OnDetached()
        {
            // Removing a handler that was never added is a no-op for C# events, so this is fine
            // even when OnAttached skipped the subscription.
            Element.PropertyChanged -= OnImagePropertyChanged;
        }
    }
}
