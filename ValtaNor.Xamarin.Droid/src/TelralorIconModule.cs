using Plugin.Iconize;
using ValtaNor.Xamarin.Forms;

namespace ValtaNor.Xamarin.Droid
{
    /// <summary>
    /// An Iconize module that registers TelralorIconCollection.Icons, rendered from the bundled
    /// telralor-icons.ttf font.
    /// </summary>
    public class TelralorIconModule : IconModule
    {
        const string Path = "telralor-icons.ttf";

        public TelralorIconModule() : base("telralor-icons", "telralor-icons", Path, TelralorIconCollection.Icons) { }
    }
}
