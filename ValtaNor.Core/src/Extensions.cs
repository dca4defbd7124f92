/*
 * Extension helpers: bracketed list text, last-n selection, RFC 3986 percent-encoding, splitting
 * into code points, Hangul detection, and fire-and-forget tasks whose faults and cancellations are
 * logged through Log. ToCodePoints is the base of all code point handling in EmojiUtils.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ValtaNor.Core
{
    public static class EnumerableExtensions
    {
        public static string Array2String<T>(this IEnumerable<T> source)
        {
            // Joins the items with commas inside brackets, e.g. [1,2,3]; empty gives [] and a null
            // source gives null instead of throwing.
            return source != null ? '[' + string.Join(",", source) + ']' : null;
        }

        public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> source, int n)
        {
            // Counts first and then skips from the start, so a source that is not a collection is
            // enumerated twice. An n larger than the count returns every item, and an n of 0 or
            // less returns none.
            return source.Skip(Math.Max(0, source.Count() - n));
        }
    }

    public static class StringExtensions
    {
        // http://tools.ietf.org/html/rfc3986#section-2.1
        public static string PercentEncode(this string unencoded)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(unencoded);
            StringBuilder builder = new StringBuilder();
            foreach (var b in bytes)
            {
                // Keeps only the unreserved characters A–Z, a–z, 0–9, '-', '.', '_' and '~' (bytes
                // 65–90, 97–122, 48–57, 45, 46, 95, 126); every other UTF-8 byte becomes %XX in
                // uppercase hex, e.g. space → %20 and 'é' → %C3%A9.
                if ((65 <= b && b <= 90) || (97 <= b && b <= 122) || (48 <= b && b <= 57) || b == 45 || b == 46 || b == 95 || b == 126)
                {
                    builder.Append((char)b);
                }
                else
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, "%{0:X2}", b);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns one int per Unicode scalar, with a surrogate pair becoming one entry; null gives
        /// an empty array.
        /// </summary>
        public static int[] ToCodePoints(this string str)
        {
            if (str == null)
                return new int[0];

            var codePoints = new List<int>(str.Length);
            for (var i = 0; i < str.Length; i++)
            {
                codePoints.Add(char.ConvertToUtf32(str, i));
                // ConvertToUtf32 already read both halves of the pair, so the low half is skipped;
                // an unpaired surrogate makes ConvertToUtf32 throw.
                if (char.IsHighSurrogate(str[i]))
                    i += 1;
            }

            return codePoints.ToArray();
        }

        // http://en.wikipedia.org/wiki/Unicode_block : Hangul Jamo, Hangul Jamo Extended-A, Hangul Jamo Extended-B
        private static readonly Range<int> UnicodeHangulJamoRange = new Range<int>(0x1100, 0x11FF); // 한글 자모
        private static readonly Range<int> UnicodeHangulCompatibilityJamoRange = new Range<int>(0x3130, 0x318F); // 한글 호환용 자모 (Hangul Compatibility Jamo)
        private static readonly Range<int> UnicodeHangulSyllablesRange = new Range<int>(0xAC00, 0xD7AF); // 한글 음절 (Hangul Syllables) 범위
        /// <summary>
        /// True if any single UTF-16 char falls in one of the three Hangul ranges; a null query
        /// throws from Cast.
        /// </summary>
        public static bool ContainsKorean(this string query)
        {
            return query.Cast<char>().Any(c => UnicodeHangulJamoRange.ContainsValue(c) || UnicodeHangulCompatibilityJamoRange.ContainsValue(c) || UnicodeHangulSyllablesRange.ContainsValue(c));
        }
    }

    public static class TaskExtensions
    {
        static readonly string Tag = Log.CreateLogTag(typeof(TaskExtensions));
        /// <summary>
        /// The continuation reads t.Exception, which marks a fault as observed, and logs it. The
        /// continuation task is not returned, so callers cannot await it or learn when logging has
        /// finished.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    Log.Error(Tag, "task is faulted with exception=" + t.Exception);
                }
                else if (t.IsCanceled)
                {
                    Log.Error(Tag, "task is canceled");
                }
            });
        }
    }
}
