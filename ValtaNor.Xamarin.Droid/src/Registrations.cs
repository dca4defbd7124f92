using ValtaNor.Xamarin.Droid;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;

// The library's renderers and effect, found by Forms.Init.
[assembly: ExportRenderer(typeof(Label), typeof(XLabelRenderer))]
[assembly: ExportRenderer(typeof(TelralorLabel), typeof(TelralorLabelRenderer))]
[assembly: ExportRenderer(typeof(HtmlLabel), typeof(HtmlLabelRenderer))]
[assembly: ExportRenderer(typeof(TelralorButton), typeof(TelralorButtonRenderer))]
[assembly: ExportRenderer(typeof(TelralorIconButton), typeof(TelralorIconButtonRenderer))]
[assembly: ExportRenderer(typeof(TelralorEntry), typeof(TelralorEntryRenderer))]
[assembly: ExportRenderer(typeof(TelralorPicker), typeof(TelralorPickerRenderer))]
[assembly: ExportRenderer(typeof(TelralorCheckBox), typeof(TelralorCheckBoxRenderer))]
[assembly: ExportRenderer(typeof(TelralorScrollView), typeof(TelralorScrollViewRenderer))]
[assembly: ExportRenderer(typeof(TelralorProgressBar), typeof(TelralorProgressBarRenderer))]
[assembly: ExportRenderer(typeof(TelralorVectorImage), typeof(TelralorVectorImageRenderer))]
[assembly: ExportRenderer(typeof(TelralorCircleImage), typeof(TelralorCircleImageRenderer))]
[assembly: ExportRenderer(typeof(ShapeView), typeof(ShapeViewRenderer))]
[assembly: ExportRenderer(typeof(RoundedContentView), typeof(RoundedContentViewRenderer))]
[assembly: ResolutionGroupName("ValtaNor")]
[assembly: ExportEffect(typeof(ImagePlaceholderEffect), "ImagePlaceholderEffect")]
