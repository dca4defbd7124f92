/*
 * A Grid control that exposes a bindable SessionStart date and sets itself as its own binding
 * context, so its XAML can bind to that property.
 */
using ValtaNor.Xamarin.Forms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChatSessionSeparator : Grid
	{
		public ChatSessionSeparator()
		{
			InitializeComponent();

			// Must follow InitializeComponent; this replaces any binding context inherited from
			// the parent, so bindings inside the XAML resolve against this control.
			BindingContext = this;
		}

		/// <summary>
		/// Defaults to default(DateTime) until set; values flow one way from source to this
		/// control.
		/// </summary>
		public static BindableProperty SessionStartProperty = BindableProperty.Create(nameof(SessionStart), typeof(DateTime), typeof(ChatSessionSeparator), default(DateTime), BindingMode.OneWay);
		public DateTime SessionStart
		{
			get => this.GetValue<DateTime>(SessionStartProperty);
			set => SetValue(SessionStartProperty, value);
		}
	}
}
