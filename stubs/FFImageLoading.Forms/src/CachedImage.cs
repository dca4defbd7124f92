// Stand-in for FFImageLoading (not served for netstandard here): CachedImage loads its source for real
// and reports the image's true size through Success, or Error. SkiaSharp reads the size.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FFImageLoading.Work;
using SkiaSharp;
using Xamarin.Forms;

namespace FFImageLoading.Config
{
    public class Configuration
    {
        public int FadeAnimationDuration { get; set; }
    }
}

namespace FFImageLoading
{
    public class ImageService
    {
        public static ImageService Instance { get; } = new ImageService();

        public Config.Configuration Config { get; private set; } = new Config.Configuration();

        public void Initialize(Config.Configuration configuration) => Config = configuration;
    }
}

namespace FFImageLoading.Work
{
    public class ImageInformation
    {
        public int OriginalWidth { get; set; }
        public int OriginalHeight { get; set; }
        public string Path { get; set; }
    }
}

namespace FFImageLoading.Forms
{
    public static class CachedImageEvents
    {
        public class SuccessEventArgs : EventArgs
        {
            public SuccessEventArgs(ImageInformation imageInformation) => ImageInformation = imageInformation;
            public ImageInformation ImageInformation { get; }
        }

        public class ErrorEventArgs : EventArgs
        {
            public ErrorEventArgs(Exception exception) => Exception = exception;
            public Exception Exception { get; }
        }
    }

    public class CachedImage : View
    {
        static readonly HttpClient Http = new HttpClient();

        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(CachedImage), null,
            propertyChanged: (b, o, n) => ((CachedImage)b).Load((ImageSource)n));
        public static readonly BindableProperty AspectProperty = BindableProperty.Create(nameof(Aspect), typeof(Aspect), typeof(CachedImage), Aspect.AspectFit);

        [TypeConverter(typeof(ImageSourceConverter))]
        public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
        /// <summary>
        /// RetryCount is only stored in this stub, so a failed load raises Error at once, unlike
        /// FFImageLoading, which retries a failed load that many times.
        /// </summary>
        public int RetryCount { get; set; } = 3;
        /// <summary>
        /// The downsampling and bitmap settings are ignored here, and the image is never drawn,
        /// whereas FFImageLoading decodes, caches and displays the image with them.
        /// </summary>
        public bool DownsampleToViewSize { get; set; }
        public bool DownsampleUseDipUnits { get; set; }
        public bool? BitmapOptimizations { get; set; }
        public double DownsampleWidth { get; set; }

        public event EventHandler<CachedImageEvents.SuccessEventArgs> Success;
        public event EventHandler<CachedImageEvents.ErrorEventArgs> Error;

        int loadCount;

        void Load(ImageSource source)
        {
            var load = Interlocked.Increment(ref loadCount);
            if (source == null)
                return;
            Task.Run(async () =>
            {
                string path = null;
                try
                {
                    Stream stream;
                    switch (source)
                    {
                        case UriImageSource uri:
                            path = uri.Uri.ToString();
                            stream = new MemoryStream(await Http.GetByteArrayAsync(uri.Uri));
                            break;
                        case FileImageSource file:
                            path = file.File;
                            stream = File.OpenRead(file.File);
                            break;
                        case StreamImageSource streamSource:
                            stream = await streamSource.Stream(CancellationToken.None);
                            break;
                        default:
                            throw new NotSupportedException(source.GetType().Name);
                    }
                    SKImageInfo info;
                    using (stream)
                    using (var codec = SKCodec.Create(stream) ?? throw new InvalidDataException("not an image: " + path))
                        info = codec.Info;
                    if (load == loadCount)
                        Success?.Invoke(this, new CachedImageEvents.SuccessEventArgs(new ImageInformation { OriginalWidth = info.Width, OriginalHeight = info.Height, Path = path }));
                }
                catch (Exception e)
                {
                    if (load == loadCount)
                        Error?.Invoke(this, new CachedImageEvents.ErrorEventArgs(e));
                }
            });
        }
    }
}
