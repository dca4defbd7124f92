/*
 * Splits text into emoji sequences and plain runs, tests whether a whole string is one emoji
 * sequence, removes variation selectors and turns letter codes into regional indicator flags.
 * Everything works on Unicode code points from ToCodePoints rather than UTF-16 chars, and strings
 * are rebuilt with char.ConvertFromUtf32. GetEmojiCodeCount is the shared scanner: it measures how
 * many code points from a given index form one emoji sequence, and both GetSpans and IsEmoji
 * depend on it.
 */
using System.Linq;
using System.Collections.Generic;

namespace ValtaNor.Core
{
    public static class EmojiUtils
    {
        /// <summary>
        /// A code point can start an emoji sequence only if it falls in one of these two blocks.
        /// </summary>
        static readonly Range<int> EmojiBmpRange = new Range<int>(0x2300, 0x2BFF);
        static readonly Range<int> EmojiSmpRange = new Range<int>(0x1F000, 0x1F9FF);
        static readonly Range<int> EmojiFitzpatrickModifiers = new Range<int>(0x1F3FB, 0x1F3FF);
        const int ZeroWidthJoiner = 0x200D;
        const int VariationSelector16 = 0xFE0F;
        /// <summary>
        /// Adding this to a lowercase Latin letter gives its regional indicator, e.g. 'a' 0x61 +
        /// 0x1F185 = 0x1F1E6.
        /// </summary>
        static readonly int RegionalIndicatorLatinDiff = 0x1F185; // RIS start: 0x1F1E6, lower-case latin start: 0x61

        public static bool IsEmojiCodepoint(int code)
        {
            return EmojiBmpRange.ContainsValue(code) || EmojiSmpRange.ContainsValue(code);
        }

        /// <summary>
        /// Returns each emoji sequence as its own entry and the text between sequences as one
        /// entry, in order; e.g. "hi" + U+1F600 + "!" gives "hi", the emoji, "!". Empty or null
        /// text gives an empty list, because ToCodePoints returns an empty array for both.
        /// </summary>
        public static List<string> GetSpans(string text)
        {
            var result = new List<string>();
            var codepoints = text.ToCodePoints();
            var count = codepoints.Length;

            int cur = 0;
            for (int j = 0; j < count; j++)
            {
                var emojiCount = GetEmojiCodeCount(codepoints, j);
                if (emojiCount > 0)
                {
                    // Flush the pending plain run before adding the emoji.
                    if (cur != j)
                    {
                        result.Add(SubstringFromCodepoints(codepoints, cur, j));
                    }
                    result.Add(SubstringFromCodepoints(codepoints, j, j + emojiCount));
                    cur = j + emojiCount;
                    // Jump past the sequence; the loop's j++ supplies the last step, so an
                    // emojiCount of 3 found at j = 4 resumes the scan at j = 7.
                    j += emojiCount - 1;
                }
            }
            // Adds any plain text left after the last emoji.
            if (cur != count)
            {
                result.Add(SubstringFromCodepoints(codepoints, cur, count));
            }
            return result;
        }

        private static string SubstringFromCodepoints(int[] codepoints, int fromIndex, int toIndex)
        {
            // Rebuilds the half-open range [fromIndex, toIndex) one code point at a time by string
            // concatenation.
            return codepoints.Skip(fromIndex).Take(toIndex - fromIndex).Aggregate(string.Empty, (prod, next) => prod + char.ConvertFromUtf32(next));
        }

        /// <summary>
        /// Starting at fromIndex, counts one emoji start, then any VS16 or skin-tone modifiers, and
        /// after a ZWJ expects another emoji start; it returns 0 when the first code point is not
        /// an emoji. Trace: U+1F468 U+200D U+1F469 gives 1, then 2 at the joiner, then 3.
        /// </summary>
        private static int GetEmojiCodeCount(int[] codepoints, int fromIndex = 0)
        {
            int count = 0;
            // cur < 0 means the next code point must start an emoji, which is true at the
            // beginning and right after a joiner.
            int cur = -1;
            foreach (var codepoint in codepoints.Skip(fromIndex))
            {
                if (cur < 0) // first emoji code
                {
                    if (IsEmojiCodepoint(codepoint))
                    {
                        cur = codepoint;
                        count++;
                    }
                    else
                    {
                        return count;
                    }
                }
                else // next emoji code
                {
                    // If the ZWJ character is added before a trailing emoji character, skin tone may not be applied to the emoji icon.
                    if (codepoint == ZeroWidthJoiner)
                    {
                        // The joiner is counted even if what follows is not an emoji, e.g. U+1F600
                        // U+200D 'a' gives 2.
                        cur = -1;
                        count++;
                        continue;
                    }
                    if (codepoint == VariationSelector16 || EmojiFitzpatrickModifiers.ContainsValue(codepoint))
                    {
                        count++;
                        continue;
                    }
                    return count;
                }
            }
            return count;
        }

        /// <summary>
        /// True only when GetEmojiCodeCount covers the whole string. Two separate emoji such as
        /// U+1F600 U+1F600 give false, because the scan stops at the second start with a count of
        /// 1.
        /// </summary>
        public static bool IsEmoji(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            var codepoints = text.ToCodePoints();
            return GetEmojiCodeCount(codepoints) == codepoints.Length;
        }

        /// <summary>
        /// Removes every U+FE0F code point and keeps all others in order.
        /// </summary>
        public static string StripVariationSelectorCode(string emoji)
        {
            return emoji.ToCodePoints().Where(cp => cp != VariationSelector16).Aggregate(string.Empty, (prod, next) => prod + char.ConvertFromUtf32(next));
        }

        /// <summary>
        /// Lowercases the code and shifts each code point by the offset, e.g. "JP" → "jp" → U+1F1EF
        /// U+1F1F5. Only a–z land in the regional indicator block; any other character is shifted
        /// by the same amount into some other code point.
        /// </summary>
        public static string ToFlag(string countryCode)
        {
            return countryCode.ToLower().ToCodePoints().Aggregate(string.Empty, (prod, next) => prod + char.ConvertFromUtf32(next + RegionalIndicatorLatinDiff));
        }
    }
}
