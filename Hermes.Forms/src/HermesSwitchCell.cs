/*
 * Extends the switch cell with a bindable main font size and text color, so both can be set in
 * XAML, styles or bindings and read by whatever draws the cell.
 */
using Xamarin.Forms;
using ValtaNor.Xamarin.Forms;

namespace Hermes.Forms
{
	public class HermesSwitchCell: SwitchCell
	{
		/// <summary>
		/// Defaults to 0. The value is stored through the bindable property system, so bindings and
		/// styles can change it at run time.
		/// </summary>
		public static readonly BindableProperty MainFontSizeProperty = BindableProperty.Create(nameof(MainFontSize), typeof(double), typeof(HermesTextCell), 0d);

		public double MainFontSize
		{
			get { return (double)GetValue(MainFontSizeProperty); }
			set { SetValue(MainFontSizeProperty, value); }
		}
		/// <summary>
		/// Defaults to Color.Default when no color is set.
		/// </summary>
		public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(HermesSwitchCell), Color.Default);

		public Color TextColor
		{
			get { return (Color) GetValue (TextColorProperty); }
			set { SetValue (TextColorProperty, value); }
		}
	}
}
