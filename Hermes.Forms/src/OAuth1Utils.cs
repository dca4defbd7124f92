/*
 * Builds OAuth 1 request signatures. GetBaseString joins the method, the URI without its query,
 * and the sorted, encoded parameters. GetSignature signs that string with HMAC-SHA1 through an
 * ICryptography service from the Xamarin.Forms DependencyService and returns Base64.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using ValtaNor.Core;

using Xamarin.Forms;

namespace Hermes.Forms
{
    public static class OAuth1Utils
    {
        public static string GetBaseString(string method, Uri uri, IDictionary<string, string> parameters)
        {
            var normalizedUri = uri.AbsoluteUri;

            if (!string.IsNullOrEmpty(uri.Query))
            {
                // Replace removes every occurrence of the query text, so query parameters must be
                // supplied in the dictionary to be signed.
                normalizedUri = normalizedUri.Replace(uri.Query, string.Empty);
            }

            var stringBuilder = new StringBuilder();
            stringBuilder.Append(method);
            stringBuilder.Append("&");
            // The method is appended as given, so callers must pass the uppercase form OAuth 1
            // signs, such as GET.
            stringBuilder.Append(normalizedUri.PercentEncode());
            stringBuilder.Append("&");

            var boundary = "";

            // Keys are sorted by byte order, as OAuth 1 requires. Each pair is encoded, and then
            // encoded again as part of the whole parameter string.
            foreach (var key in parameters.Keys.OrderBy(x => x, StringComparer.Ordinal))
            {
                var pair = $"{boundary}{key.PercentEncode()}={parameters[key].PercentEncode()}";

                stringBuilder.Append(pair.PercentEncode());

                // The boundary is empty only for the first pair, so the parameter string never
                // starts with an encoded '&'.
                boundary = "&";
            }

            return stringBuilder.ToString();
        }

        public static string GetSignature(string method, Uri uri, IDictionary<string, string> parameters, string consumerSecret, string tokenSecret)
        {
            var baseString = GetBaseString(method, uri, parameters);

            // Both secrets are percent-encoded and joined with '&', forming the HMAC key as OAuth
            // 1 defines it.
            var key = $"{consumerSecret.PercentEncode()}&{tokenSecret.PercentEncode()}";

            var cryptography = DependencyService.Get<ICryptography>();
            return Convert.ToBase64String(cryptography.GetHMACSHA1Hash(key, baseString));
        }
    }
}
