/*
 * Exercises the ValtaNor.Core helpers with fixed inputs and no running app: emoji splitting and
 * flags, percent-encoding, code points, Hangul detection, the retry loop of TaskUtils.RetryWhile
 * and log-tag naming. Each test builds its input inline and asserts the exact output, so the
 * expected values also serve as examples of each helper's format.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ValtaNor.Core;
using Xunit;

namespace Hermes.Tests
{
    public class CoreTests
    {
        [Fact]
        public void EmojiSpansSplitTextAroundEmojiSequences()
        {
            // The two code points form one emoji sequence, so GetSpans must return them as a
            // single span between the plain-text spans. IsEmoji must reject the same sequence once
            // a letter follows it.
            var thumbsUpDark = char.ConvertFromUtf32(0x1F44D) + char.ConvertFromUtf32(0x1F3FF);
            Assert.Equal(new[] { "hi ", thumbsUpDark, " ok" }, EmojiUtils.GetSpans("hi " + thumbsUpDark + " ok"));
            Assert.True(EmojiUtils.IsEmoji(thumbsUpDark));
            Assert.False(EmojiUtils.IsEmoji(thumbsUpDark + "a"));
            Assert.False(EmojiUtils.IsEmoji(null));
            Assert.False(EmojiUtils.IsEmoji(""));
            Assert.Empty(EmojiUtils.GetSpans(""));
        }

        [Fact]
        public void ToFlagMakesRegionalIndicatorPair()
        {
            // Each letter of the country code becomes its own regional indicator code point, in
            // the same order.
            Assert.Equal(char.ConvertFromUtf32(0x1F1FA) + char.ConvertFromUtf32(0x1F1F8), EmojiUtils.ToFlag("US"));
        }

        [Fact]
        public void PercentEncodeKeepsUnreservedOnly()
        {
            // Unreserved letters, digits and -._~ pass through unchanged. The space and slash
            // become %20 and %2F, and é is encoded as its two UTF-8 bytes.
            Assert.Equal("a-Z.0_~%20%2F%C3%A9", "a-Z.0_~ /é".PercentEncode());
        }

        [Fact]
        public void ToCodePointsJoinsSurrogatePairs()
        {
            // A surrogate pair counts as one code point, so the two chars of the emoji give one
            // int. A null string yields an empty sequence rather than throwing.
            Assert.Equal(new[] { 0x61, 0x1F600 }, ("a" + char.ConvertFromUtf32(0x1F600)).ToCodePoints());
            Assert.Empty(((string)null).ToCodePoints());
        }

        [Fact]
        public void ContainsKoreanFindsHangul()
        {
            Assert.True("news 뉴스".ContainsKorean());
            // A lone compatibility jamo counts as Korean, as full syllables do.
            Assert.True("ㄱ".ContainsKorean());
            Assert.False("news".ContainsKorean());
        }

        [Fact]
        public async Task RetryWhileRetriesThenSucceeds()
        {
            int calls = 0;
            // The counter is incremented before the comparison, so tries one and two fail and the
            // third completes. The predicate always allows another try.
            await TaskUtils.RetryWhile(() => ++calls < 3 ? Task.FromException(new InvalidOperationException()) : Task.CompletedTask,
                (ex, attempts) => true, attempts => 1);
            Assert.Equal(3, calls);
        }

        [Fact]
        public async Task RetryWhileGivesUpKeepingEveryException()
        {
            int calls = 0;
            var task = TaskUtils.RetryWhile(() => Task.FromException(new InvalidOperationException("try " + ++calls)),
                (ex, attempts) => attempts < 2, attempts => 1);
            await Assert.ThrowsAnyAsync<Exception>(() => task);
            Assert.Equal(new[] { "try 1", "try 2", "try 3" }, task.Exception.InnerExceptions.Select(e => e.Message));
        }

        [Fact]
        public async Task RetryWhileEndsWithTheFaultOfARetryThatThrows()
        {
            int calls = 0;
            // The second try throws synchronously instead of returning a faulted task, and
            // RetryWhile must still end with that exception. WaitAsync turns a hang into a test
            // failure after five seconds.
            var task = TaskUtils.RetryWhile(() => ++calls == 1 ? Task.FromException(new InvalidOperationException()) : throw new ArgumentException("second"),
                (ex, attempts) => true, attempts => 1);
            Assert.Equal("second", (await Assert.ThrowsAsync<ArgumentException>(() => task.WaitAsync(TimeSpan.FromSeconds(5)))).Message);
        }

        [Fact]
        public async Task RetryWhileAsksBeforeRetryingACancellation()
        {
            int calls = 0;
            // A cancelled task goes through the predicate like a failure, so three calls run
            // before the result ends cancelled.
            var task = TaskUtils.RetryWhile(() => { calls++; return Task.FromCanceled(new System.Threading.CancellationToken(true)); },
                (ex, attempts) => attempts < 2, attempts => 1);
            await Assert.ThrowsAsync<TaskCanceledException>(() => task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal(3, calls);
        }

        [Fact]
        public void CreateLogTagShortensNamespacesThenName()
        {
            // Namespace segments shrink to their initials, and a long type name shrinks to its
            // capitals. A name made only of capitals cannot shrink, and its tag then drops the
            // namespace initials.
            Assert.Equal("V.C.Log", Log.CreateLogTag(typeof(Log)));
            Assert.Equal("H.T.AVLTNFLT", Log.CreateLogTag(typeof(AVeryLongTypeNameForLogTags)));
            Assert.Equal("ABCDEFGHIJKLMNOPQRSTUVWXYZ", Log.CreateLogTag(typeof(ABCDEFGHIJKLMNOPQRSTUVWXYZ)));
        }
    }

    /// <summary>
    /// These types exist only to give CreateLogTag names in the Hermes.Tests namespace, which
    /// yields the H.T prefix.
    /// </summary>
    class AVeryLongTypeNameForLogTags { }
    class ABCDEFGHIJKLMNOPQRSTUVWXYZ { }
}
