/*
 * Reports whether the font of a default TextPaint has a glyph for the given text, so it can be
 * drawn as text.
 */
using Android.Support.V4.Graphics;
using Android.Text;
using ValtaNor.Xamarin.Forms;

namespace ValtaNor.Xamarin.Droid
{
	public class EmojiRendering : IEmojiRendering
    {
        private readonly TextPaint Paint = new TextPaint();

        public bool ShouldRenderAsText(string text)
        {
            return PaintCompat.HasGlyph(this.Paint, text);
        }
    }
}
