/*
 * Lets the user choose the hour of day for notifications. The constructor binds the cell to itself
 * and fills a picker with 24 hour labels, formatted by the device's 24-hour setting, with the
 * stored hour preselected. Picking an entry saves that hour and resets the minute and jitter
 * settings.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValtaNor.Xamarin.Forms;

namespace Hermes.Forms
{
    public partial class HourPickerCell : HermesViewCell
    {
        public static readonly new BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(HourPickerCell), string.Empty, BindingMode.TwoWay);
        public new string Text
        {
            get { return (string)this.GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly BindableProperty MainFontSizeProperty = BindableProperty.Create("MainFontSize", typeof(double), typeof(HourPickerCell), 0d, BindingMode.TwoWay);
        public double MainFontSize
        {
            get { return (double)this.GetValue(MainFontSizeProperty); }
            set { SetValue(MainFontSizeProperty, value); }
        }

        public HourPickerCell()
        {
            InitializeComponent();
             // Binds the cell to itself, so the XAML can bind to Text and MainFontSize.
             BindingContext = this;
            InitPicker();
        }

        public void InitPicker()
        {
            // Detaching first means that clearing and preselecting do not overwrite settings, and
            // repeated calls never add the handler twice.
            TimePicker.SelectedIndexChanged -= OnTimePickerSelectedIndexChanged;
            TimePicker.Items.Clear();
            var is24hour = DependencyService.Get<ILocalize>().Is24HourFormat();
            // The item index equals the hour, so index 13 shows "13:00" in 24-hour format.
            for (var i = 0; i < 24; i++)
            {
                var value = DateTime.Today.AddHours(i);
                var text = value.ToString(is24hour ? "HH:mm" : "%h tt", AppResources.Culture);
                TimePicker.Items.Add(text);
            }
            // The stored hour is used directly as the index, so it must be 0–23.
            TimePicker.SelectedIndex = Settings.NotificationScheduleHour;
            TimePicker.SelectedIndexChanged += OnTimePickerSelectedIndexChanged;
        }

        void OnTimePickerSelectedIndexChanged(object sender, EventArgs e)
        {
            Settings.NotificationScheduleHour = TimePicker.SelectedIndex;
            Settings.NotificationScheduleMinute = 0;
            Settings.NotificationScheduleJitterMinutes = 5;
        }
    }
}
