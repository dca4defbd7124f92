#pragma warning disable 1591

namespace ValtaNor.Xamarin.Droid {
	
	
	/// <summary>
	///  Helper class that fetches and exposes application resources.
	///  Must be used whenever Android resources need to be accessed.
	///  Recommended usage:
	///      int Activity.Resource.Layout.Main = Resource.Layout.Main;  // file: Resources/layout/Main.axml
	///      Drawable Android.Content.Context.Resource.Icon = Resource.Icon; // file: Resources/drawable/Icon.png
	///  Or in Activities:
	///      SetContentView (Resource.Layout.Main);
	///      myButton.SetImageResource (Resource.Drawable.Flowers);  // drawable/Flowers.jpg, drawable-hdpi/Flowers.jpg and etc.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource {
		public partial class Styleable {
			
			private Styleable() {
			}
		}
	}
}
#pragma warning restore 1591
