/*
 * Shows an article preview as a chat bubble: a content card with image, title, description,
 * source, favicon and reading time, and a side column of like, dislike and more buttons. The
 * constructor sizes the children from the bubble width and attaches tap, long-press and image-load
 * handlers, and Clean detaches them again. SetPlaceholder first calls Clean, then draws a grey
 * skeleton. SetArticle fills the fields from an ArticleItem. When the front image or favicon
 * fails, that element is hidden and also removed from the item. Taps and menu actions are reported
 * through events or handled by methods on the current Item.
 */
using System;
using FFImageLoading.Forms;
using FFImageLoading.Work;
using Xamarin.Forms;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;

namespace Hermes.Forms
{
    public partial class ArticlePreviewBubble : StackLayout, IBotSpeechBubble, IPlaceholderable
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(ArticlePreviewBubble));

        /// <summary>
        /// Bottom spacing shared by the placeholder's grey blocks so they read as separate lines.
        /// </summary>
        private static Thickness PlaceholderFieldMargin = new Thickness(0, 0, 0, 7);

        /// <summary>
        /// Defaults to two-way binding, so bound XAML elements can also write the value back.
        /// </summary>
        public static readonly BindableProperty ItemProperty = BindableProperty.Create(
            "Item",
            typeof(ArticleItem),
            typeof(ArticlePreviewBubble),
            null,
            BindingMode.TwoWay
        );

        public static readonly BindableProperty IsAuthenticatedProperty = BindableProperty.Create(
            "IsAuthenticated",
            typeof(bool),
            typeof(ArticlePreviewBubble),
            false,
            BindingMode.TwoWay
        );

        public ArticleItem Item
        {
            get => this.GetValue<ArticleItem>(ItemProperty);
            set => SetValue(ItemProperty, value);
        }

        public bool IsAuthenticated
        {
            get => this.GetValue<bool>(IsAuthenticatedProperty);
            set => SetValue(IsAuthenticatedProperty, value);
        }

        public delegate void ArticleClickedHandler(ArticleItem item);

        public event ArticleClickedHandler ArticleClicked;

        public delegate void SimilarArticleRequestedHandler(ArticleItem item);

        public event SimilarArticleRequestedHandler SimilarArticleRequested;

        /// <summary>
        /// Text and image widths are what is left after the side button column and the content
        /// panel's margins. For example, with bubbleWidth 300, a 40 button, side margins of 8 and
        /// spacing of 6, the side column takes 54. A content margin of 16 then leaves 230, and the
        /// image height is 230 times the article image ratio.
        /// </summary>
        public ArticlePreviewBubble(double bubbleWidth)
        {
            InitializeComponent();
            // Points XAML bindings at this control, so they resolve against Item and
            // IsAuthenticated.
            BindingContext = this;

            var sideButtonSize = FormsUtils.GetResource<GridLength>(HermesResourceKeys.SideActionIconButtonDimension).Value;
            var sideButtonsWidth = sideButtonSize + SideButtonPanel.Margin.HorizontalThickness + Spacing;

            var childrenWidth = bubbleWidth - sideButtonsWidth - ContentPanel.Margin.HorizontalThickness;

            Title.WidthRequest = childrenWidth;
            Description.WidthRequest = childrenWidth;

            FrontImage.WidthRequest = childrenWidth;
            FrontImage.HeightRequest = childrenWidth * HConstants.ArticleImageDimensionRatio;

            // These handlers dereference Item, so an Item must have been set by SetArticle before
            // a button is clicked.
            LikeButton.ClickedCustom += (s, e) => Item.ToggleLike();
            DislikeButton.ClickedCustom += (s, e) => Item.ToggleDislike();
            MoreButton.ClickedCustom += (s, e) => SimilarArticleRequested?.Invoke(Item);

            // Android raises a custom AndroidTapped event, while iOS gets a tap gesture
            // recognizer. Other platforms get no tap handling.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    ContentBubble.AndroidTapped += OnTap;
                    break;
                case Device.iOS:
                    ContentBubble.AddTapHandler((s, e) => OnTap());
                    break;
            }

            ContentBubble.LongPress += OnLongPress;
            FrontImage.Success += OnFrontImageSuccess;
            FrontImage.Error += OnFrontImageError;
        }

        /// <summary>
        /// Reverses the handlers attached in the constructor. On iOS it clears every gesture
        /// recognizer on ContentBubble, not just the tap one.
        /// </summary>
        public void Clean()
        {
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    ContentBubble.AndroidTapped -= OnTap;
                    break;
                case Device.iOS:
                    ContentBubble.GestureRecognizers.Clear();
                    break;
            }

            ContentBubble.LongPress -= OnLongPress;
            FrontImage.Success -= OnFrontImageSuccess;
            FrontImage.Error -= OnFrontImageError;
        }

        public void SetPlaceholder()
        {
            // Detaches the tap, long-press and image handlers before the skeleton is drawn.
            Clean();

            var placeholderColor = FormsUtils.GetResource<Color>("PlaceholderColor");

            FrontImage.IsVisible = true;
            FrontImage.Opacity = 1;
            FrontImage.BackgroundColor = placeholderColor;
            FrontImage.Margin = PlaceholderFieldMargin;

            // Gives the image container a fixed row height so the skeleton reserves the image's
            // space. A row is added if there is none, otherwise the first row is resized.
            if (FrontImageContainer.RowDefinitions.Count == 0)
            {
                FrontImageContainer.RowDefinitions.Add(new RowDefinition
                {
                    Height = FrontImage.HeightRequest
                });
            }
            else
            {
                FrontImageContainer.RowDefinitions[0].Height = FrontImage.HeightRequest;
            }

            // Filler text drawn in a transparent colour sizes each label realistically, so only
            // its grey background shows.
            Title.Text = "Lorem ipsum dolor sit amet";
            Title.TextColor = Color.Transparent;
            Title.BackgroundColor = placeholderColor;
            Title.Margin = PlaceholderFieldMargin;

            Description.Text = "Lorem ipsum dolor sit amet, consectetur adipiscing elit. Maecenas quis pellentesque mi, tristique imperdiet orci. Phasellus massa nisl, suscipit elementum blandit sed, rhoncus vitae ipsum.";
            Description.TextColor = Color.Transparent;
            Description.BackgroundColor = placeholderColor;

            Source.Text = "Lorem ipsum";
            Source.TextColor = Color.Transparent;
            Source.BackgroundColor = placeholderColor;
            Favicon.BackgroundColor = placeholderColor;

            BookmarkIcon.IsVisible = false;

            ReadingTime.Text = "Lorem ipsum";
            ReadingTime.TextColor = Color.Transparent;
            ReadingTime.BackgroundColor = placeholderColor;

            // Sizes the detail row to the favicon height so the skeleton row matches a loaded one.
            DetailPanel.RowDefinitions[0].Height = Favicon.HeightRequest;
        }

        public void SetArticle(ArticleItem item)
        {
            Item = item;
            var article = item.Article;
            var isCannedResponse = false;

            if (article != null)
            {
                Title.Text = article.title;
                Description.Text = article.description;
                LoadFavicon(article.favIconUrl);

                // If the URL is not absolute, TryCreate leaves sourceUri null and the Source label
                // ends up null. Otherwise the default subdomain text is stripped from the host.
                Uri.TryCreate(article.url, UriKind.Absolute, out var sourceUri);
                Source.Text = sourceUri?.Host.Replace(HConstants.DefaultSubdomain, string.Empty);

                // Canned responses hide the reading time and the More button further down.
                isCannedResponse = article.IsCannedResponse();

                if (!isCannedResponse)
                {
                    ReadingTime.Text = string.Format(AppResources.ReadingTime, article.GetReadingTimeMinutes());
                }

                var imageUrl = article.imageUrl;

                // The image is shown only for a non-empty, well-formed absolute URL. In every
                // other case FrontImage visibility stays as it was.
                if (!(string.IsNullOrEmpty(imageUrl) || !Uri.IsWellFormedUriString(imageUrl, UriKind.Absolute)))
                {
                    FrontImage.IsVisible = true;
                    FrontImageIndicator.IsVisible = true;
                    FrontImage.Source = imageUrl;
                }
            }

            // Runs even when the article is null, so the labels become visible with whatever text
            // they already hold.
            PlaceholderLabel.IsVisible = false;
            Title.IsVisible = true;
            Description.IsVisible = true;
            DetailPanel.IsVisible = true;
            ReadingTime.IsVisible = !isCannedResponse;
            MoreButton.IsVisible = !isCannedResponse;
            SideButtonPanel.IsVisible = true;
        }

        private void OnTap()
        {
            Log.Debug(Tag, "OnTap");
            ArticleClicked?.Invoke(Item);
        }

        /// <summary>
        /// Builds the long-press menu. The bookmark label reflects the bookmark state at the moment
        /// the menu opens.
        /// </summary>
        private void OnLongPress()
        {
            Log.Debug(Tag, "OnLongPress");

            var moreMenuEntries = new System.Collections.Generic.List<MoreMenuEntry>
            {
                new MoreMenuEntry(Item.IsBookmarked
                    ? AppResources.RemoveBookmark
                    : AppResources.AddBookmark, () => Item.ToggleBookmark(ActionOrigin.LongPressMenu)),
                new MoreMenuEntry(AppResources.Share, () => Item.Share(ContentBubble, null)),
                new MoreMenuEntry(AppResources.OpenInBrowser, Item.OpenInBrowser)
            };

            FormsUtils.DisplayActionSheet(AppResources.ArticleMoreMenuTitle, AppResources.Cancel,
                moreMenuEntries, null, Application.Current.MainPage);
        }

        private void OnFrontImageSuccess(object sender, CachedImageEvents.SuccessEventArgs e)
        {
            var imgInfo = e.ImageInformation;
            // Images whose original width or height is below the minimum are treated as a load
            // failure. An image that passes the width check but not the height check is still
            // rejected.
            if (imgInfo.OriginalWidth < HConstants.ArticleOriginalImageMinDimension || imgInfo.OriginalHeight < HConstants.ArticleOriginalImageMinDimension)
            {
                Log.Warn(Tag, $"Ignore small image with width={imgInfo.OriginalWidth}, height={imgInfo.OriginalHeight}, url={imgInfo.Path}");
                OnFrontImageError(sender, null);
                return;
            }

            // Posts the view changes to the UI thread: the loading indicator is hidden and the
            // image fades in.
            Device.BeginInvokeOnMainThread(() =>
            {
                FrontImageIndicator.IsVisible = false;
                FrontImage.FadeIn();
            });
        }

        /// <summary>
        /// The event args are not read, which lets the small-image path pass null. The whole image
        /// container is hidden and the image is dropped from the item.
        /// </summary>
        private void OnFrontImageError(object sender, CachedImageEvents.ErrorEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                FrontImageContainer.IsVisible = false;
                Item.RemoveImage();
            });
        }

        /// <summary>
        /// An empty favicon URL counts as an immediate failure, with no load attempted.
        /// </summary>
        private void LoadFavicon(string faviconUrl)
        {
            if (string.IsNullOrEmpty(faviconUrl))
            {
                OnFaviconError();
                return;
            }

            Favicon.Source = faviconUrl;
            Favicon.Source.SetStatusChangedHandler(OnFaviconLoadStatusChanged);
        }

        /// <summary>
        /// The handler unregisters itself so it runs once per load. A false status means the load
        /// failed.
        /// </summary>
        private void OnFaviconLoadStatusChanged(object sender, bool status)
        {
            Favicon.Source.SetStatusChangedHandler(null);
            if (!status)
            {
                OnFaviconError();
            }
        }

        /// <summary>
        /// Hides the favicon and removes it from the item so the item matches what is shown.
        /// </summary>
        private void OnFaviconError()
        {
            Favicon.IsVisible = false;
            Item.RemoveFavicon();
        }

        public View GetView() => this;

        public void RegisterContentChangedListener(EventHandler handler)
        {
            ContentBubble.RegisterContentChangedListener(handler);
        }

        public void SetMargin(Thickness margin)
        {
            Margin = margin;
        }

        /// <summary>
        /// Text goes to PlaceholderLabel, which SetArticle hides.
        /// </summary>
        public void SetText(string s)
        {
            PlaceholderLabel.RenderableText = s;
        }

        /// <summary>
        /// Opacity is applied to the content panel only, leaving the side buttons unaffected.
        /// </summary>
        public void SetTextOpacity(double opacity)
        {
            ContentPanel.Opacity = opacity;
        }

        /// <summary>
        /// Animates the content panel's opacity over the shared fast animation duration.
        /// </summary>
        public void TextFadeTo(double opacity)
        {
            ContentPanel.FadeTo(opacity, Constants.FastAnimationDurationMillis);
        }

        public TelralorLabel GetDescriptionLabel()
        {
            return Description;
        }
    }
}
