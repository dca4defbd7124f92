using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text.Format;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Java.Util;

namespace ValtaNor.Xamarin.Droid
{
    public static class LocaleUtils
    {
        public static string GetSystemLanguage()
        {
            return Locale.Default.ToString();
        }

        /// <summary>
        /// Android tags use "_" ("en_US"); .NET wants "-". Only the first two letters are compared
        /// with availableLanguages, so this assumes a language code of at least two letters.
        /// </summary>
        public static CultureInfo GetCultureInfo(string androidLocale, string defaultNetLanguage, IEnumerable<string> availableLanguages = null)
        {
            // Conversion is applied before the availability check, so e.g. "in_ID" is matched as
            // "id".
            string netLanguage = AndroidToDotnetLanguage(androidLocale.Replace("_", "-"));
            if (availableLanguages != null && !availableLanguages.Contains(netLanguage.Substring(0, 2)))
            {
                netLanguage = defaultNetLanguage;
            }

            CultureInfo ci = null;
            try
            {
                ci = new CultureInfo(netLanguage);
            }
            catch (CultureNotFoundException)
            {
                // this exception will be thrown if the Android locale(2 letter code) + Android country code(2 letter code) is not a valid .NET culture
                // eg: 'fy-NL' Android language returned is 'fy-rNL' which another 'r' is inserted that is invalid
                // so it will fallback to first two letters of Android locale(2 letter code) for creating culture
                try
                {
                    // Retries with the language part alone, then falls back to the default, which
                    // must be a valid culture or the exception propagates.
                    string language = ToDotnetFallbackLanguage(new PlatformCulture(netLanguage));
                    ci = new CultureInfo(language);
                }
                catch (CultureNotFoundException)
                {
                    ci = new CultureInfo(defaultNetLanguage);
                }
            }

            return ci;
        }

        private static string AndroidToDotnetLanguage(string androidLanguage)
        {
            string netLanguage = androidLanguage;

            // certain languages need to be converted to CultureInfo equivalent
            switch (androidLanguage)
            {
                case "ms-BN":   // "Malaysian (Brunei)" not supported .NET culture
                case "ms-MY":   // "Malaysian (Malaysia)" not supported .NET culture
                case "ms-SG":   // "Malaysian (Singapore)" not supported .NET culture
                    netLanguage = "ms"; // closest supported
                    break;
                case "in-ID":   // "Indonesian (Indonesia)" has different code in  .NET
                    netLanguage = "id-ID"; // correct code for .NET
                    break;

                case "gsw-CH":  // "Schwiizertüütsch (Swiss German)" not supported .NET culture
                    netLanguage = "de-CH"; // closest supported
                    break;
            }

            return netLanguage;
        }

        /// <summary>
        /// Drops the country part; "gsw" has no .NET culture and maps to German (Switzerland).
        /// </summary>
        private static string ToDotnetFallbackLanguage(PlatformCulture platCulture)
        {
            string netLanguage = platCulture.LanguageCode; // use the first part of the Android tag, ignore country code

            switch (platCulture.LanguageCode)
            {
                case "gsw":
                    netLanguage = "de-CH"; // equivalent to German (Switzerland) for this app
                    break;
            }

            return netLanguage;
        }
    }

    public abstract class BaseLocalize : ILocalize
    {
        private string PreferredLanguage;
        private CultureInfo PreferredCultureInfo;

        // default fallback if an Android language is not supported by this app; this language must be first in the 'Values' resource folder
        private const string DefaultLanguage = "en"; // English

        /// <summary>
        /// Sets both the formatting and resource-lookup cultures, for the calling thread only.
        /// </summary>
        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }

        /// <summary>
        /// The culture is cached and rebuilt only when the system locale string changes; the first
        /// call always builds it since PreferredLanguage starts null.
        /// </summary>
        public virtual CultureInfo GetCurrentCultureInfo()
        {
            string androidLanguage = LocaleUtils.GetSystemLanguage();
            if (!androidLanguage.Equals(PreferredLanguage, StringComparison.InvariantCulture))
            {
                PreferredLanguage = androidLanguage;
                PreferredCultureInfo = LocaleUtils.GetCultureInfo(androidLanguage, DefaultLanguage);
            }

            return PreferredCultureInfo;
        }

        public bool Is24HourFormat()
        {
            return DateFormat.Is24HourFormat(Application.Context);
        }
    }
}
