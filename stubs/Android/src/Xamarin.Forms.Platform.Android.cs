// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init installs the platform services (the main
// thread's queue, timers, a ticker for animations), device info and system styles, and reads the
// [assembly: Export…] registrations. FormsAppCompatActivity shows the application's pages: a renderer is
// made through the registrations for each element shown, and follows it as children come and go. Alerts
// and action sheets wait in Dialogs until whoever drives the screen answers them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views.InputMethods;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Label), typeof(LabelRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Entry), typeof(EntryRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Button), typeof(Xamarin.Forms.Platform.Android.AppCompat.ButtonRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.ProgressBar), typeof(ProgressBarRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Image), typeof(ImageRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.WebView), typeof(WebViewRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.ScrollView), typeof(ScrollViewRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.TableView), typeof(TableViewRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.NavigationPage), typeof(NavigationPageRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.ListView), typeof(ListViewRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(FFImageLoading.Forms.CachedImage), typeof(FFImageLoading.Forms.Platform.CachedImageRenderer))]
[assembly: Xamarin.Forms.ExportCell(typeof(Xamarin.Forms.TextCell), typeof(TextCellRenderer))]
[assembly: Xamarin.Forms.ExportCell(typeof(Xamarin.Forms.SwitchCell), typeof(SwitchCellRenderer))]

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportCellAttribute : HandlerAttribute
    {
        public ExportCellAttribute(Type handler, Type target) : base(handler, target) { }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportImageSourceHandlerAttribute : HandlerAttribute
    {
        public ExportImageSourceHandlerAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class Forms
    {
        public static bool IsInitialized { get; private set; }
        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
                return;
            IsInitialized = true;
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo(activity.Resources.DisplayMetrics);
            // The idiom is always Phone here, whereas Xamarin.Forms picks Tablet on devices with
            // large screens.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute), typeof(ExportCellAttribute), typeof(ExportImageSourceHandlerAttribute) });
            Dialogs.Subscribe();
        }

        class AndroidDeviceInfo : DeviceInfo
        {
            readonly Android.Util.DisplayMetrics metrics;
            public AndroidDeviceInfo(Android.Util.DisplayMetrics metrics) => this.metrics = metrics;
            public override Size PixelScreenSize => new Size(metrics.WidthPixels, metrics.HeightPixels);
            public override Size ScaledScreenSize => new Size(metrics.WidthPixels / metrics.Density, metrics.HeightPixels / metrics.Density);
            public override double ScalingFactor => metrics.Density;
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                var resources = new ResourceDictionary();
                // Each system style is an empty Label style with no setters, while Xamarin.Forms
                // fills these styles with the platform's text sizes and colors.
                foreach (var key in new[] { Device.Styles.TitleStyleKey, Device.Styles.SubtitleStyleKey, Device.Styles.BodyStyleKey, Device.Styles.CaptionStyleKey, Device.Styles.ListItemTextStyleKey, Device.Styles.ListItemDetailTextStyleKey })
                    resources[key] = new Style(typeof(Label));
                return resources;
            }
        }

        class AndroidPlatformServices : IPlatformServices
        {
            static readonly HttpClient Http = new HttpClient();

            public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;
            public string RuntimePlatform => Device.Android;
            /// <summary>
            /// Always Light in this stub; Xamarin.Forms follows the system's night mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);
            public Ticker CreateTicker() => new LooperTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }

            /// <summary>
            /// Fixed sizes in scaled units for every element type, with useOldSizes ignored, while
            /// Xamarin.Forms on Android also weighs both of them.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Caption: return 12;
                    case NamedSize.Header: return 96;
                    default: return 14;
                }
            }

            /// <summary>
            /// Every name gives Color.Default here, while Xamarin.Forms looks the name up among the
            /// platform's colors.
            /// </summary>
            public Color GetNamedColor(string name) => Color.Default;
            /// <summary>
            /// The cancellation token is not passed on, so cancelling does not stop the download,
            /// unlike Xamarin.Forms, which hands the token to the request.
            /// </summary>
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri);
            public IIsolatedStorageFile GetUserStoreForApplication() => new AppStorage();
            public void OpenUriAction(Uri uri) => Android.App.Application.Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri.ToString())));

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => Looper.MainLooper.Post(() =>
                {
                    if (!callback())
                        timer.Dispose();
                }), null, interval, interval);
            }

            public void QuitApplication() => Looper.MainLooper.Quit();

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                var renderer = Platform.Android.Platform.GetRenderer(view);
                if (renderer == null)
                    return new SizeRequest(Size.Zero);
                var density = Device.Info.ScalingFactor;
                int Spec(double c) => double.IsInfinity(c) || c > int.MaxValue / 4 ? AView.MeasureSpec.MakeMeasureSpec(0, Android.Views.MeasureSpecMode.Unspecified)
                    : AView.MeasureSpec.MakeMeasureSpec((int)(c * density), Android.Views.MeasureSpecMode.AtMost);
                var request = renderer.GetDesiredSize(Spec(widthConstraint), Spec(heightConstraint));
                return new SizeRequest(new Size(request.Request.Width / density, request.Request.Height / density));
            }
        }

        /// <summary>The app's own storage (Forms keeps its image cache there): a folder in the personal folder.</summary>
        class AppStorage : IIsolatedStorageFile
        {
            static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), ".storage");

            static string Full(string path) => Path.Combine(Root, path);

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(File.Open(Full(path), mode, access));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(File.Open(Full(path), mode, access, share));
        }

        /// <summary>Signals the animation ticker every 16 ms on the main thread while it runs.</summary>
        class LooperTicker : Ticker
        {
            Timer timer;

            protected override void EnableTimer()
            {
                timer = new Timer(_ => Looper.MainLooper.Post(() => SendSignals()), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Alerts and action sheets that pages have shown and nobody has answered yet. Answer picks a
    /// button by its text, as a user's tap would.
    /// </summary>
    public static class Dialogs
    {
        public class Dialog
        {
            internal Action<string> Answer;
            public string Title { get; internal set; }
            public string Message { get; internal set; }
            public string[] Buttons { get; internal set; }
            public override string ToString() => $"Dialog[{Title}: {Message} ({string.Join(" | ", Buttons)})]";
        }

        static readonly List<Dialog> pending = new List<Dialog>();
        static bool subscribed;

        public static IReadOnlyList<Dialog> Pending
        {
            get
            {
                lock (pending)
                    return pending.ToList();
            }
        }

        internal static void Subscribe()
        {
            if (subscribed)
                return;
            subscribed = true;
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Dialogs), Page.AlertSignalName, (page, args) =>
                Add(new Dialog
                {
                    Title = args.Title,
                    Message = args.Message,
                    Buttons = new[] { args.Accept, args.Cancel }.Where(b => b != null).ToArray(),
                    Answer = button => args.SetResult(button == args.Accept),
                }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(typeof(Dialogs), Page.ActionSheetSignalName, (page, args) =>
                Add(new Dialog
                {
                    Title = args.Title,
                    Buttons = (args.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { args.Destruction, args.Cancel }).Where(b => b != null).ToArray(),
                    Answer = button => args.SetResult(button),
                }));
        }

        static void Add(Dialog dialog)
        {
            lock (pending)
                pending.Add(dialog);
            global::Android.Util.Log.Info("Dialogs", "shown " + dialog);
        }

        /// <summary>Taps the button of the oldest open dialog that has it.</summary>
        public static void Answer(string button)
        {
            Dialog dialog;
            lock (pending)
            {
                dialog = pending.FirstOrDefault(d => d.Buttons.Contains(button)) ?? throw new InvalidOperationException($"no open dialog has a button {button}");
                pending.Remove(dialog);
            }
            global::Android.Util.Log.Info("Dialogs", $"answered {button} to {dialog}");
            Looper.MainLooper.Post(() => dialog.Answer(button));
        }
    }

    public interface IVisualElementRenderer : IRegisterable
    {
        VisualElement Element { get; }
        AView View { get; }
        void SetElement(VisualElement element);
        SizeRequest GetDesiredSize(int widthConstraint, int heightConstraint);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class VisualElementChangedEventArgs : ElementChangedEventArgs<VisualElement>
    {
        public VisualElementChangedEventArgs(VisualElement oldElement, VisualElement newElement) : base(oldElement, newElement) { }
    }

    public static class Platform
    {
        static readonly BindableProperty RendererProperty = BindableProperty.CreateAttached("Renderer", typeof(IVisualElementRenderer), typeof(Platform), null);

        public static IVisualElementRenderer GetRenderer(VisualElement element) => (IVisualElementRenderer)element.GetValue(RendererProperty);

        static readonly PropertyInfo IsPlatformEnabledProperty = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>Ties the renderer to the element; an element with a renderer is platform-enabled, so Forms lays it out.</summary>
        public static void SetRenderer(VisualElement element, IVisualElementRenderer renderer)
        {
            element.SetValue(RendererProperty, renderer);
            IsPlatformEnabledProperty.SetValue(element, renderer != null);
        }

        /// <summary>The renderer that the registrations give for the element, or a plain one.</summary>
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, context) ?? new DefaultRenderer(context);
            renderer.SetElement(element);
            return renderer;
        }

        /// <summary>
        /// Renders the element and, through the renderers' packagers, everything under it: the
        /// renderers run as they would on screen.
        /// </summary>
        public static IVisualElementRenderer Show(VisualElement element, Context context)
        {
            var renderer = GetRenderer(element) ?? CreateRendererWithContext(element, context);
            renderer.View.Attach(true);
            if (element is Page page)
                page.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
            return renderer;
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color color) =>
            color.IsDefault ? global::Android.Graphics.Color.Black : new global::Android.Graphics.Color((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));

    }

    public static class ContextExtensions
    {
        public static float ToPixels(this Context context, double dp) => (float)(dp * context.Resources.DisplayMetrics.Density);
        public static double FromPixels(this Context context, double pixels) => pixels / context.Resources.DisplayMetrics.Density;
    }

    public static class ViewExtensions
    {
        public static void SetBackground(this AView view, global::Android.Graphics.Drawables.Drawable drawable) => view.Background = drawable;
    }

    public interface IImageSourceHandler : IRegisterable
    {
        Task<global::Android.Graphics.Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken));
    }

    /// <summary>Loads a URI image source and returns a bitmap of its size; null when it can't be read.</summary>
    public sealed class ImageLoaderSourceHandler : IImageSourceHandler
    {
        static readonly HttpClient Http = new HttpClient();

        public async Task<global::Android.Graphics.Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken))
        {
            if (!(imagesource is UriImageSource uriSource))
                return null;
            try
            {
                // Only the image's width and height are read from the downloaded bytes: the
                // returned bitmap holds no pixels, unlike Xamarin.Forms, whose handler decodes the
                // image. The cancellation token is not passed to the download either.
                var bytes = await Http.GetByteArrayAsync(uriSource.Uri);
                using (var codec = SkiaSharp.SKCodec.Create(new MemoryStream(bytes)))
                    return codec == null ? null : new global::Android.Graphics.Bitmap { Width = codec.Info.Width, Height = codec.Info.Height };
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Base of the renderers: a view group that follows its element's properties and holds the
    /// renderers of the element's children, made as they are added.
    /// </summary>
    public class VisualElementRenderer<TElement> : AViewGroup, IVisualElementRenderer, IEffectControlProvider where TElement : VisualElement
    {
        public VisualElementRenderer(Context context) : base(context) { }

        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        public AView View => this;
        public AViewGroup ViewGroup => this;
        protected bool AutoPackage { get; set; } = true;

        public event EventHandler<VisualElementChangedEventArgs> ElementChanged;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null)
            {
                old.PropertyChanged -= OnElementPropertyChanged;
                old.ChildAdded -= OnChildAdded;
                old.ChildRemoved -= OnChildRemoved;
            }
            Element = (TElement)element;
            Platform.SetRenderer(element, this);
            Element.PropertyChanged += OnElementPropertyChanged;
            Element.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == VisualElement.IsVisibleProperty.PropertyName)
                    UpdateVisibility();
                else if (e.PropertyName == VisualElement.IsEnabledProperty.PropertyName)
                    UpdateEnabled();
            };
            UpdateVisibility();
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
            UpdateEnabled();
            ElementChanged?.Invoke(this, new VisualElementChangedEventArgs(old, Element));
            ((IElementController)element).EffectControlProvider = this;
            if (AutoPackage)
            {
                Element.ChildAdded += OnChildAdded;
                Element.ChildRemoved += OnChildRemoved;
                foreach (var child in ((IElementController)Element).LogicalChildren.OfType<VisualElement>().ToList())
                    AddChildRenderer(child);
            }
        }

        void UpdateVisibility() => Visibility = Element.IsVisible ? global::Android.Views.ViewStates.Visible : global::Android.Views.ViewStates.Gone;

        /// <summary>The view, and its native control, take touches only while the element is enabled.</summary>
        void UpdateEnabled()
        {
            Enabled = Element.IsEnabled;
            if ((this as IControlled)?.NativeControl is AView control)
                control.Enabled = Element.IsEnabled;
        }

        void OnChildAdded(object sender, ElementEventArgs e)
        {
            if (e.Element is VisualElement child)
                AddChildRenderer(child);
        }

        void OnChildRemoved(object sender, ElementEventArgs e)
        {
            if (e.Element is VisualElement child && Platform.GetRenderer(child) is IVisualElementRenderer renderer)
            {
                RemoveView(renderer.View);
                Platform.SetRenderer(child, null);
            }
        }

        void AddChildRenderer(VisualElement child)
        {
            if (Platform.GetRenderer(child) != null)
                return;
            AddView(Platform.CreateRendererWithContext(child, Context).View);
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        public virtual SizeRequest GetDesiredSize(int widthConstraint, int heightConstraint)
        {
            Measure(widthConstraint, heightConstraint);
            return new SizeRequest(new Size(MeasuredWidth, MeasuredHeight));
        }

        void IEffectControlProvider.RegisterEffect(Effect effect)
        {
            // The effect's Container and Control have internal setters, as Forms leaves them to the platform.
            if (effect is PlatformEffect platformEffect)
            {
                var type = typeof(PlatformEffect<AViewGroup, AView>);
                type.GetProperty(nameof(platformEffect.Container)).SetValue(platformEffect, this);
                type.GetProperty(nameof(platformEffect.Control)).SetValue(platformEffect, (this as IControlled)?.NativeControl ?? this);
            }
        }

        public override void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposing does nothing here: the element keeps this renderer and its event handlers,
        /// whereas a Xamarin.Forms renderer detaches itself from its element when disposed.
        /// </summary>
        protected override void Dispose(bool disposing) { }
    }

    interface IControlled
    {
        AView NativeControl { get; }
    }

    public class DefaultRenderer : VisualElementRenderer<VisualElement>
    {
        public DefaultRenderer(Context context) : base(context) { }
    }

    public class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>, IControlled where TView : View where TNativeView : AView
    {
        public ViewRenderer(Context context) : base(context) { }

        public TNativeView Control { get; private set; }
        AView IControlled.NativeControl => Control;

        protected virtual TNativeView CreateNativeControl() => default(TNativeView);

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null)
                RemoveView(Control);
            Control = control;
            AddView(control);
        }

        public override SizeRequest GetDesiredSize(int widthConstraint, int heightConstraint)
        {
            if (Control == null)
                return base.GetDesiredSize(widthConstraint, heightConstraint);
            Control.Measure(widthConstraint, heightConstraint);
            return new SizeRequest(new Size(Control.MeasuredWidth, Control.MeasuredHeight));
        }
    }

    public abstract class PlatformEffect : PlatformEffect<AViewGroup, AView>
    {
    }

    public class LabelRenderer : ViewRenderer<Label, global::Android.Widget.TextView>
    {
        public LabelRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            if (Control == null && e.NewElement != null)
                SetNativeControl(new global::Android.Widget.TextView(Context));
            UpdateText();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Label.TextProperty.PropertyName || e.PropertyName == Label.FormattedTextProperty.PropertyName || e.PropertyName == Label.FontSizeProperty.PropertyName)
                UpdateText();
        }

        /// <summary>The text, or the formatted text's spans as their plain text.</summary>
        void UpdateText()
        {
            // Only the plain text and font size reach the view; text color, font attributes,
            // alignment and the spans' own styling are not applied, unlike the Xamarin.Forms label
            // renderer.
            Control.Text = Element.FormattedText?.ToString() ?? Element.Text;
            Control.TextSize = Context.ToPixels(Element.FontSize);
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, global::Android.Widget.EditText>
    {
        public EntryRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (Control == null && e.NewElement != null)
            {
                SetNativeControl(new global::Android.Widget.EditText(Context));
                Control.TextChanged += (s, args) =>
                {
                    // The text is kept within MaxLength, as the platform's length filter does.
                    if (Element.MaxLength >= 0 && args.Text.Length > Element.MaxLength)
                        Control.Text = args.Text.Substring(0, Element.MaxLength);
                    else
                        ((IElementController)Element).SetValueFromRenderer(Entry.TextProperty, args.Text);
                };
                Control.DefaultEditorAction = action => ((IEntryController)Element).SendCompleted();
            }
            Control.Text = Element.Text;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Only Text is followed after creation; Placeholder, IsPassword, Keyboard and text
            // color changes never reach the edit text, unlike the Xamarin.Forms entry renderer.
            if (e.PropertyName == Entry.TextProperty.PropertyName && Control.Text != (Element.Text ?? string.Empty))
                Control.Text = Element.Text;
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, global::Android.Widget.Button>
    {
        public ButtonRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (Control == null && e.NewElement != null)
            {
                SetNativeControl(new global::Android.Widget.Button(Context) { Tag = this });
                Control.Click += (s, args) => ((IButtonController)Element).SendClicked();
            }
            // Only the button's text is copied, and only when the element is set; later Text
            // changes, colors, font and image are not applied, unlike the Xamarin.Forms button
            // renderer.
            Control.Text = Element.Text;
        }
    }

    public class ProgressBarRenderer : ViewRenderer<ProgressBar, global::Android.Widget.ProgressBar>
    {
        public ProgressBarRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<ProgressBar> e)
        {
            base.OnElementChanged(e);
            if (Control == null && e.NewElement != null)
                SetNativeControl(new global::Android.Widget.ProgressBar(Context));
        }
    }

    public class ImageRenderer : ViewRenderer<Image, global::Android.Widget.ImageView>
    {
        public ImageRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);
            if (Control == null && e.NewElement != null)
                SetNativeControl(new global::Android.Widget.ImageView(Context));
            Load();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Image.SourceProperty.PropertyName)
                Load();
        }

        /// <summary>Loads the source through the handler registered for its type, as the platform does.</summary>
        async void Load()
        {
            var source = Element?.Source;
            var handler = source == null ? null : Registrar.Registered.GetHandlerForObject<IImageSourceHandler>(source);
            if (handler != null)
                await handler.LoadImageAsync(source, Context);
        }
    }

    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>
    {
        public WebViewRenderer(Context context) : base(context) { }

        protected override global::Android.Webkit.WebView CreateNativeControl() => new global::Android.Webkit.WebView(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (Control == null && e.NewElement != null)
                SetNativeControl(CreateNativeControl());
            Load();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName)
                Load();
        }

        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        /// <summary>Loads the source as the platform's web view would, raising Navigating, then Navigated.</summary>
        void Load()
        {
            switch (Element.Source)
            {
                case UrlWebViewSource url:
                    Navigate(url, url.Url).ContinueWith(t => { });
                    break;
                case HtmlWebViewSource html:
                    Control.LoadDataWithBaseURL(html.BaseUrl, html.Html, "text/html", "UTF-8", null);
                    ((IWebViewController)Element).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, html, html.BaseUrl, WebNavigationResult.Success));
                    break;
            }
        }

        /// <summary>Asks the page whether to go, loads the address, and follows its redirects.</summary>
        async Task Navigate(WebViewSource source, string url)
        {
            var controller = (IWebViewController)Element;
            var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url);
            controller.SendNavigating(navigating);
            if (navigating.Cancel)
                return;
            Control.LoadUrl(url);
            var result = WebNavigationResult.Failure;
            try
            {
                using (var response = await Http.GetAsync(url))
                {
                    if ((int)response.StatusCode / 100 == 3 && response.Headers.Location != null)
                    {
                        var next = new Uri(new Uri(url), response.Headers.Location).ToString();
                        Looper.MainLooper.Post(() => Navigate(new UrlWebViewSource { Url = next }, next).ContinueWith(t => { }));
                        return;
                    }
                    result = response.IsSuccessStatusCode ? WebNavigationResult.Success : WebNavigationResult.Failure;
                }
            }
            catch (HttpRequestException)
            {
            }
            Looper.MainLooper.Post(() => controller.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, result)));
        }
    }

    /// <summary>The scroll view's renderer is itself the native scroll view, as on Android.</summary>
    public class ScrollViewRenderer : global::Android.Widget.ScrollView, IVisualElementRenderer
    {
        readonly VisualElementRenderer<VisualElement> packager;

        public ScrollViewRenderer(Context context) : base(context)
        {
            packager = new DefaultRenderer(context);
            AddView(packager);
        }

        public VisualElement Element { get; private set; }
        public AView View => this;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old is ScrollView oldScroll)
                oldScroll.ScrollToRequested -= OnScrollToRequested;
            Element = element;
            Platform.SetRenderer(element, this);
            packager.SetElement(element);
            Platform.SetRenderer(element, this);
            if (element is ScrollView scroll)
                scroll.ScrollToRequested += OnScrollToRequested;
            OnElementChanged(new VisualElementChangedEventArgs(old, element));
        }

        void OnScrollToRequested(object sender, ScrollToRequestedEventArgs e)
        {
            var scroll = (ScrollView)Element;
            var y = e.Mode == ScrollToMode.Element ? scroll.GetScrollPositionForElement((VisualElement)e.Element, e.Position).Y : e.ScrollY;
            var x = e.Mode == ScrollToMode.Element ? scroll.GetScrollPositionForElement((VisualElement)e.Element, e.Position).X : e.ScrollX;
            // The scroll jumps at once even when the request asks for animation, and the position
            // and ScrollFinished are reported right away, whereas Xamarin.Forms animates the
            // scroll when asked and reports when it ends.
            ScrollTo((int)Context.ToPixels(x), (int)Context.ToPixels(y));
            ((IScrollViewController)scroll).SetScrolledPosition(x, y);
            ((IScrollViewController)scroll).SendScrollFinished();
        }

        protected virtual void OnElementChanged(VisualElementChangedEventArgs e) { }

        public SizeRequest GetDesiredSize(int widthConstraint, int heightConstraint) => packager.GetDesiredSize(widthConstraint, heightConstraint);

        public override void Dispose() => Dispose(true);

        protected override void Dispose(bool disposing) { }
    }

    /// <summary>A navigation page: the page pushed on top appears, the one below disappears, and the other way on a pop.</summary>
    public class NavigationPageRenderer : VisualElementRenderer<NavigationPage>
    {
        public NavigationPageRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
            // Only the appearing and disappearing events follow the stack here; no toolbar, back
            // button or page transition is drawn, unlike the Xamarin.Forms navigation page
            // renderer.
            base.OnElementChanged(e);
            if (e.NewElement == null)
                return;
            var navigationPage = e.NewElement;
            var controller = (INavigationPageController)navigationPage;
            navigationPage.Pushed += (s, args) =>
            {
                controller.Peek(1)?.SendDisappearing();
                args.Page.SendAppearing();
            };
            navigationPage.Popped += (s, args) =>
            {
                args.Page.SendDisappearing();
                navigationPage.CurrentPage?.SendAppearing();
            };
            navigationPage.PoppedToRoot += (s, args) => navigationPage.CurrentPage?.SendAppearing();
        }
    }

    /// <summary>
    /// The modal pages shown over the main page: each gets its renderers when pushed, and appears
    /// over the page below it.
    /// </summary>
    public class ModalNavigation : INavigation
    {
        readonly Context context;
        readonly List<Page> modals = new List<Page>();

        public ModalNavigation(Context context) => this.context = context;

        public static void Attach(Page page, INavigation navigation)
        {
            var proxy = (NavigationProxy)typeof(NavigableElement).GetProperty("NavigationProxy", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
            proxy.Inner = navigation;
        }

        public IReadOnlyList<Page> ModalStack => modals.ToList();
        public IReadOnlyList<Page> NavigationStack => new Page[0];

        Page Top => modals.LastOrDefault() ?? Application.Current.MainPage;

        public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);

        /// <summary>
        /// The animated flag is ignored and the returned task is already complete, while
        /// Xamarin.Forms completes the push after its animation.
        /// </summary>
        public Task PushModalAsync(Page modal, bool animated)
        {
            var below = Top;
            modals.Add(modal);
            Attach(modal, this);
            Platform.Show(modal, context);
            below?.SendDisappearing();
            modal.SendAppearing();
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated)
        {
            var modal = modals.LastOrDefault();
            if (modal == null)
                return Task.FromResult<Page>(null);
            modals.Remove(modal);
            modal.SendDisappearing();
            Platform.GetRenderer(modal)?.View.Attach(false);
            Top?.SendAppearing();
            return Task.FromResult(modal);
        }

        public void InsertPageBefore(Page page, Page before) => throw new InvalidOperationException("InsertPageBefore is for navigation pages");
        public Task<Page> PopAsync() => throw new InvalidOperationException("PopAsync is for navigation pages");
        public Task<Page> PopAsync(bool animated) => PopAsync();
        public Task PopToRootAsync() => throw new InvalidOperationException("PopToRootAsync is for navigation pages");
        public Task PopToRootAsync(bool animated) => PopToRootAsync();
        public Task PushAsync(Page page) => throw new InvalidOperationException("PushAsync is for navigation pages");
        public Task PushAsync(Page page, bool animated) => PushAsync(page);
        public void RemovePage(Page page) => throw new InvalidOperationException("RemovePage is for navigation pages");
    }

    public class CellRenderer : IRegisterable
    {
        public Cell Cell { get; private set; }

        /// <summary>
        /// The convert view is never reused: each call builds a new view, whereas Xamarin.Forms
        /// cell renderers recycle the view they are given.
        /// </summary>
        public AView GetCell(Cell item, AView convertView, AViewGroup parent, Context context)
        {
            if (Cell != null)
                Cell.PropertyChanged -= OnCellPropertyChanged;
            Cell = item;
            Cell.PropertyChanged += OnCellPropertyChanged;
            return GetCellCore(item, convertView, parent, context);
        }

        protected virtual AView GetCellCore(Cell item, AView convertView, AViewGroup parent, Context context)
        {
            return new BaseCellView(context, item);
        }

        protected virtual void OnCellPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        /// <summary>The cell's view, made by the renderer that the registrations give for it.</summary>
        public static AView CreateCellView(Cell cell, AViewGroup parent, Context context)
        {
            if (cell is ViewCell viewCell)
                return viewCell.View == null ? new AView(context) : Platform.CreateRendererWithContext(viewCell.View, context).View;
            var renderer = Registrar.Registered.GetHandlerForObject<CellRenderer>(cell) ?? new CellRenderer();
            return renderer.GetCell(cell, null, parent, context);
        }
    }

    /// <summary>A cell's row: an image, then the main and detail texts, then an accessory.</summary>
    public class BaseCellView : global::Android.Widget.LinearLayout
    {
        readonly global::Android.Widget.TextView mainText;
        readonly global::Android.Widget.TextView detailText;

        public BaseCellView(Context context, Cell cell) : base(context)
        {
            Cell = cell;
            mainText = new global::Android.Widget.TextView(context);
            detailText = new global::Android.Widget.TextView(context);
            var texts = new global::Android.Widget.LinearLayout(context) { Orientation = global::Android.Widget.Orientation.Vertical };
            texts.AddView(mainText);
            texts.AddView(detailText);
            AddView(new global::Android.Widget.ImageView(context));
            AddView(texts);
            LayoutParameters = new MarginLayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
        }

        public Cell Cell { get; }
        public string MainText { get => mainText.Text; set => mainText.Text = value; }
        public string DetailText { get => detailText.Text; set => detailText.Text = value; }

        public void SetMainTextColor(Color color) => mainText.SetTextColor(color.ToAndroid());

        /// <summary>
        /// Does nothing in this stub, while the Xamarin.Forms cell view uses the color when the
        /// cell sets no text color of its own.
        /// </summary>
        public void SetDefaultMainTextColor(Color defaultColor) { }
    }

    public class SwitchCellView : BaseCellView
    {
        public SwitchCellView(Context context, Cell cell) : base(context, cell)
        {
            Switch = new global::Android.Widget.CompoundButton(context);
            AddView(Switch);
        }

        public global::Android.Widget.CompoundButton Switch { get; }
    }

    public class TextCellRenderer : CellRenderer
    {
        protected override AView GetCellCore(Cell item, AView convertView, AViewGroup parent, Context context)
        {
            var cell = (TextCell)item;
            // Text and Detail are copied once; later changes to the cell are not shown, and text
            // colors are not applied, unlike the Xamarin.Forms text cell renderer.
            return new BaseCellView(context, item) { MainText = cell.Text, DetailText = cell.Detail };
        }
    }

    public class SwitchCellRenderer : CellRenderer
    {
        protected override AView GetCellCore(Cell item, AView convertView, AViewGroup parent, Context context)
        {
            var cell = (SwitchCell)item;
            // Only the text and the switch state are wired; later changes to the cell's text are
            // not shown, unlike the Xamarin.Forms switch cell renderer.
            var view = new SwitchCellView(context, item) { MainText = cell.Text };
            view.Switch.Checked = cell.On;
            view.Switch.CheckedChange += (s, e) => cell.On = e.IsChecked;
            return view;
        }
    }

    /// <summary>A table's rows: the view of each cell of each section.</summary>
    public class TableViewRenderer : ViewRenderer<TableView, global::Android.Widget.LinearLayout>
    {
        public TableViewRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<TableView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null)
                return;
            if (Control == null)
                SetNativeControl(new global::Android.Widget.LinearLayout(Context) { Orientation = global::Android.Widget.Orientation.Vertical });
            Rebuild();
            ((ITableViewController)e.NewElement).ModelChanged += (s, args) => Rebuild();
        }

        /// <summary>
        /// Every cell gets a new view on each model change and section titles get no row, whereas
        /// Xamarin.Forms shows each section's title as a header above its cells.
        /// </summary>
        void Rebuild()
        {
            Control.RemoveAllViews();
            foreach (var section in Element.Root)
                foreach (var cell in section)
                    Control.AddView(CellRenderer.CreateCellView(cell, Control, Context));
        }
    }

    /// <summary>A list's rows: the view of the cell that the list made for each item.</summary>
    public class ListViewRenderer : ViewRenderer<ListView, global::Android.Widget.LinearLayout>
    {
        public ListViewRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null)
                return;
            if (Control == null)
                SetNativeControl(new global::Android.Widget.LinearLayout(Context) { Orientation = global::Android.Widget.Orientation.Vertical });
            var items = ((ITemplatedItemsView<Cell>)e.NewElement).TemplatedItems;
            ((System.Collections.Specialized.INotifyCollectionChanged)items).CollectionChanged += (s, args) => Rebuild();
            Rebuild();
        }

        /// <summary>
        /// Every item's view is rebuilt on each change, with no recycling, and row taps are never
        /// turned into ItemTapped or ItemSelected; headers, footers and groups are not drawn,
        /// unlike the Xamarin.Forms list view renderer.
        /// </summary>
        void Rebuild()
        {
            Control.RemoveAllViews();
            foreach (Cell cell in ((ITemplatedItemsView<Cell>)Element).TemplatedItems)
                Control.AddView(CellRenderer.CreateCellView(cell, Control, Context));
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    public class ButtonRenderer : ViewRenderer<Button, global::Android.Support.V7.Widget.AppCompatButton>
    {
        public ButtonRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (Control == null && e.NewElement != null)
            {
                SetNativeControl(new global::Android.Support.V7.Widget.AppCompatButton(Context));
                Control.Click += (s, args) => ((IButtonController)Element).SendClicked();
            }
            Control.Text = Element.Text;
        }
    }

    /// <summary>
    /// The activity that shows a Forms application: its main page, and what is pushed on it, get
    /// renderers; the lifecycle reaches the application.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        bool started;


        protected void LoadApplication(Application application)
        {
            this.application = application;
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    ShowMainPage();
            };
            ShowMainPage();
        }

        /// <summary>Shows the main page, with modal pages pushed over it, and lets it appear.</summary>
        void ShowMainPage()
        {
            var page = application.MainPage;
            if (page == null)
                return;
            ModalNavigation = new ModalNavigation(this);
            Xamarin.Forms.Platform.Android.ModalNavigation.Attach(page, ModalNavigation);
            Platform.Show(page, this);
            page.SendAppearing();
            (page as NavigationPage)?.CurrentPage.SendAppearing();
        }

        public ModalNavigation ModalNavigation { get; private set; }

        /// <summary>The application starts once, after the activity is created; a return resumes it.</summary>
        protected override void OnStart()
        {
            base.OnStart();
            if (!started)
                application?.SendStart();
            started = true;
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnStop()
        {
            base.OnStop();
            application?.SendSleep();
        }

        protected override void OnRestart()
        {
            // Resume is raised here, before OnStart runs, whereas Xamarin.Forms raises it in the
            // OnStart that follows a restart.
            application?.SendResume();
        }
    }
}
