using System;
using System.Globalization;
using Xamarin.Forms;

namespace Hermes.Forms
{
    /// <summary>
    /// The start of a chat session as its separator shows it: the time alone for today, else
    /// the date and time, in the app's language.
    /// </summary>
    public class SessionDatetimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DateTime date))
                return string.Empty;
            var appCulture = AppResources.Culture ?? culture;
            return date.Date == DateTime.Today ? date.ToString("t", appCulture) : date.ToString("g", appCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
