/*
 * Declares platform operations that show or hide the native bars, switch low-profile mode and
 * scale a view. Also holds the string keys for shared resources.
 */
using Xamarin.Forms;

namespace Hermes.Forms
{
	public interface INativeViewHelper
	{
		void ShowNativeBars (bool isVisible);
		void SetLowProfile (bool isLowProfile);
		/// <summary>
		/// Scales the given view by separate horizontal and vertical factors.
		/// </summary>
		void ScaleXY (View view, double scaleX, double scaleY);
	}

	/// <summary>
	/// Each constant's value equals its own name, so callers can use these constants instead of
	/// repeating string literals for resource keys.
	/// </summary>
	public static class HermesResourceKeys
	{
		public const string WarningRed = "WarningRed";
		public const string DividerColor = "DividerColor";
		public const string LikeColor = "LikeColor";
		public const string ActivityIndicatorColor = "ActivityIndicatorColor";
		public const string TextCellMainColor = "TextCellMainColor";
		public const string NotificationTopicColor = "NotificationTopicColor";
		public const string HalfSpace = "HalfSpace";
		public const string SideActionIconButtonDimension = "SideActionIconButtonDimension";
		public const string SettingsCellMainFontSize = "SettingsCellMainFontSize";
		public const string NavBarHeight = "NavBarHeight";
		public const string TopicSuggestionHorizontalSpacing = "TopicSuggestionHorizontalSpacing";
		public const string TopicSuggestionDimension = "TopicSuggestionDimension";
		public const string NavBarIconButton = "NavBarIconButton";
	}
}
