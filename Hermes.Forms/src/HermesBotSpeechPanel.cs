/*
 * Extends the bot's speech panel with article previews and illustrated bubbles. It relays each
 * preview's clicks through the panel's own events, so listeners subscribe once. SetPlaceholder
 * turns the existing bubbles into grey blocks of about their size.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;

namespace Hermes.Forms
{
    /// <summary>
    /// A turn of the bot that can also hold article previews and illustrated speech.
    /// </summary>
    public class HermesBotSpeechPanel : SimpleBotSpeechPanel
    {
        public event Action<ArticleItem> ArticleClicked;
        public event Action<ArticleItem> SimilarArticleRequested;

        public HermesBotSpeechPanel(double availableWidth) : base(availableWidth)
        {
        }

        public Task<ArticlePreviewBubble> AddSpeech(ArticleItem item, bool replay)
        {
            var bubble = new ArticlePreviewBubble(AvailableWidth);
            bubble.SetArticle(item);
            // The relay goes through lambdas, so a handler added to the panel later still receives
            // clicks from bubbles made earlier.
            bubble.ArticleClicked += i => ArticleClicked?.Invoke(i);
            bubble.SimilarArticleRequested += i => SimilarArticleRequested?.Invoke(i);
            AddBubble(bubble, replay);
            // The bubble is added synchronously, so the returned task is already complete.
            return Task.FromResult(bubble);
        }

        public Task<View> AddSpeech(string text, SpeechIllustrationSpec illustrationSpec, bool replay)
        {
            var bubble = new IllustratedSpeechBubble();
            bubble.SetText(text, illustrationSpec);
            AddBubble(bubble, replay);
            return Task.FromResult<View>(bubble);
        }

        /// <summary>Turns every bubble into its grey skeleton.</summary>
        public void SetPlaceholder()
        {
            var placeholderColor = FormsUtils.GetResource<Color>("PlaceholderColor");
            // The loop iterates a copy of Children, so it is not disturbed if a child's
            // SetPlaceholder changes the collection.
            foreach (var child in Children.ToList())
            {
                // This case is checked first, so a bubble with its own placeholder uses it rather
                // than the filler text below.
                if (child is IPlaceholderable placeholderable)
                {
                    placeholderable.SetPlaceholder();
                }
                else if (child is SimpleBotSpeechBubble bubble)
                {
                    // Filler text at zero opacity keeps the bubble about its usual size while only
                    // the placeholder colour shows.
                    bubble.SetText("Lorem ipsum dolor sit amet");
                    bubble.SetTextOpacity(0);
                    bubble.BackgroundColor = placeholderColor;
                }
            }
        }
    }
}
