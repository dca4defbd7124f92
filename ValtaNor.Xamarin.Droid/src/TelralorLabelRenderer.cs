/*
 * Limits a TelralorLabel to TailTruncationLines lines and ends overflowing text with an ellipsis.
 * The limit is applied when the element is attached and whenever that property changes.
 */
using System.ComponentModel;
using Android.Content;
using Android.OS;
using Android.Text;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ValtaNor.Xamarin.Droid
{
	public class TelralorLabelRenderer : LabelRenderer
	{
		public TelralorLabelRenderer(Context context)
			: base(context)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<global::Xamarin.Forms.Label> e)
		{
			base.OnElementChanged(e);
			if (Element == null) return;

			UpdateLineBreakMaxLines();
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			if (e.PropertyName == TelralorLabel.TailTruncationLinesProperty.PropertyName) UpdateLineBreakMaxLines();
		}

		private void UpdateLineBreakMaxLines()
		{
			// Zero or negative counts, and labels of other types, leave the control's line and
			// ellipsis settings as they are.
			if (Element is TelralorLabel label && label.TailTruncationLines > 0)
			{
				Control.SetMaxLines(label.TailTruncationLines);
				Control.Ellipsize = TextUtils.TruncateAt.End;

				// BreakStrategy is only available from API level 23.
				if ((int) Build.VERSION.SdkInt >= 23) Control.BreakStrategy = BreakStrategy.HighQuality;
			}
		}
	}
}
