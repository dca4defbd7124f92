/*
 * Keeps an EventHandler<bool> on any bindable object through an attached property, so code holding
 * that object can read the handler back later with the getter.
 */
using System;
using Xamarin.Forms;

namespace Hermes.Forms
{
    /// <summary>
    /// Attached property that holds a bool event handler on an ImageSource.
    /// </summary>
    public static class ImageSourceExtensions
    {
        /// <summary>
        /// The default is null, so the getter returns null for an object that never had a handler
        /// set.
        /// </summary>
        public static readonly BindableProperty StatusChangedHandlerProperty = BindableProperty.CreateAttached(
             "StatusChangedHandler",
             typeof(EventHandler<bool>),
             typeof(ImageSource),
             null);

        public static EventHandler<bool> GetStatusChangedHandler(this BindableObject bo)
        {
            return (EventHandler<bool>)bo.GetValue(StatusChangedHandlerProperty);
        }

        public static void SetStatusChangedHandler(this BindableObject bo, EventHandler<bool> value)
        {
            bo.SetValue(StatusChangedHandlerProperty, value);
        }
    }
}
