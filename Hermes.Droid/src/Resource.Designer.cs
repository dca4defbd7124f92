#pragma warning disable 1591

namespace Hermes.Droid {
	
	
	/// <summary>
	///  The ids of the app's resources (Resources/drawable, Resources/mipmap).
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource {
		
		public partial class Drawable {
			
			public const int ic_account_black_on_grey = 0x7f020000;

			public const int ic_topic_finance = 0x7f020001;

			public const int ic_topic_travel = 0x7f020002;

			public const int ic_topic_cinema = 0x7f020003;

			public const int ic_topic_fashion = 0x7f020004;

			public const int ic_topic_food = 0x7f020005;

			public const int ic_topic_science = 0x7f020006;

			public const int ic_topic_health = 0x7f020007;

			public const int ic_topic_tech = 0x7f020008;

			public const int ic_topic_music = 0x7f020009;

			public const int ic_topic_games = 0x7f02000a;

			public const int ic_topic_fitness = 0x7f02000b;

			public const int ic_topic_cars = 0x7f02000c;
			
			private Drawable() {
			}
		}
		
		public partial class Mipmap {
			
			public const int notification_icon = 0x7f030000;
			
			private Mipmap() {
			}
		}
	}
}
#pragma warning restore 1591
