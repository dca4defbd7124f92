using System;
using Android.App;
using Android.Runtime;

namespace ValtaNor.Xamarin.Droid
{
	/// <summary>
	/// The library's application class: runs DependencyServiceLoader.Init when the application is
	/// created.
	/// </summary>
	public class TelralorApplication : Application
	{
		public TelralorApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
		}

		public override void OnCreate()
		{
			base.OnCreate();
			DependencyServiceLoader.Init();
		}
	}
}
