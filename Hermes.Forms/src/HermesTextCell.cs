/*
 * Extends the text cell with bindable settings for the main font size, the iOS accessory on the
 * cell and where the iOS detail text is placed. Each setting works through a bindable property, so
 * it can be set in XAML or through bindings.
 */
using Xamarin.Forms;
using ValtaNor.Xamarin.Forms;

namespace Hermes.Forms
{
	public class HermesTextCell: TextCell
	{
		public static readonly BindableProperty MainFontSizeProperty = BindableProperty.Create(nameof(MainFontSize), typeof(double), typeof(HermesTextCell), 0d);

		public double MainFontSize
		{
			get { return (double)GetValue(MainFontSizeProperty); }
			set { SetValue(MainFontSizeProperty, value); }
		}

		/// <summary>
		/// Defaults to iOSAccessory.None.
		/// </summary>
		public static readonly BindableProperty iOSAccessoryProperty = BindableProperty.Create(nameof(iOSAccessory), typeof(iOSAccessory), typeof(HermesTextCell), iOSAccessory.None);
		public iOSAccessory iOSAccessory
		{
			get => (iOSAccessory)GetValue(iOSAccessoryProperty);
			set => SetValue(iOSAccessoryProperty, value);
		}

		/// <summary>
		/// Defaults to Bottom; Right is the only other value of iOSDetailPosition.
		/// </summary>
		public static readonly BindableProperty iOSDetailPositionProperty = BindableProperty.Create(nameof(iOSDetailPosition), typeof(iOSDetailPosition), typeof(HermesTextCell), iOSDetailPosition.Bottom);
		public iOSDetailPosition iOSDetailPosition
		{
			get => (iOSDetailPosition)GetValue(iOSDetailPositionProperty);
			set => SetValue(iOSDetailPositionProperty, value);
		}
	}
}
