/*
 * Exposes images embedded in the assembly as Xamarin.Forms image sources, building a new source on
 * each read from the manifest resource name.
 */
using Xamarin.Forms;

namespace Hermes.Forms
{
	public static class FormsResources
	{
		/// <summary>
		/// An embedded resource name is the default namespace plus the folder path, so moving or
		/// renaming an image changes the string it must match.
		/// </summary>
		public static ImageSource HermesProfile {
			get {
				return ImageSource.FromResource("Hermes.Forms.Resources.Images.bot_profile.jpg");
			}
		}

		public static ImageSource FirefoxLogo {
			get {
				return ImageSource.FromResource("Hermes.Forms.Resources.Images.firefox_logo.png");
			}
		}

		public static ImageSource GoogleLogo {
			get {
				return ImageSource.FromResource("Hermes.Forms.Resources.Images.google_logo.png");
			}
		}

		public static ImageSource GoogleChromeLogo {
			get {
				return ImageSource.FromResource("Hermes.Forms.Resources.Images.google_chrome_logo.png");
			}
		}

		public static ImageSource SafariLogo {
			get {
				return ImageSource.FromResource("Hermes.Forms.Resources.Images.safari_logo.png");
			}
		}
	}
}
