/*
 * Sets up the Xamarin.Forms application. On construction it enlarges selected resources on
 * tablets, merges the shared style resources, sets the localization culture and resource types,
 * and configures image loading. It also records the first launch time and places the chat page
 * inside a navigation page as the main page. The lifecycle hooks call Setup on the chat page at
 * start and resume, and Clean at sleep. A static method appends a notification article to the
 * stored chat history, adding a separator first when the last entry is from an earlier day.
 */
using System;
using System.Threading.Tasks;
using ValtaNor.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValtaNor.Xamarin.Forms;
using Plugin.Iconize;
using FFImageLoading;
using FFImageLoading.Config;
using TranslateExtension = ValtaNor.Xamarin.Forms.TranslateExtension;

namespace Hermes.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(App));

        public ChatPage ChatPage { get; private set; }

        /// <summary>
        /// Each of these three key lists is scaled by its own factor in ScaleResources when the app
        /// runs on a tablet.
        /// </summary>
        private static string[] ScalableImageResources = {
            "DefaultProfilePictureDimension",
            "BookmarkFaviconDimension",
        };

        private static string[] ScalableDimensionResources = {
            "Space",
            HermesResourceKeys.HalfSpace,
            "Margin",
            "HorizontalMargin",
            "VerticalMargin",
            "BookmarkFaviconMargin",
            "ArticleDetailMargin",
        };

        private static string[] ScalableFontResources = {
            "Medium",
            "Small",
            "Tiny",
            "ChatFontSize",
            "SettingPageTitleFontSize",
        };

        public App(bool backgroundMode)
        {
            InitializeComponent();

            if (Device.Idiom == TargetIdiom.Tablet)
            {
                Log.Debug(Tag, $"App running on tablet");
                // Images grow by 1.5, spacing by 2.0 and fonts by 1.2. For example, a Space of 8
                // becomes 16 and a ChatFontSize of 15 becomes 18.
                ScaleResources(1.5, ScalableImageResources);
                ScaleResources(2.0, ScalableDimensionResources);
                ScaleResources(1.2, ScalableFontResources);

                if (Device.RuntimePlatform == Device.Android)
                    Resources[HermesResourceKeys.NavBarHeight] = 64.0;
            }

            Resources.MergedWith = typeof(HermesStyleResources);

            AppResources.Culture = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();

            TranslateExtension.ResourceTypes = new[] {typeof(AppResources), typeof(TelralorResources)};

            ImageService.Instance.Initialize(new Configuration() { FadeAnimationDuration = 150});

            // MinValue means the setting has never been written, so the time is stored only on the
            // first launch and kept after that.
            if (Settings.FirstAppLaunchTime == DateTime.MinValue)
            {
                Settings.FirstAppLaunchTime = DateTime.Now;
            }

            ChatPage = new ChatPage(backgroundMode);
            MainPage = new TelralorIconNavigationPage(ChatPage);
        }

        protected override void OnStart()
        {
            // Handle when your app starts
            Log.Debug(Tag, "OnStart");
            base.OnStart();
            // Setup runs after the base call here and in OnResume, while OnSleep runs Clean before
            // its base call, so Setup and Clean alternate over the app's life.
            ChatPage?.Setup();
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
            Log.Debug(Tag, "OnSleep");
            ChatPage?.Clean();
            base.OnSleep();
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
            Log.Debug(Tag, "OnResume");
            base.OnResume();
            ChatPage?.Setup();
        }

        /// <summary>
        /// Only double and Thickness values are replaced, and any other value type is left as it
        /// is. A Thickness of (10, 5, 10, 5) scaled by 2.0 becomes (20, 10, 20, 10).
        /// </summary>
        private void ScaleResources(double scale, string[] resources)
        {
            foreach (string resource in resources)
            {
                var value = Resources[resource];

                // Scale only doubles and thicknesses
                if (value is double doubleValue)
                {
                    Resources[resource] = doubleValue * scale;
                }

                if (value is Thickness thicknessValue)
                {
                    Resources[resource] = new Thickness(thicknessValue.Left * scale,
                        thicknessValue.Top * scale,
                        thicknessValue.Right * scale,
                        thicknessValue.Bottom * scale);
                }
            }
        }

        public void Init()
        {
            // Forget discards the returned task, so Init returns without waiting for the chat page
            // to finish initializing.
            ChatPage.Init().Forget();
        }

        public static async Task AddNotificationArticleToChatHistory(HermesArticle article)
        {
            Log.Debug(Tag, $"AddArticleToHistory with article={article}");
            var db = HistoryDatabase.Instance;
            // The tables are initialized before any read, so the queries below have tables to work
            // on.
            await db.InitTables();

            // Add the session separator if last interaction was earlier than today
            var lastItem = await db.GetChatHistoryLastItem();

            // An empty history gets no separator. Only an existing last item dated before today
            // adds one.
            if (lastItem != null && !lastItem.IsToday())
            {
                await db.Insert(ChatHistoryRow.FromItem(new ChatHistoryItem
                {
                    Type = ChatItemType.SessionSeparator,
                    Date = DateTime.Now
                }));
            }

            var articleItem = new ArticleItem {Article = article};

            await db.Insert(ChatHistoryRow.FromItem(new ChatHistoryItem
            {
                Type = ChatItemType.BotArticle,
                Article = articleItem,
            }));

            // The flag is set only after both inserts complete, so it stays unchanged if an await
            // throws.
            Settings.HasUnviewedNotificationArticle = true;
        }
    }
}
