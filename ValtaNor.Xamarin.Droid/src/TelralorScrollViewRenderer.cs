using Android.Content;
using Android.Views;
using Android.Widget;
using ValtaNor.Xamarin.Forms;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ValtaNor.Xamarin.Droid
{
	/// <summary>   A telralor scroll view renderer. </summary>
	/// <seealso cref="ScrollViewRenderer"/>
	public class TelralorScrollViewRenderer : ScrollViewRenderer
	{
		/// <inheritdoc/>
		public TelralorScrollViewRenderer(Context context) : base(context)
		{
		}

		/// <inheritdoc/>
		protected override void OnElementChanged(VisualElementChangedEventArgs e)
		{
			base.OnElementChanged(e);

			// The handler moves from the old element to the new one. NewElement is assumed
			// non-null here.
			if (e.OldElement != null)
				e.OldElement.PropertyChanged -= OnElementPropertyChanged;
			e.NewElement.PropertyChanged += OnElementPropertyChanged;
			UpdateScrollBarEnabled();
		}

		/// <inheritdoc/>
		protected override void Dispose(bool disposing)
		{
			if (Element != null)
				Element.PropertyChanged -= OnElementPropertyChanged;

			base.Dispose(disposing);
		}

		/// <inheritdoc/>
		protected void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// Scroll position changes also reapply the flags, so children added later receive
				// the scroll bar setting.
				case "ScrollX":
				case "ScrollY":
				case "IsScrollBarEnabled":
					UpdateScrollBarEnabled();
					break;
			}
		}

		/// <summary>   Gets scroll bar enabled. </summary>
		void UpdateScrollBarEnabled()
		{
			if (Element is TelralorScrollView sv)
			{
				HorizontalScrollBarEnabled = sv.IsScrollBarEnabled;
				VerticalScrollBarEnabled = sv.IsScrollBarEnabled;

				for (int i = 0; i < ChildCount; i++)
				{
					var child = GetChildAt(i);
					child.HorizontalScrollBarEnabled = sv.IsScrollBarEnabled;
					child.VerticalScrollBarEnabled = sv.IsScrollBarEnabled;
				}
			}
		}

		public override bool OnInterceptTouchEvent(MotionEvent ev)
		{
			var scrollView = Element as TelralorScrollView;
			var canInteract = scrollView?.IsScrollingEnabled;
			// Scrolling is blocked only when IsScrollingEnabled is explicitly false. For other
			// scroll views, canInteract is null and the base behaviour applies.
			if (canInteract == false)
			{
				return false;
			}

			return base.OnInterceptTouchEvent(ev);
		}
	}
}
