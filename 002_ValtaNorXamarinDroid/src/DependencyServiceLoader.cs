using Android.Content;
using Xamarin.Forms;

namespace ValtaNor.Xamarin.Droid
{
	public static class DependencyServiceLoader
	{
		/// <summary>
		/// Registers the library's platform services with DependencyService.
		/// </summary>
		public static void Init()
		{
			DependencyService.Register<ValtaNor.Xamarin.Forms.IEmojiRendering, EmojiRendering>();
			DependencyService.Register<ValtaNor.Xamarin.Forms.IScreen, Screen>();
			DependencyService.Register<ValtaNor.Xamarin.Forms.ITextRendering, TextRendering>();
			DependencyService.Register<ValtaNor.Xamarin.Forms.IStore, Store>();
			DependencyService.Register<ValtaNor.Xamarin.Forms.IFacebookLogin, FacebookLogin>();
		}
	}
}
