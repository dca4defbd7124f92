/*
 * Applies TelralorButton's minimum size, padding and AllCaps to the native Android button, and
 * reapplies the size and padding before each measure. Every button control shares one touch
 * listener. The listener finds the renderer through the view's Tag and raises pressed, released
 * and clicked events on the element.
 */
using Android.Content;
using Android.Views;
using ValtaNor.Xamarin.Forms;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Button = Xamarin.Forms.Button;
using View = Android.Views.View;

namespace ValtaNor.Xamarin.Droid
{
	/// <summary>   A button renderer applying minimum size, padding and caps. </summary>
	/// <seealso cref="ButtonRenderer"/>
	public class TelralorButtonRenderer : ButtonRenderer
	{
		/// <inheritdoc/>
		public TelralorButtonRenderer(Context context) : base(context)
		{
		}

		/// <inheritdoc/>
		protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
		{
			base.OnElementChanged(e);
			if (Element == null) { return; }
			// One shared listener instance serves all buttons, and the renderer is found again
			// through the view's Tag at touch time.
			Control.SetOnTouchListener(ButtonTouchListener.Instance.Value);
			UpdateAll();
		}

		/// <inheritdoc/>
		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			switch (e.PropertyName)
			{
                case nameof(TelralorButton.MinimumWidthRequest): UpdateMinimumWidth(); break;
                case nameof(TelralorButton.MinimumHeightRequest): UpdateMinimumHeight(); break;
                case nameof(TelralorButton.Padding): UpdatePadding(); break;
				case nameof(TelralorButton.AllCaps): UpdateAllCaps(); break;
			}
		}

		/// <inheritdoc/>
		public override SizeRequest GetDesiredSize(int widthConstraint, int heightConstraint)
		{
			// The size and padding are reapplied before every measure, so the base measurement
			// always sees the current values.
			UpdateMinimumWidth();
			UpdateMinimumHeight();
			UpdatePadding();
			return base.GetDesiredSize(widthConstraint, heightConstraint);
		}

		void UpdateAll()
		{
			UpdateMinimumWidth();
			UpdateMinimumHeight();
			UpdatePadding();
			UpdateAllCaps();
		}

		/// <summary>   Updates the minimum width. </summary>
		void UpdateMinimumWidth()
		{
			// Both the TextView minimum and the View minimum are set, because each one limits
			// measurement on its own.
			var width = (int)Context.ToPixels(Element.MinimumWidthRequest);
			Control.SetMinWidth(width);
			Control.SetMinimumWidth(width);
		}

		/// <summary>   Updates the minimum height. </summary>
		void UpdateMinimumHeight()
		{
			var height = (int)Context.ToPixels(Element.MinimumHeightRequest);
			Control.SetMinHeight(height);
			Control.SetMinimumHeight(height);
		}

		/// <summary>   Updates the padding. </summary>
		void UpdatePadding()
		{
			// Elements that are not a TelralorButton keep the native padding.
			if (Element is TelralorButton button)
			{
				var padding = button.Padding;
				Control.SetPadding(
					(int)Context.ToPixels(padding.Left),
					(int)Context.ToPixels(padding.Top),
					(int)Context.ToPixels(padding.Right),
					(int)Context.ToPixels(padding.Bottom));
			}
		}

		void UpdateAllCaps()
		{
			if (Element is TelralorButton button)
			{
				Control.SetAllCaps(button.AllCaps);
			}
		}
	}

	/// <summary>   A button touch listener. </summary>
	internal class ButtonTouchListener : Java.Lang.Object, View.IOnTouchListener
	{
		public static readonly System.Lazy<ButtonTouchListener> Instance = new System.Lazy<ButtonTouchListener>(() => new ButtonTouchListener());

		public bool OnTouch(View v, MotionEvent e)
		{
			// Views whose Tag is not a ButtonRenderer are ignored.
			if (v.Tag is ButtonRenderer r)
			{
				IButtonController element = r.Element;
				var telralorButton = r.Element as TelralorButton;

				switch (e.Action)
				{
					case MotionEventActions.Down:
						element?.SendPressed();
						telralorButton?.OnPressed();
						break;
					case MotionEventActions.Up:
						element?.SendReleased();
						telralorButton?.OnReleased();
						// OnClicked fires only on an Up inside the button bounds; a finger lifted
						// outside, like a Cancel, releases without clicking.
						if (e.GetX() >= 0 && e.GetX() < v.Width && e.GetY() >= 0 && e.GetY() < v.Height)
						{
							telralorButton?.OnClicked();
						}
						break;
					case MotionEventActions.Cancel:
						telralorButton?.OnReleased();
						break;
				}
			}
			// Returning false lets the native control keep handling the touch itself, including
			// its pressed state and click.
			return false;
		}
	}
}
