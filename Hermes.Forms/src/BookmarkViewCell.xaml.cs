/*
 * Displays a bookmarked article as a list cell with a favicon, title and description, plus a front
 * image on tablets when the article has an image URL. The constructor sizes the image once, and
 * UpdateLayout recomputes text widths from the fixed cell width whenever the bound article
 * changes. Gestures on the root view are re-raised as Tap and LongPress events carrying the bound
 * article. An image that fails to load, or is too small, clears the article's image URL so the
 * layout falls back to text only.
 */
using System;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using FFImageLoading.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BookmarkViewCell : ViewCell
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(BookmarkViewCell));
        public delegate void LongPressHandler(HermesArticle article);
        public delegate void TappedHandler(HermesArticle article);
        public event LongPressHandler LongPress;
        public event TappedHandler Tap;
        private double CellWidth;
        public BookmarkViewCell(double cellWidth)
        {
            InitializeComponent();
            CellWidth = cellWidth;
            // Height follows the width set by InitializeComponent, scaled by the shared aspect
            // ratio.
            FrontImage.HeightRequest = FrontImage.WidthRequest * HConstants.ArticleImageDimensionRatio;
            FrontImageContainer.RowDefinitions.Add(new RowDefinition { Height = FrontImage.HeightRequest });
            UpdateLayout();
            FrontImage.DownsampleWidth = FrontImage.WidthRequest * 2;
            FrontImage.Success += OnFrontImageSuccess;
            FrontImage.Error += OnFrontImageError;
        }

        private void UpdateLayout()
        {
            var isTablet = false;
            if (BindingContext is HermesArticle article)
            {
                isTablet = Device.Idiom == TargetIdiom.Tablet && !string.IsNullOrEmpty(article.imageUrl);
                if (isTablet)
                {
                    FrontImage.Source = article.imageUrl;
                }
            }
            FrontImageContainer.IsVisible = isTablet;
            // Text gets what remains after the favicon, spacing and margins, e.g. 400 - 10 - 20 -
            // 30 = 340, and on a tablet a further 10 + 100 for the image, leaving 230.
            double preferedWidth = CellWidth - RootStack.Spacing - RootStack.Margin.HorizontalThickness - Favicon.WidthRequest;
            if (isTablet)
            {
                preferedWidth -= RootStack.Spacing + FrontImage.WidthRequest;
            }
            Title.WidthRequest = preferedWidth;
            Description.WidthRequest = preferedWidth;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Removing before adding keeps exactly one subscription per handler when the cell is
            // rebound to another article.
            RemoveEventHandlers();
            AddEventHandlers();
            UpdateLayout();
        }

        private void AddEventHandlers()
        {
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    RootView.AndroidTapped += OnTap;
                    break;
                case Device.iOS:
                    RootView.AddTapHandler(OnTap);
                    break;
            }
            RootView.LongPress += OnLongPress;
        }

        private void RemoveEventHandlers()
        {
            RootView.LongPress -= OnLongPress;
            RootView.AndroidTapped -= OnTap;
            // This drops every gesture recognizer on the root view, not only those this cell
            // added.
            RootView.GestureRecognizers.Clear();
        }

        private void OnTap(object sender, EventArgs e)
        {
            OnTap();
        }

        private void OnTap()
        {
            // If the context is not a HermesArticle, subscribers receive null.
            Tap?.Invoke(BindingContext as HermesArticle);
        }

        private void OnLongPress()
        {
            LongPress?.Invoke(BindingContext as HermesArticle);
        }

        private void OnFrontImageSuccess(object sender, FFImageLoading.Forms.CachedImageEvents.SuccessEventArgs e)
        {
            FFImageLoading.Work.ImageInformation info = e.ImageInformation;
            if (info.OriginalWidth < HConstants.ArticleOriginalImageMinDimension || info.OriginalHeight < HConstants.ArticleOriginalImageMinDimension)
            {
                Log.Warn(Tag, $"Ignore small image with width={info.OriginalWidth}, height={info.OriginalHeight}, url={info.Path}");
                // A too-small image is handled exactly like a load failure, with null event args.
                OnFrontImageError(sender, null);
            }
        }

        private void OnFrontImageError(object sender, FFImageLoading.Forms.CachedImageEvents.ErrorEventArgs e)
        {
            // The article model itself is changed, so later bindings of the same article also skip
            // the image.
            Device.BeginInvokeOnMainThread(() =>
            {
                FrontImageContainer.IsVisible = false;
                if (BindingContext is HermesArticle article)
                {
                    article.imageUrl = null;
                    UpdateLayout();
                }
            });
        }
    }
}
