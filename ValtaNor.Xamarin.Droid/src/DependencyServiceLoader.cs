/*
 * Init is an empty method, and calling it changes no state.
 */
using Android.Content;
using Xamarin.Forms;

namespace ValtaNor.Xamarin.Droid
{
	public static class DependencyServiceLoader
	{
		public static void Init()
		{
		}
	}
}
