/*
 * Shows a connected account's username, picture and localized provider name in a stack layout
 * built from XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using FFImageLoading.Forms;

namespace Hermes.Forms
{
	public partial class ConnectedProfileView:StackLayout
	{
		public ConnectedProfileView ()
		{
			InitializeComponent ();
		}

		public void SetProfile(string provider, string username, string pictureUrl)
		{
			// Looks up the display name under the key "ExternalTokenProvider_" plus the provider
			// id in the current resource culture. When no resource matches, ResourceManager
			// returns null, so the provider label gets null.
			var providerName = AppResources.ResourceManager.GetString("ExternalTokenProvider_" + provider, AppResources.Culture);
			Name.Text = username;
			Provider.Text = providerName;
			Picture.Source = pictureUrl;
		}
	}
}
