// Stand-in for ModalSlideupView (not served by any registry): the view that slides up over a page.
using Xamarin.Forms;

namespace ModalSlideupView
{
    public class PullUpSlideableView : ContentView
    {
    }
}
