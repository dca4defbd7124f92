/*
 * Renders a Forms label's text as HTML on Android. The text is wrapped in a span that carries the
 * label's horizontal alignment, converted to a spanned string, and shown with link navigation
 * turned on. An HtmlLabel's link color is applied separately. Both updates run when an element is
 * attached and again when the matching property changes. AndroidUtils chooses the HTML parser
 * overload by OS version and can also copy a URL to the clipboard.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ALabel = Android.Widget.TextView;

namespace ValtaNor.Xamarin.Droid
{
	public class HtmlLabelRenderer : LabelRenderer
	{
		public HtmlLabelRenderer(Context context)
			: base(context)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<global::Xamarin.Forms.Label> e)
		{
			base.OnElementChanged(e);
            // Returns early when the renderer is being detached, because both updates read
            // Element.
            if (Element == null) return;
			
			UpdateAttributedText();
			UpdateLinkTextColor();
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			if (e.PropertyName == HtmlLabel.TextProperty.PropertyName || e.PropertyName == HtmlLabel.HorizontalTextAlignmentProperty.PropertyName)
			{
				UpdateAttributedText();
			}
			else if (e.PropertyName == HtmlLabel.LinkTextColorProperty.PropertyName)
			{
				UpdateLinkTextColor();
			}
		}

		private void UpdateAttributedText()
		{
			// Null or empty text leaves whatever the base renderer put in the control as it is.
			if (!string.IsNullOrEmpty(Element.Text))
			{
				string textAlignment;
				switch (Element.HorizontalTextAlignment)
				{
					case global::Xamarin.Forms.TextAlignment.Center:
						textAlignment = "center";
						break;
					case global::Xamarin.Forms.TextAlignment.End:
						textAlignment = "end";
						break;
					case global::Xamarin.Forms.TextAlignment.Start:
					default:
						textAlignment = "start";
						break;
				}

				// For example, text "<b>Hi</b>" with Center alignment becomes a span styled
				// text-align: center that wraps "<b>Hi</b>".
				var htmlContents = "<span style=\"text-align: " + textAlignment + ";\">" + Element.Text + "</span>";
				Control.SetText(htmlContents.HtmlToSpanned(), ALabel.BufferType.Spannable);
				// Without this movement method, links in the spanned text would not respond to
				// taps.
				Control.MovementMethod = LinkMovementMethod.Instance;
			}
		}

		private void UpdateLinkTextColor()
		{
			// Only HtmlLabel elements carry a link color, so other labels keep the control's own
			// link color.
			if (Element is HtmlLabel label) Control.SetLinkTextColor(label.LinkTextColor.ToAndroid());
		}
	}

	public static class AndroidUtils
	{
		public static ISpanned HtmlToSpanned(this string htmlContents)
		{
			// From API level 24 the overload that takes a mode is used, with compact mode. Older
			// versions fall back to the single-argument overload.
			if ((int) Build.VERSION.SdkInt >= 24) return Html.FromHtml(htmlContents, FromHtmlOptions.ModeCompact);

            return Html.FromHtml(htmlContents);
        }

		public static void CopyUrlToClipboard(Context context, string url)
		{
			// A null or empty URL is ignored and the clipboard is left unchanged.
			if (!string.IsNullOrEmpty(url))
			{
				var clipboard = (Android.Content.ClipboardManager) context.GetSystemService(Context.ClipboardService);
				var clip = Android.Content.ClipData.NewRawUri("URI", Android.Net.Uri.Parse(url));
				clipboard.PrimaryClip = clip;
			}
		}
	}
}
