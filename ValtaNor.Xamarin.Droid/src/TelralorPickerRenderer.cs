/*
 * Renders the picker as a dropdown Spinner whose adapter holds a copy of the element's Items and
 * is rebuilt whenever that collection changes. The selection travels both ways: a SelectedIndex
 * change moves the spinner, and a user's choice writes SelectedIndex back. Text colour and font
 * size go to the TextView that the spinner shows as its first child. That view exists only after
 * the spinner has built it, so both are applied again on each selection. GetDesiredSize measures
 * the same TextView.
 */
using System.Collections.Specialized;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AColor = Android.Graphics.Color;
using AndroidPicker = Android.Widget.Spinner;
using ValtaNor.Xamarin.Forms;

namespace ValtaNor.Xamarin.Droid
{
	/// <summary>
	/// Renders TelralorPicker as a native dropdown Spinner whose selected-item text follows the
	/// element's TextColor and FontSize.
	/// </summary>
	public class TelralorPickerRenderer : ViewRenderer<TelralorPicker, AndroidPicker>
    {
        public TelralorPickerRenderer(Context context) : base(context)
		{
			AutoPackage = false;
		}

		protected override void OnElementChanged(ElementChangedEventArgs<TelralorPicker> e)
		{
			base.OnElementChanged(e);
			// A renderer being detached gets a null Element, so there is nothing to set up.
			if (Element == null) {
                return;
            }

			// On first attach the control is created and ItemSelected is subscribed once. If the
			// renderer is reused for a new element, only the adapter is rebuilt from the new
			// element's Items.
			if (Control == null)
			{
				SetNativeControl(CreateNativeControl());
				Control.ItemSelected += OnControlItemSelected;
			}
			else
			{
				UpdateItems();
			}

			// The spinner follows later changes to Items, of this element only.
			if (e.OldElement != null)
			{
				((INotifyCollectionChanged)e.OldElement.Items).CollectionChanged -= OnItemsCollectionChanged;
			}
			((INotifyCollectionChanged)Element.Items).CollectionChanged += OnItemsCollectionChanged;

			UpdateSpinnerSelection();
			UpdateTextColor();
            UpdateFontSize();
        }

		protected override void Dispose(bool disposing)
		{
			if (Control != null)
			{
				Control.ItemSelected -= OnControlItemSelected;
			}
			if (Element != null)
			{
				((INotifyCollectionChanged)Element.Items).CollectionChanged -= OnItemsCollectionChanged;
			}
			base.Dispose(disposing);
		}

		protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			switch (e.PropertyName)
			{
				case "SelectedIndex":
					UpdateSpinnerSelection();
					break;
				case "TextColor":
					UpdateTextColor();
                    break;
				case "FontSize":
                    UpdateFontSize();
                    break;
			}
		}

		protected override AndroidPicker CreateNativeControl()
		{
			var spinner = new AndroidPicker(Context, Android.Widget.SpinnerMode.Dropdown);
			// The adapter is filled from Items at creation, and again by UpdateItems when they change.
			spinner.Adapter = CreateAdapter();
			return spinner;
		}

		private Android.Widget.ArrayAdapter CreateAdapter()
		{
			// ToArray copies the items, so the adapter holds a snapshot that does not follow later
			// changes to the collection.
			return new Android.Widget.ArrayAdapter(Context, global::Android.Resource.Layout.SimpleSpinnerItem, System.Linq.Enumerable.ToArray(Element.Items));
		}

		/// <summary>
		/// A new adapter leaves the spinner on its first item, so the element's selection is set
		/// again.
		/// </summary>
		private void UpdateItems()
		{
			Control.Adapter = CreateAdapter();
			UpdateSpinnerSelection();
		}

		private void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			UpdateItems();
		}

		public override SizeRequest GetDesiredSize(int widthConstraint, int heightConstraint)
		{
			SizeRequest borderSize = base.GetDesiredSize(widthConstraint, heightConstraint);
			var textView = GetTextView();
			// Before the spinner has laid out its selected-item view there is no text to measure,
			// so the base size is returned.
			if (textView == null)
			{
				return borderSize;
			}

			var rect = new Android.Graphics.Rect();
			var paint = new Android.Graphics.Paint() { TextSize = textView.TextSize };

			string text = textView.Text;
			paint.GetTextBounds(text, 0, text.Length, rect);
			// 65 and 10% added for the spinner arrow, cannot programatically get the correct width
			double width = rect.Width() * 1.1 + 65 * Resources.DisplayMetrics.Density;

            text = "x";
			paint.GetTextBounds(text, 0, text.Length, rect);
			// The height is four times the pixel height of "x", but never less than the base
			// height. For example, an "x" 20 pixels tall gives 80. For width, text 200 pixels wide
			// at density 2 gives 200 * 1.1 + 130 = 350.
			double height = System.Math.Max(rect.Height() * 4, borderSize.Request.Height);

            borderSize.Request = new Size(width, height);
			return borderSize;
		}

		private Android.Widget.TextView GetTextView()
		{
			if (Control == null || Control.ChildCount == 0)
			{
				return null;
			}
			// The first child of the spinner is the view that shows the current selection.
			return Control.GetChildAt(0) as Android.Widget.TextView;
		}

		private void OnControlItemSelected(object sender, Android.Widget.AdapterView.ItemSelectedEventArgs e)
		{
			// Writing SelectedIndex raises that property's change when the value differs, which
			// sets the spinner to the position it already has.
			Element.SelectedIndex = e.Position;

            // Colour and size are set again on the view that now shows the chosen item.
            // NativeSizeChanged makes Forms ask GetDesiredSize again, because the width depends on
            // that text.
            UpdateTextColor();
            UpdateFontSize();
            ((IVisualElementController)Element).NativeSizeChanged();
		}

		private void UpdateSpinnerSelection()
		{
			// A SelectedIndex of -1, or null Items, selects position 0, so -1 gives 0 and 3 gives
			// 3.
			Control.SetSelection((Element.SelectedIndex == -1 || Element.Items == null) ? 0 : Element.SelectedIndex);
		}

		private void UpdateTextColor()
		{
			var textView = GetTextView();
			if (textView == null)
			{
                return;
            }

			var textColorSelected = Element.TextColor.ToAndroid();
			// The enabled and disabled states both map to the element's colour, so a disabled
			// picker keeps that colour instead of a default dimmed one.
			textView.SetTextColor(new Android.Content.Res.ColorStateList(
                new int[][]
                {
					new int[] {global::Android.Resource.Attribute.StateEnabled}, new int[] {-global::Android.Resource.Attribute.StateEnabled}
                }, new int[] { (int)textColorSelected, (int)textColorSelected }));
		}

        private void UpdateFontSize()
        {
            var textView = GetTextView();
			if (textView == null)
			{
				return;
			}

            // FontSize is applied in scaled pixels, the unit that the TextView TextSize setter
            // uses.
            textView.TextSize = (float)Element.FontSize;
        }
    }
}
