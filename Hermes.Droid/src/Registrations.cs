using Hermes.Droid;
using Hermes.Forms;
using Xamarin.Forms;

// The app's renderers, cells and image source handler, found by Forms.Init.
[assembly: ExportRenderer(typeof(HermesWebView), typeof(HermesWebViewRenderer))]
[assembly: ExportRenderer(typeof(GoogleLoginView), typeof(GoogleLoginViewRenderer))]
[assembly: ExportCell(typeof(HermesSwitchCell), typeof(HermesSwitchCellRenderer))]
[assembly: ExportCell(typeof(HermesTextCell), typeof(HermesTextCellRenderer))]
[assembly: ExportImageSourceHandler(typeof(UriImageSource), typeof(ImageLoaderSourceHandlerEx))]
