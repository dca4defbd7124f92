/*
 * Fills OptionContainer with one button per app scheme for which the IOtherAppHelper service's
 * HasApp returns true, then a divider and a final "more" button. Init clears and rebuilds the
 * container on each call. Tapping an app button raises AppSelected with that button's scheme, and
 * tapping the last button raises RegularShareSelected. Button labels come from AppResources.
 */
using System.Linq;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;

namespace Hermes.Forms
{
	public partial class QuickShareView : RoundedContentView
	{
		private static readonly string Tag = Log.CreateLogTag(typeof(QuickShareView));
		private static Color ButtonTextColor = Color.Gray;
		private static Thickness ButtonMargin = new Thickness(16, 0);

		public delegate void AppSelectedHandler(string appScheme);

		public delegate void RegularShareSelectedHandler();

		public event AppSelectedHandler AppSelected;
		public event RegularShareSelectedHandler RegularShareSelected;

		public QuickShareView()
		{
			InitializeComponent();
		}

		public void Init()
		{
			// Clearing first means repeated Init calls replace the buttons instead of adding
			// duplicates.
			OptionContainer.Children.Clear();

			foreach (var appScheme in BuildQuickShareOptions())
			{
				// Copy-link uses its own string; any other scheme "x" looks up resource
				// "AppScheme_x" and falls back to "x" itself when no such resource exists.
				var btnText = appScheme == HConstants.CopyLinkAppScheme ? AppResources.CopyLink :
					AppResources.ResourceManager.GetString("AppScheme_" + appScheme, AppResources.Culture) ?? appScheme;

				var btn = BuildBrandButton(appScheme, btnText);
				// foreach gives each iteration its own appScheme, so each handler reports its own
				// button's scheme.
				btn.AddTapHandler((s, e) =>
				{
					AppSelected?.Invoke(appScheme);
				});

				OptionContainer.Children.Add(btn);
			}

			AddDivider();

			var moreButton = new BrandedButton
			{
				Margin = ButtonMargin,
				ContentHorizontalAlignment = LayoutOptions.Start,
				TextColor = ButtonTextColor,
				Text = AppResources.QuickShareMore,
				LogoColor = TelralorColors.ControlTint,
				LogoIcon = FormsUtils.GetResource<string>("ShareIcon"),
				LogoFontSize = 28,
				LogoMargin = new Thickness(-2, 0, 0, 0)
			};
			moreButton.AddTapHandler((s, e) =>
			{
				RegularShareSelected?.Invoke();
			});
			OptionContainer.Children.Add(moreButton);
		}

		private string[] BuildQuickShareOptions()
		{
			var helper = DependencyService.Get<IOtherAppHelper>();
			// Filtering keeps the order of AllAppSchemes, which is the order the buttons appear
			// in.
			return HConstants.AllAppSchemes.Where(helper.HasApp).ToArray();
		}

		private static BrandedButton BuildBrandButton(string scheme, string displayText)
		{
			var btn = new BrandedButton
			{
				Margin = ButtonMargin,
				ContentHorizontalAlignment = LayoutOptions.Start,
				TextColor = ButtonTextColor,
				Text = displayText
			};

			// Schemes without a case here get a text-only button with no logo.
			switch (scheme)
			{
				case HConstants.FacebookAppScheme:
					btn.LogoColor = FormsUtils.GetResource<Color>("FacebookBlue");
					btn.LogoIcon = "ic_facebook";
					btn.LogoFontSize = 24;
					break;
				case HConstants.TwitterAppScheme:
					btn.LogoColor = FormsUtils.GetResource<Color>("TwitterBlue");
					btn.LogoIcon = "ic_twitter";
					btn.LogoFontSize = 21;
					break;
				case HConstants.FirefoxAppScheme:
					btn.LogoImageSource = FormsResources.FirefoxLogo;
					break;
				case HConstants.GoogleChromeAppScheme:
					btn.LogoImageSource = FormsResources.GoogleChromeLogo;
					break;
				case HConstants.SafariAppScheme:
					btn.LogoImageSource = FormsResources.SafariLogo;
					break;
				case HConstants.CopyLinkAppScheme:
					btn.LogoColor = TelralorColors.ControlTint;
					btn.LogoIcon = "ic_copy";
					btn.LogoFontSize = 30;
					btn.LogoMargin = new Thickness(-3, 0, 0, 0);
					break;
			}

			return btn;
		}

		private void AddDivider()
		{
			var views = OptionContainer.Children;
			// Added after the app buttons and before the "more" button, separating the two groups.
			views.Add(new BoxView { HeightRequest = 1, BackgroundColor = Color.FromHex("#dddddd") });
		}
	}
}
