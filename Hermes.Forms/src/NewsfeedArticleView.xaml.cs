/*
 * Displays one newsfeed article as a card in one of two layouts: a primary layout with the image
 * at full content width, or a side layout with a fixed-width image column beside the text. The
 * constructor sets sizes and wires tap, long-press and image-load handlers, and Clean detaches
 * them again. SetArticle fills the labels and starts image and favicon loading, while
 * SetPlaceholder shows a pulsing skeleton card instead. Load results change the layout: a failed
 * or too-small image collapses its space and tells the item to drop it, and on primary cards the
 * topic badge is shown once the image outcome is known.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using FFImageLoading.Forms;
using FFImageLoading.Work;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    public partial class NewsfeedArticleView : RoundedContentView
    {
        private static readonly string Tag = Log.CreateLogTag( typeof( NewsfeedArticleView ) );

        public delegate void ArticleClickedHandler( ArticleItem item );

        public delegate void TopicClickedHandler( string topic );

        public event ArticleClickedHandler ArticleClicked;
        /// <summary>
        /// Raised when the topic badge is tapped, with the raw topic value rather than the
        /// uppercased display text.
        /// </summary>
        public event TopicClickedHandler TopicClicked;

        /// <summary>
        /// No propertyChanged callback is set, so assigning Item alone does not refresh the labels;
        /// SetArticle does that.
        /// </summary>
        public static readonly BindableProperty ItemProperty = BindableProperty.Create( nameof( Item ), typeof( ArticleItem ), typeof( NewsfeedArticleView ), propertyChanged: null );

        /// <summary>
        /// Width left for content inside the bubble, for example a bubble width of 300 with a
        /// margin of 10 on each side gives 280.
        /// </summary>
        private double ContentMaxWidth;
        private bool IsPrimary;
        public  ArticleItem Item
        {
            get => this.GetValue< ArticleItem >( ItemProperty );
            set => SetValue( ItemProperty, value );
        }

        /// <summary>
        /// Bottom gap of 7 placed under each placeholder block.
        /// </summary>
        private static Thickness PlaceholderFieldMargin = new Thickness( 0, 0, 0, 7 );
        /// <summary>
        /// Image width in the side layout, also used as the width of the image column.
        /// </summary>
        private const int SideImageWidth = 100;

        private const int TopImageRow = 0;

        private const int    SideImageColumn              = 1;
        private const string PlaceholderAnimationTag = "PlaceholderAnimationTag";

        public NewsfeedArticleView( double bubbleWidth, bool isPrimary )
        {
            InitializeComponent();

            BindingContext = this;

            ContentMaxWidth = bubbleWidth - ContentPanel.Margin.HorizontalThickness;
            IsPrimary       = isPrimary;
            var imageWidth = ContentMaxWidth;
            // In the side layout the image container moves to grid column 1, spanning rows 1 to 3,
            // and gets a 10 unit left gap from the text.
            if ( !isPrimary ) {
                imageWidth                            = SideImageWidth;
                ContentPanel.ColumnDefinitions[ 1 ].Width = imageWidth;
                ContentPanel.Children.Add( FrontImageContainer, 1, 2, 1, 4 );
                FrontImage.Margin = new Thickness( 10, 0, 0, 0 );
            }
            FrontImage.WidthRequest  = imageWidth;
            // Height follows the article ratio, for example 100 × ArticleImageDimensionRatio in
            // the side layout.
            FrontImage.HeightRequest = imageWidth * HConstants.ArticleImageDimensionRatio;
            // Must run after WidthRequest is set, because the side layout subtracts the image
            // width from the text width.
            UpdateTextWidth();
            // Side images are decoded at twice their displayed width, and primary images at their
            // displayed width.
            FrontImage.DownsampleWidth = isPrimary ? FrontImage.WidthRequest : FrontImage.WidthRequest * 2;

            // Android uses the AndroidTapped event and iOS a tap gesture recognizer; other
            // platforms get no tap handling.
            switch ( Device.RuntimePlatform ) {
                case Device.Android:
                    AndroidTapped += OnTap;
                    break;
                case Device.iOS:
                    this.AddTapHandler( ( s, e ) => {
                        OnTap();
                    } );
                    break;
            }

            LongPress += OnLongPress;
            FrontImage.Success += OnFrontImageSuccess;
            FrontImage.Error += OnFrontImageError;
        }

        public void Clean()
        {
            switch ( Device.RuntimePlatform ) {
                case Device.Android:
                    AndroidTapped -= OnTap;
                    break;
                case Device.iOS:
                    // Clearing the recognizers removes the tap handler added in the constructor on
                    // iOS.
                    GestureRecognizers.Clear();
                    break;
            }

            LongPress -= OnLongPress;
            FrontImage.Success -= OnFrontImageSuccess;
            FrontImage.Error -= OnFrontImageError;
        }

        private void UpdateTextWidth()
        {
            // Primary cards use the full width; side cards with a visible image lose the image
            // width, for example 280 − 100 = 180.
            var textWidth = ContentMaxWidth;
            if ( !IsPrimary && FrontImageContainer.IsVisible ) {
                textWidth -= FrontImage.WidthRequest;
            }
            Title.WidthRequest       = textWidth;
            Description.WidthRequest = textWidth;
        }

        public void SetPlaceholder()
        {
            // Detaches the handlers first, so the placeholder does not react to taps, long presses
            // or image events.
            Clean();
            var placeholderColor = FormsUtils.GetResource< Color >( "PlaceholderColor" );
            FrontImage.IsVisible         = true;
            FrontImage.Opacity           = 1;
            FrontImage.BackgroundColor   = placeholderColor;
            if ( IsPrimary ) {
                // On primary cards the top row keeps the image height, so the skeleton has the
                // same shape as a loaded card.
                ContentPanel.RowDefinitions[ TopImageRow ].Height = FrontImage.HeightRequest;
                FrontImage.Margin = PlaceholderFieldMargin;
            }

            // The filler text only sizes each block; transparent text on the placeholder colour
            // draws a solid bar.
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
            BookmarkIcon.IsVisible  = false;

            ReadingTime.Text = "Lorem ipsum";
            ReadingTime.TextColor = Color.Transparent;
            ReadingTime.BackgroundColor = placeholderColor;

            Device.BeginInvokeOnMainThread( () => {
                StartPlaceholderAnimation().Forget();
            } );
        }

        private async Task StartPlaceholderAnimation()
        {
            // On Android the animation is started only after a 10 ms delay.
            if ( Device.RuntimePlatform == Device.Android ) {
                // This is a workaround. Without the delay, the animation will not be started on Android
                await Task.Delay( 10 );
            }
            
            // Runs at 16 ms per frame for one cycle length and repeats while the repeat callback
            // returns true. The callback maps progress 0..1 to opacity 0.4..1.0, for example d =
            // 0.5 gives 0.7. The value d = 1 is skipped.
            this.Animate(
                PlaceholderAnimationTag,
                d => {
                    if ( d < 1 ) {
                        ContentPanel.Opacity = d * 0.6 + 0.4;
                    } 
                },
                16,
                Constants.PlaceholderAnimationCycleMillis,
                FormsUtils.CubicInOutOutIn,
                null,
                () => {
                    return true;
                } );         
        }

        public void SetArticle( ArticleItem item )
        {
            Item = item;
            var article = Item.Article;
            // article.url must be an absolute URI, because the Uri constructor throws on relative
            // or malformed input.
            var uri     = new Uri( article.url );
            Title.Text = article.title;
            Description.Text = article.description;
            LoadFavicon( article.favIconUrl );

            // Shows the host with every occurrence of DefaultSubdomain removed.
            Source.Text      = uri.Host.Replace( HConstants.DefaultSubdomain, string.Empty );
            ReadingTime.Text = string.Format( AppResources.ReadingTime, article.GetReadingTimeMinutes() );
            var imageUrl = article.imageUrl;
            // Only non-empty, well-formed absolute URLs are loaded; anything else collapses the
            // image space at once.
            if ( !string.IsNullOrEmpty( imageUrl ) &&
                 Uri.IsWellFormedUriString( imageUrl, UriKind.Absolute ) ) {
                FrontImage.IsVisible          = true;
                FrontImageIndicator.IsVisible = true;
                // Setting Source starts the load, and the result arrives through
                // OnFrontImageSuccess or OnFrontImageError.
                FrontImage.Source             = imageUrl;
            }
            else {
                RemoveImageView();
            }
        }

        private void OnTap()
        {
            Log.Debug( Tag, "OnTap" );
            ArticleClicked?.Invoke( Item );
        }

        private void OnLongPress()
        {
            Log.Debug( Tag, "OnLongPress" );
            // The menu is rebuilt on each press, so the bookmark label matches the item's current
            // state.
            var entries = new List< MoreMenuEntry > {
                new MoreMenuEntry( Item.IsBookmarked ? AppResources.RemoveBookmark : AppResources.AddBookmark,
                                   () => { Item.ToggleBookmark( ActionOrigin.LongPressMenu ); } ),

                new MoreMenuEntry( AppResources.Share, () => { Item.Share( this ); } ),
                new MoreMenuEntry( AppResources.OpenInBrowser, Item.OpenInBrowser )
            };
            // Like and Dislike are offered only when the article is not already liked or disliked.
            if ( !Item.IsLiked ) {
                entries.Add( new MoreMenuEntry( AppResources.Like, Item.ToggleLike ) );
            }

            if ( !Item.IsDisliked ) {
                entries.Add( new MoreMenuEntry( AppResources.Dislike, Item.ToggleDislike ) );
            }

            FormsUtils.DisplayActionSheet( AppResources.ArticleMoreMenuTitle, AppResources.Cancel, entries, null, Application.Current.MainPage );
        }

        private void OnFrontImageSuccess( object sender, FFImageLoading.Forms.CachedImageEvents.SuccessEventArgs e )
        {
            ImageInformation imageInformation = e.ImageInformation;
            // An image narrower or shorter than the minimum counts as a failure and goes to the
            // error path. That handler ignores its event args, so passing null is fine.
            if ( imageInformation.OriginalWidth < HConstants.ArticleOriginalImageMinDimension ||
                 imageInformation.OriginalHeight < HConstants.ArticleOriginalImageMinDimension ) {
                Log.Warn( Tag, $"Ignore small image with width={imageInformation.OriginalWidth}, height={imageInformation.OriginalHeight}, url={imageInformation.Path}" );
                OnFrontImageError( sender, null );
                return;
            }

            // UI changes are posted to the main thread.
            Device.BeginInvokeOnMainThread( () => {
                FrontImageIndicator.IsVisible = false;
                FrontImage.FadeIn();

                // Only primary cards show the topic here; the side layout never calls ShowTopic in
                // this class.
                if ( IsPrimary ) {
                    ShowTopic();
                }
            } );
        }

        private void OnFrontImageError( object sender, FFImageLoading.Forms.CachedImageEvents.ErrorEventArgs e )
        {
            Device.BeginInvokeOnMainThread( () => {
                RemoveImageView();
                // Besides hiding the view, the item itself is told to drop its image.
                Item.RemoveImage();
            } );
        }

        private void RemoveImageView()
        {
            if ( IsPrimary ) {
                FrontImageIndicator.IsVisible = false;
                FrontImage.IsVisible          = false;
                // Without an image, the topic container gets rounded top corners with the bubble
                // corner radius.
                TopicContainer.RoundedCorners = Corners.TopLeft | Corners.TopRight;
                TopicContainer.CornerRadius =
                    FormsUtils.GetResource< double >( "SpeechBubbleCornerRadiusDouble" );
                ShowTopic();
            }
            else {
                FrontImageContainer.IsVisible                     = false;
                // Setting the side column to zero width and recomputing the text width lets the
                // text take the full width.
                ContentPanel.ColumnDefinitions[ SideImageColumn ].Width = 0;
                UpdateTextWidth();
            }
        }

        private void LoadFavicon( string faviconUrl )
        {
            // A missing favicon URL is handled like a failed load.
            if ( string.IsNullOrEmpty( faviconUrl ) ) {
                OnFaviconError();
                return;
            }

            Favicon.Source = faviconUrl;
            Favicon.Source.SetStatusChangedHandler( OnFaviconLoadStatusChanged );
        }

        private void OnFaviconLoadStatusChanged( object sender, bool status )
        {
            // The handler unregisters itself on the first status report, so each load is handled
            // only once.
            Favicon.Source.SetStatusChangedHandler( null );
            if ( !status ) {
                OnFaviconError();
            }
        }

        private void OnFaviconError()
        {
            Favicon.IsVisible = false;
            Item.RemoveFavicon();
        }

        private void ShowTopic()
        {
            // Korean text uses the chat font size for the topic label.
            if ( Settings.Language == HConstants.LanguageKorean ) {
                TopicLabel.FontSize = FormsUtils.GetResource< double >( "ChatFontSize" );
            }

            TopicContainer.IsVisible = true;
            var topic = Item.Article.topic;
            // The notification topic gets its own background colour from resources.
            if ( topic == HConstants.NotificationTopic ) {
                TopicContainer.BackgroundColor = FormsUtils.GetResource< Color >( HermesResourceKeys.NotificationTopicColor );
            }
            // The display text is uppercased using the AppResources culture, and a trailing space
            // is appended.
            var topicForDisplay = AppResources.Culture.TextInfo.ToUpper( ChatPage.GetTopicForDisplay( topic ) );
            TopicLabel.Text = topicForDisplay + " ";

            // The handler captures the raw topic, so TopicClicked receives the stored value rather
            // than the display text.
            TopicContainer.AddTapHandler( (
                tapSender,
                tapEvent ) => {
                TopicClicked?.Invoke( topic );
            } );
        }
    }
}
