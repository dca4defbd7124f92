/*
 * Declares the data for one scenario step and an empty XAML-backed view class.
 */
using System;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms {
    /// <summary>
    /// A plain mutable holder that does no validation, so any of its properties may be null.
    /// </summary>
    public class ScenarioItem {
        public ScenarioItemType Type { set; get; }
        public Action Action { set; get; }
        public OptionEntry[] Options { set; get; }
        public string Text { set; get; }
        public SpeechIllustrationSpec IllustrationSpec { set; get; }
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScenarioView : ContentView {
    }
}
