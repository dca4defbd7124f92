/*
 * A rounded view that, when tapped, passes its Topic and Query strings to SuggestionSelected
 * subscribers; it binds to itself so its XAML can read IconKey.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValtaNor.Xamarin.Forms;

namespace Hermes.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TopicSuggestionButton : RoundedContentView
	{
		public delegate void SuggestionSelectedHandler(string topic, string query);

		public event SuggestionSelectedHandler SuggestionSelected;

		/// <summary>
		/// Topic and Query are plain properties, unlike IconKey, so changing them raises no
		/// property-changed notification.
		/// </summary>
		public string Topic { get; set; }
		public string Query { get; set; }
		public static readonly BindableProperty IconKeyProperty = BindableProperty.Create(
			nameof(IconKey),
			typeof(string),
			typeof(TopicSuggestionButton),
			String.Empty,
			BindingMode.OneWay);

		public string IconKey
		{
			get => this.GetValue<string>(IconKeyProperty);
			set => SetValue(IconKeyProperty, value);
		}


		public TopicSuggestionButton()
		{
			InitializeComponent();

			// Lets the XAML bindings resolve against this control's own properties.
			BindingContext = this;

			this.AddTapHandler((s, e) => {
				SuggestionSelected?.Invoke(Topic, Query);
			});
		}

		public void Clean()
		{
			GestureRecognizers.Clear();
		}

		/// <summary>
		/// Raises the same event, with the same arguments, as the tap handler.
		/// </summary>
		private void OnClicked(object sender, EventArgs e)
		{
			SuggestionSelected?.Invoke(Topic, Query);
		}
	}
}
