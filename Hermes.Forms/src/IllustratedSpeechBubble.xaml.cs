/*
 * Shows a bot speech bubble with an icon illustration: SetText passes the text to the base bubble,
 * styles the icon button from a SpeechIllustrationSpec, then fades the illustration panel in.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ValtaNor.Xamarin.Forms;

namespace Hermes.Forms {
  [XamlCompilation (XamlCompilationOptions.Compile)]
  public partial class IllustratedSpeechBubble : SimpleBotSpeechBubble{

    public IllustratedSpeechBubble() {
      InitializeComponent();
    }

    protected override TelralorLabel GetLabel () {
      return SpeechLabel;
    }

    /// <summary>
    /// illustrationSpec must not be null, because its properties are read directly.
    /// </summary>
    public void SetText(string s, SpeechIllustrationSpec illustrationSpec) {
      base.SetText (s);
      Button.IconKey = illustrationSpec.IconKey;
      Button.TextColor = illustrationSpec.Color;
      Button.Margin = illustrationSpec.Margin;
      // The fade runs last, so the icon appears already carrying its final key, colour and margin.
      IllustrationPanel.FadeIn();
    }
  }

  public class SpeechIllustrationSpec {

    public string IconKey  { get; set; }
    public Color Color  { get; set; }
    public Thickness Margin  { get; set; }

    public override string ToString () {
      return string.Format("[SpeechIllustrationSpec: IconKey={0}, Color={1}, Margin={2}]", IconKey, Color, Margin);
    }
  }
}
