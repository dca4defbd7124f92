/*
 * Adds a bindable text color to the view cell, plus a way to ask subscribers to recompute the
 * cell's size.
 */
using System;
using Xamarin.Forms;
using ValtaNor.Xamarin.Forms;

namespace Hermes.Forms
{
	public class HermesViewCell: ViewCell
	{
		public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(HermesSwitchCell), Color.Default);

		public Color TextColor
		{
			get { return (Color) GetValue (TextColorProperty); }
			set { SetValue (TextColorProperty, value); }
		}

		public event EventHandler CustomForceUpdateSizeRequested;

		/// <summary>
		/// Raises CustomForceUpdateSizeRequested with null event args. Does nothing when no handler
		/// has subscribed.
		/// </summary>
		public void CustomForceUpdateSize()
		{
			CustomForceUpdateSizeRequested?.Invoke(this, null);
		}
	}
}
