using System;
using System.Globalization;
using System.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValtaNor.Xamarin.Forms
{
    /// <summary>
    /// {telralor:Translate Key}: the text of Key from the first of ResourceTypes that has it, in
    /// that type's Culture; the key itself when none has it.
    /// </summary>
    [ContentProperty(nameof(Text))]
    public class TranslateExtension : IMarkupExtension
    {
        /// <summary>Strongly typed resource classes, each with static ResourceManager and Culture.</summary>
        public static Type[] ResourceTypes { get; set; } = { typeof(TelralorResources) };

        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
                return string.Empty;
            foreach (var type in ResourceTypes)
            {
                var manager = (ResourceManager)type.GetProperty("ResourceManager").GetValue(null);
                var culture = (CultureInfo)type.GetProperty("Culture")?.GetValue(null);
                var value = manager.GetString(Text, culture);
                if (value != null)
                    return value;
            }
            return Text;
        }
    }

    /// <summary>The library's own texts, from TelralorResources.resx.</summary>
    public class TelralorResources
    {
        public static ResourceManager ResourceManager { get; } = new ResourceManager("ValtaNor.Xamarin.Forms.TelralorResources", typeof(TelralorResources).Assembly);

        public static CultureInfo Culture { get; set; }

        public static string Cancel => ResourceManager.GetString("Cancel", Culture);
    }
}
