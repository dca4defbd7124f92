/*
 * Shares a URL, optionally to a named app, and checks whether a named app is present.
 */
using Xamarin.Forms;

namespace Hermes.Forms
{
	public interface IOtherAppHelper
	{
		void ShareUrl (string url, string subject, VisualElement ve, string app = null);
		bool HasApp(string appName);
	}
}
