/*
 * Shows a TelralorCheckBox as an AppCompat check box and keeps the checked state in sync both
 * ways. Taps on the native box write IsToggled back to the element, and IsToggled changes on the
 * element set the box. The native control and its CheckedChange handler are created once, and the
 * handler is removed on dispose. The checked and unchecked tints are combined into one color state
 * list that is applied to the box's button.
 */
using System.ComponentModel;
using Android.Content;
using Android.Widget;
using ValtaNor.Xamarin.Forms;
using Android.Support.V7.Widget;
using Color = Android.Graphics.Color;
using Orientation = Android.Widget.Orientation;
using AttributeSet = Android.Util.IAttributeSet;
using Android.Support.V4.Widget;
using Android.Graphics;
using Xamarin.Forms.Platform.Android;
using Android.Content.Res;

namespace ValtaNor.Xamarin.Droid
{
	public class TelralorCheckBoxRenderer : global::Xamarin.Forms.Platform.Android.ViewRenderer<TelralorCheckBox, AppCompatCheckBox>
	{
		public TelralorCheckBoxRenderer(Context context) : base(context)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<TelralorCheckBox> e)
		{
			base.OnElementChanged(e);
			// There is nothing to bind while the renderer is being detached.
			if (e.NewElement == null) return;

			if (Control == null)
			{
				SetNativeControl(new AppCompatCheckBox(Context));
				Control.CheckedChange += OnControlCheckedChange;
			}

			UpdateChecked();
			UpdateTintColor();
		}

		protected override void Dispose(bool disposing)
		{
			if (Control != null) Control.CheckedChange -= OnControlCheckedChange;
			base.Dispose(disposing);
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			// The match is on the name of Switch.IsToggledProperty, so the element's IsToggled
			// change must raise that name for the box to follow it.
			if (e.PropertyName == global::Xamarin.Forms.Switch.IsToggledProperty.PropertyName)
			{
				UpdateChecked();
			}
			else if (e.PropertyName == TelralorCheckBox.CheckedTintProperty.PropertyName || e.PropertyName == TelralorCheckBox.UncheckedTintProperty.PropertyName)
			{
				UpdateTintColor();
			}
		}

		private void OnControlCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			// The element's change then calls UpdateChecked, which sets the same value on the
			// control. Android does not raise CheckedChange for an unchanged value, so the round
			// trip stops there.
			Element.IsToggled = Control.Checked;
		}

		private void UpdateChecked()
		{
			Control.Checked = Element.IsToggled;
		}

		private void UpdateTintColor()
		{
			// Entries are matched by index: the checked state gets CheckedTint and the negated,
			// unchecked state gets UncheckedTint. The two arrays must stay aligned.
			int[][] states = new int[][]{
	            new int[] {Android.Resource.Attribute.StateChecked},
	            new int[] {-Android.Resource.Attribute.StateChecked}
            };
			int[] colors = new int[] { (int)Element.CheckedTint.ToAndroid(), (int)Element.UncheckedTint.ToAndroid() };
			ColorStateList myList = new ColorStateList(states, colors);
			// The compat helper is used so the tint list also reaches the button on older API
			// levels.
			CompoundButtonCompat.SetButtonTintList(Control, myList);
		}
	}
}
