/*
 * Runs a chat page with a bot that can be swapped for a newsfeed view by an animated transition.
 * The constructor connects server-client success callbacks to handlers, and those handlers post
 * bot speech, options and article previews into the chat view. Chat can start only after
 * authentication and history replay have both finished, because CanChat is recalculated from those
 * two properties. Tutorial progress is kept in CurrentScenario and CurrentScenarioStep and saved
 * in Settings.CurrentScenarioStep, where -1 means no tutorial. A query that arrives while the
 * newsfeed is showing is parked in PendingChatAction and runs once the chat view is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using FFImageLoading.Forms;
using Plugin.Settings;
using Xamarin.Forms;

namespace Hermes.Forms {
	public sealed partial class ChatPage : HermesPage {
		private static readonly string Tag = Log.CreateLogTag(typeof(ChatPage));

		/// <summary>
		/// Shared generator used to pick a random topic suggestion when the user asks for an
		/// unspecific article.
		/// </summary>
		private static readonly Random Rnd = new Random();

		/// <summary>
		/// The property-changed callback UpdateCanChat recalculates CanChat whenever this value
		/// changes.
		/// </summary>
		public static readonly BindableProperty IsAuthenticatedProperty = BindableProperty.Create("IsAuthenticated", typeof(bool), typeof(ChatPage), false, BindingMode.TwoWay, null, UpdateCanChat);

		/// <summary>
		/// Also has UpdateCanChat as its callback, so setting this to true at the end of
		/// InitChatView can make CanChat true.
		/// </summary>
		public static readonly BindableProperty IsChatHistoryReplayedProperty = BindableProperty.Create("IsChatHistoryReplayed", typeof(bool), typeof(ChatPage), false, BindingMode.TwoWay, null, UpdateCanChat);

		/// <summary>
		/// A derived flag that no other code here assigns directly. StartChatSession returns
		/// without doing anything while it is false.
		/// </summary>
		public static readonly BindableProperty CanChatProperty = BindableProperty.Create("CanChat", typeof(bool), typeof(ChatPage), false, BindingMode.TwoWay);

		public HermesClient HermesClient { get; private set; }

		public AccountConnector AccountConnector { get; private set; }

		public bool IsAuthenticated {
			get {
				return GetValue<bool>(IsAuthenticatedProperty);
			}
			set {
				SetValue(IsAuthenticatedProperty, value);
			}
		}

		public bool IsChatHistoryReplayed {
			get {
				return GetValue<bool>(IsChatHistoryReplayedProperty);
			}
			set {
				SetValue(IsChatHistoryReplayedProperty, value);
			}
		}

		public bool CanChat {
			get {
				return GetValue<bool>(CanChatProperty);
			}
			set {
				SetValue(CanChatProperty, value);
			}
		}

		/// <summary>
		/// Separates the first Init call, which sets up the account and picks the mode, from later
		/// calls, which only refresh history, the feed and pending queries.
		/// </summary>
		private bool Initialized;

		/// <summary>
		/// Set by InitChatView when the restored history is empty. Together with the guest provider
		/// it makes StartChatSession run the tutorial from the start.
		/// </summary>
		private bool HasNoChatHistory;

		/// <summary>
		/// True when there is no history or the newest restored row is not from today.
		/// StartChatSession greets the user once and then clears it.
		/// </summary>
		private bool IsFreshChatSession;

		/// <summary>
		/// Marks that the next OnLanguageChange comes from the server's stored language, so it is
		/// not sent back with SetLanguage. It is reset after every language change.
		/// </summary>
		private bool NextLanguageChangeFromUserAccount;

		/// <summary>
		/// Null when no tutorial is running in memory. Progress across restarts is kept only in
		/// Settings.CurrentScenarioStep.
		/// </summary>
		private TutorialScenario CurrentScenario;

		/// <summary>
		/// Index of the step being shown. ContinueScenario increments it before reading, so -1
		/// means the step before the first one.
		/// </summary>
		private int CurrentScenarioStep;

		/// <summary>
		/// Kept in a field so the one-shot handler built in AskToSwitchToKorean can unsubscribe
		/// itself.
		/// </summary>
		private HermesClient.SetLanguageSuccessHandler LanguageChangePendingActionHandler;

		/// <summary>
		/// A chat action deferred while the newsfeed is shown. It runs once and is cleared in
		/// StartChatSession or when switching back to chat after history has been replayed.
		/// </summary>
		private Action PendingChatAction;

		/// <summary>
		/// The most recent article preview. The "good", "bad" and "more" chat intents act on it.
		/// </summary>
		private ArticleItem LastDisplayedArticleItem;

		private ArticlePage articlePage;

		/// <summary>
		/// Created lazily on first use. GoToArticlePage replaces it when SafePushAsync has to build
		/// a fresh page.
		/// </summary>
		private ArticlePage ArticlePage {
			get {
				if (articlePage == null) {
					articlePage = new ArticlePage();
				}
				return articlePage;
			}
			set {
				articlePage = value;
			}
		}

		/// <summary>
		/// Number of fake bot panels shown while chat history is loading.
		/// </summary>
		private const int PlaceholderCount = 4;

		/// <summary>
		/// Name under which the mode-switch animation is committed.
		/// </summary>
		private const string ModeSwitchAnimationTag = "ModeSwitchAnimationTag";

		/// <summary>
		/// Topic and first article from the most recent suggestion-based training. A dislike of
		/// that exact article triggers the delete-topic prompt in OnArticleRating.
		/// </summary>
		private string LastTrainAutoTopic;

		private string LastTrainAutoTopicArticleUrl;

		public Highlighter Highlighter { get; private set; }

		/// <summary>
		/// With backgroundMode true the page is built and wired but Init is not started, so the
		/// caller must call Init later to set up the account and mode.
		/// </summary>
		public ChatPage(bool backgroundMode) {
			InitializeComponent();
			// Runs before the client exists. CurrentScenario is still null, so this only sets the
			// title and pushes the current language into the child views.
			ApplyLanguage(null, null);
			Highlighter = new Highlighter(AbsoluteContainer);
			HermesClient = new HermesClient(HConstants.HermesServerAddress);
			// Each async handler is started fire-and-forget with Forget, so callbacks never wait
			// for the chat output they produce.
			HermesClient.GetArticlesSuccess += delegate (HermesArticle[] articles) {
				OnReadResult(articles).Forget();
			};
			HermesClient.TrainByInterestSuccess += delegate (string interest, string manualTopic, bool isSuggestion, HermesTrainResponse response) {
				OnTrainByInterestSuccess(interest, manualTopic, isSuggestion, response).Forget();
			};
			HermesClient.ChatSuccess += delegate (HermesChatResponse response) {
				OnChatResponse(response).Forget();
			};
			HermesClient.GetPendingQuerySuccess += OnPendingQuery;
			HermesClient.GetSimilarArticleSuccess += delegate (HermesArticle article) {
				OnGetSimilarArticleSuccess(article).Forget();
			};
			HermesClient.RateArticleSuccess += delegate (string url, bool isPositive) {
				OnArticleRating(url, isPositive).Forget();
			};
			HermesClient.DeleteTopicSuccess += OnTopicDeleted;
			// Two handlers are registered. OnFirstAuthentication removes itself after its first
			// call, while OnAuthentication runs on every authentication.
			HermesClient.Authenticated += OnFirstAuthentication;
			HermesClient.Authenticated += OnAuthentication;
			HermesClient.AuthenticationFailed += delegate {
				IsAuthenticated = false;
			};
			HermesClient.GetLanguageSuccess += OnGetLanguageSuccess;
			AccountConnector = new AccountConnector(HermesClient) {
				LoginViewPlaceHolder = LoginViewPlaceHolder
			};
			NavigationPage.SetHasNavigationBar(this, false);
			NavigationBar.HermesClient = HermesClient;
			NavigationBar.AccountConnector = AccountConnector;
			// Navigation requests go through SafePushAsync, so a page still attached after a quick
			// push and pop is rebuilt instead of pushed again.
			NavigationBar.Navigating += SafePushAsync<HermesPage>;
			// A manual account connection reloads the server-side language and ends any running
			// tutorial.
			NavigationBar.ManuallyConnected += delegate {
				HermesClient.GetLanguage().Forget();
				FinishScenario();
			};
			ChatView.HermesClient = HermesClient;
			ChatView.ArticleClicked += OpenArticle;
			ChatView.SimilarArticleRequested += GetSimilarArticle;
			ChatView.ArticleLoaded += NavigationBar.RegisterLoadedArticleItem;
			NewsfeedView.SetHermesClient(HermesClient);
			NewsfeedView.ArticleClicked += OpenArticle;
			// Tapping the overlay dismisses the topic suggestion panel.
			OverlayPanel.AddTapHandler(delegate {
				HideInputSuggestions().Forget();
			});
			ChatInputPanel inputPanel = ControlPanel.GetInputPanel();
			inputPanel.InputUnfocused += HideTextInput;
			inputPanel.TextInputCompleted += OnTextInputCompleted;
			SuggestionsPanel.SuggestionSelected += OnInputSuggestionSelected;
			ControlPanel.GetShowNewsfeedButton().ClickedCustom += delegate {
				EnableFeedMode(true, true).Forget();
			};
			ControlPanel.GetShowBotButton().ClickedCustom += delegate {
				EnableFeedMode(false, true).Forget();
			};
			ControlPanel.GetSuggestionButton().ClickedCustom += delegate {
				ToggleInputSuggestions();
			};
			ControlPanel.GetChatButton().ClickedCustom += delegate {
				ShowTextInput().Forget();
			};
			// The child views use this page as their binding context, so their bindings resolve
			// against its bindable properties.
			NavigationBar.BindingContext = this;
			ChatView.BindingContext = this;
			NewsfeedView.BindingContext = this;
			ControlPanel.BindingContext = this;
			// The placeholder panels are built asynchronously now and are only shown or hidden
			// later by ShowChatPlaceholders and HideChatPlaceholders.
			CreateChatPlaceholders().Forget();
			Setup();
			if (!backgroundMode) {
                Init().Forget();
            }
        }

		public override void Setup() {
            Log.Debug(Tag, "Setup");
            base.Setup();
			NavigationBar.Setup();
		}

		/// <summary>
		/// Tears down in the reverse order of Setup: the navigation bar first, then the base page.
		/// </summary>
		public override void Clean() {
            Log.Debug(Tag, "Clean");
            NavigationBar.Clean();
			base.Clean();
		}

        /// <summary>
        /// Assigns the login placeholder again on each appearance. The settings subscription made
        /// here is balanced by the unsubscribe in OnDisappearing.
        /// </summary>
        protected override void OnAppearing() {
            base.OnAppearing();
            if (AccountConnector != null) {
                AccountConnector.LoginViewPlaceHolder = LoginViewPlaceHolder;
            }
            Settings.Changed += OnSettingsChangedForAppRatingRequest;
            // In newsfeed mode the feed is refreshed. In chat mode the store-rating prompt is
            // evaluated instead.
            if (Settings.IsHomeViewNewsfeed) {
                NewsfeedView.Init().Forget();
            } else {
                CheckAndRequestStoreFeedback().Forget();
            }
        }

        protected override void OnDisappearing() {
            base.OnDisappearing();
            HideInputSuggestions().Forget();
            Settings.Changed -= OnSettingsChangedForAppRatingRequest;
        }

		/// <summary>
		/// Later calls await new history before touching the feed or pending queries. The first
		/// call selects the starting mode without animation.
		/// </summary>
		public async Task Init() {
			if (Initialized) {
				Log.Debug(Tag, "Init again");
				await CheckNewHistory();
				if (Settings.IsHomeViewNewsfeed) {
					NewsfeedView.Init().Forget();
				}
				CheckPendingQuery();
            } else {
                Log.Debug(Tag, "Init for the first time");
                Initialized = true;
                AccountConnector.InitAccount();
                // A saved tutorial step forces chat mode, because ContinueScenario runs the
                // tutorial inside the chat view.
                if (Settings.CurrentScenarioStep > -1) {
                    Settings.IsHomeViewNewsfeed = false;
                }
                // A pending notification query also forces chat mode, so the query can be shown in
                // chat at once.
                EnableFeedMode(Settings.IsHomeViewNewsfeed && string.IsNullOrEmpty(Settings.NotificationPendingQuery), false).Forget();
            }
        }

		/// <summary>
		/// Once StackContainer has a real measured size and still has layout flags, its bounds are
		/// frozen at that absolute size. Because the flags are then set to None, later allocations
		/// skip this branch.
		/// </summary>
		protected override void OnSizeAllocated(double width, double height) {
			base.OnSizeAllocated(width, height);
			if (AbsoluteLayout.GetLayoutFlags(StackContainer) != 0 && StackContainer.Width > 0.0 && StackContainer.Height > 0.0) {
				Log.Debug(Tag, "OnSizeAllocated set StackContainer bounds");
				AbsoluteLayout.SetLayoutBounds(StackContainer, new Rectangle(0.0, 0.0, StackContainer.Width, StackContainer.Height));
				AbsoluteLayout.SetLayoutFlags(StackContainer, AbsoluteLayoutFlags.None);
			}
		}

		/// <summary>
		/// Placeholders stay visible while the database tables are prepared and the chat view
		/// restores rows up to the current maximum id.
		/// </summary>
		private async Task InitChatView() {
			ShowChatPlaceholders();
			HistoryDatabase db = HistoryDatabase.Instance;
			await db.InitTables();
			int lastId = await db.GetChatHistoryMaxId();
			List<ChatHistoryRow> reverseHistory = await ChatView.RestoreHistory(lastId);
			// Only the first row of the returned list is tested. For example, if it is from
			// yesterday, a separator dated now is added and the session counts as fresh.
			bool previousSessionIsTooOld = reverseHistory.Any() && !reverseHistory.First().IsToday();
			if (previousSessionIsTooOld) {
				ChatView.AddSessionSeparator(DateTime.Now, false);
			}
			await ChatView.ScrollToBottom();
			HasNoChatHistory = reverseHistory.Count == 0;
			IsFreshChatSession = (HasNoChatHistory || previousSessionIsTooOld);
			// Setting this fires UpdateCanChat, so StartChatSession just below sees CanChat true
			// if authentication has already finished.
			IsChatHistoryReplayed = true;
			Settings.HasUnviewedNotificationArticle = false;
			StartChatSession().Forget();
			// The placeholders fade out one second after the session start is triggered, not after
			// it completes.
			await Task.Delay(1000);
			HideChatPlaceholders();
		}

        /// <summary>
        /// Runs its work on the main thread. The server language is fetched unless a tutorial is
        /// running and has not yet reached TutorialScenario.SwitchLanguageStep.
        /// </summary>
        private void OnAuthentication(string provider, string externalToken, string authToken) {
            Log.Debug(Tag, "OnAuthentication");
            Device.BeginInvokeOnMainThread(delegate {
                IsAuthenticated = true;
                if (CurrentScenario == null || CurrentScenarioStep >= TutorialScenario.SwitchLanguageStep) {
                    HermesClient.GetLanguage().Forget();
                }
            });
        }

        /// <summary>
        /// Unsubscribes itself so this runs only for the first authentication. In chat mode it
        /// tries StartChatSession, which does nothing until history has also been replayed.
        /// </summary>
        private void OnFirstAuthentication(string provider, string externalToken, string authToken) {
            Log.Debug(Tag, "OnFirstAuthentication");
            HermesClient.Authenticated -= OnFirstAuthentication;
            Device.BeginInvokeOnMainThread(delegate {
                IsAuthenticated = true;
                if (!Settings.IsHomeViewNewsfeed) {
                    StartChatSession().Forget();
                } else {
                    ControlPanel.HideAuthenticationProgress();
                    CheckPendingQuery();
                }
            });
        }

		/// <summary>
		/// Shared callback for both inputs of CanChat. For example, IsAuthenticated true with
		/// IsChatHistoryReplayed false gives CanChat false.
		/// </summary>
		private static void UpdateCanChat(BindableObject bindable, object oldValue, object newValue) {
			ChatPage chatPage = bindable as ChatPage;
			chatPage.CanChat = (chatPage.IsAuthenticated && chatPage.IsChatHistoryReplayed);
		}

		/// <summary>
		/// Called both after history replay and after the first authentication. Only the call made
		/// once both are done gets past the CanChat guard.
		/// </summary>
		private async Task StartChatSession() {
			if (!CanChat) {
				return;
			}
			Log.Debug(Tag, "StartChatSession");
			ControlPanel.HideAuthenticationProgress();
			// When a tutorial is saved, a notification query takes precedence and the tutorial
			// resumes only when there is none.
			if (Settings.CurrentScenarioStep > -1) {
				if (!CheckPendingQueryNotification()) {
					ResumeTutorialScenario().Forget();
				}
			} else if (HasNoChatHistory && Settings.ExternalTokenProvider == HConstants.GuestProvider) {
				Settings.CurrentScenarioStep = -1;
				ResumeTutorialScenario().Forget();
			} else {
				if (IsFreshChatSession) {
					await ChatView.AddBotSpeech(AppResources.NewSessionHi);
				}
				// A deferred action replaces the pending-query check for this session start and is
				// cleared after it runs.
				if (PendingChatAction == null) {
					CheckPendingQuery();
				} else {
					PendingChatAction();
					PendingChatAction = null;
				}
			}
			IsFreshChatSession = false;
		}

		public async Task CheckNewHistory() {
			await ChatView.CheckNewHistory();
		}

		/// <summary>
		/// Called at the end of each conversational flow. It continues an in-memory tutorial after
		/// a delay, or rebuilds one from the saved step if only the setting remains.
		/// </summary>
		private async Task OnFlowFinished() {
            if (CurrentScenario != null) {
                await Task.Delay(HConstants.TutorialResumePostFlowDelayMillis);
                ContinueScenario().Forget();
            } else if (Settings.CurrentScenarioStep > -1) {
                await Task.Delay(HConstants.TutorialResumePostFlowDelayMillis);
                ResumeTutorialScenario().Forget();
            }
		}

		/// <summary>
		/// The page draws its own NavigationBar view. PushAsync uses this false value to decide
		/// whether to show a fake bar.
		/// </summary>
		public override bool HasNavigationBar() {
			return false;
		}

		/// <summary>
		/// Falls back to lazyInit when the page is null or still attached to a parent. It returns
		/// the page actually pushed so the caller can cache it, and the push itself is not awaited.
		/// </summary>
		private T SafePushAsync<T>(T page, Func<T> lazyInit) where T : HermesPage {
			if (page == null || page.Parent != null) {
				Log.Warn(Tag, $"Page is null or already has a parent remaining from a quick push/pop, with page={page}");
				page = lazyInit();
			}
			PushAsync(page).Forget();
			return page;
		}

		/// <summary>
		/// On Android only, pushing a page that has a navigation bar from this page shows a fake
		/// bar during the push and hides it after the push completes. Push exceptions are logged
		/// and not rethrown.
		/// </summary>
		private async Task PushAsync<T>(T page) where T : HermesPage {
			bool needsFakeNavBar = (Device.RuntimePlatform == Device.Android
					&& !HasNavigationBar()
					&& page.HasNavigationBar());
			if (needsFakeNavBar) {
				page.ShowFakeNavBar(true);
			}
			try {
				await Navigation.PushAsync(page);
				if (needsFakeNavBar) {
					page.ShowFakeNavBar(false);
				}
			} catch (Exception ex) {
				Log.Warn(Tag, $"failed to push page, ex={ex}");
			}
		}

		/// <summary>
		/// The user setting decides between the external browser and the in-app ArticlePage.
		/// </summary>
		private void OpenArticle(ArticleItem item) {
			Log.Debug(Tag, $"OpenArticle item={item}");
			if (Settings.UseExternalBrowser) {
				item.OpenInBrowser();
			} else {
				GoToArticlePage(item);
			}
		}

		/// <summary>
		/// The article is set on the cached page before the push. If SafePushAsync replaces that
		/// page, InitArticlePage copies the item across.
		/// </summary>
		private void GoToArticlePage(ArticleItem item) {
			ArticlePage.SetArticle(item);
			ArticlePage = SafePushAsync(ArticlePage, InitArticlePage);
		}

		/// <summary>
		/// Reads the backing field instead of the property, because the getter would create a new
		/// page instead of returning the previous one.
		/// </summary>
		private ArticlePage InitArticlePage() {
			ArticlePage page = new ArticlePage();
			if (articlePage != null) {
				page.SetArticle(articlePage.Item);
			}
			return page;
		}

		public HermesChatView GetChatView() {
			return ChatView;
		}

		public TopicSuggestionPanel GetSuggestionsPanel() {
			return SuggestionsPanel;
		}

		public ChatControlPanel GetControlPanel() {
			return ControlPanel;
		}

		/// <summary>
		/// Looks up the resource key "Topic_" plus the topic in the current culture and falls back
		/// to the raw topic. For example, "sports" becomes the "Topic_sports" string or stays
		/// "sports".
		/// </summary>
		public static string GetTopicForDisplay(string topic) {
			return AppResources.ResourceManager.GetString("Topic_" + topic, AppResources.Culture) ?? topic;
		}

        /// <summary>
        /// Changes that did not come from the server account are sent to the server. The flag is
        /// consumed by exactly one change.
        /// </summary>
        protected override void OnLanguageChange(string oldValue, string newValue) {
            Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}");
            if (!NextLanguageChangeFromUserAccount) {
                OnLanguageChangeFromUserAction();
            }
            NextLanguageChangeFromUserAccount = false;
            ApplyLanguage(oldValue, newValue);
        }

		private void OnLanguageChangeFromUserAction() {
			HermesClient.SetLanguage(Settings.Language).Forget();
		}

		/// <summary>
		/// Besides updating the title and child views, it retranslates a running tutorial in place.
		/// A fresh TutorialScenario supplies texts in the new language, and the existing step
		/// objects and their actions are kept.
		/// </summary>
		private void ApplyLanguage(string oldValue = null, string newValue = null) {
			Title = (Settings.IsHomeViewNewsfeed ? AppResources.NewsfeedPageTitle : AppResources.ChatPageTitle);
			NavigationBar.OnLanguageChange(oldValue, newValue);
			SuggestionsPanel.OnLanguageChange();
			ChatView.OnLanguageChange();
			NewsfeedView.OnLanguageChange(oldValue, newValue).Forget();
			if (CurrentScenario != null) {
                Log.Debug(Tag, "ApplyLanguage translate scenario");
				// Steps and options are matched by index, so both scenarios must list the same
				// steps and options in the same order. Action steps are not touched.
				ScenarioItem[] translatedItems = new TutorialScenario(this).Steps.ToArray();
				for (int i = 0; i < translatedItems.Length; i++) {
					ScenarioItem item = CurrentScenario.Steps[i];
					ScenarioItem translatedItem = translatedItems[i];
					switch (item.Type) {
						case ScenarioItemType.UserOptions:
							for (int k = 0; k < translatedItem.Options.Length; k++) {
								item.Options[k].Text = translatedItem.Options[k].Text;
							}
							break;
						case ScenarioItemType.BotSpeech:
						case ScenarioItemType.UserSpeech:
							item.Text = translatedItem.Text;
							break;
					}
				}
			}
		}

        /// <summary>
        /// Acts only when the server language differs from the local one. When they match, no
        /// change event fires and the flag stays false.
        /// </summary>
        private void OnGetLanguageSuccess(string languageCode) {
            Log.Debug(Tag, $"OnGetLanguageSuccess with languageCode={languageCode}");
            if (Settings.Language != languageCode) {
                NextLanguageChangeFromUserAccount = true;
                Settings.Language = languageCode;
            }
        }

        /// <summary>
        /// The Yes option installs a one-shot SetLanguageSuccess handler and then changes the
        /// language, which OnLanguageChange sends to the server. After the server confirms, the
        /// handler removes itself and runs pendingAction. The No option has no action here, so this
        /// method does not send the query.
        /// </summary>
        private async Task AskToSwitchToKorean(Action pendingAction) {
            await ChatView.AddBotSpeech(AppResources.KoreanLanguageSwitchProposal);
            await ChatView.AddOptions(new OptionEntry {
                Text = AppResources.KoreanLanguageSwitchProposalReplyYes,
                Action = delegate {
                    LanguageChangePendingActionHandler = delegate (string languageCode) {
                        Log.Debug(Tag, $"AskToSwitchToKorean execute pending action after language changed to languageCode={languageCode}");
                        HermesClient.SetLanguageSuccess -= LanguageChangePendingActionHandler;
                        LanguageChangePendingActionHandler = null;
                        pendingAction();
                    };
                    HermesClient.SetLanguageSuccess += LanguageChangePendingActionHandler;
                    Settings.Language = HConstants.LanguageKorean;
                }
            }, new OptionEntry {
                Text = AppResources.KoreanLanguageSwitchProposalReplyNo
            });
        }

		/// <summary>
		/// Scroll positions are captured before anything changes so OnEnableFeedModeFinished can
		/// restore them. The mode is saved to settings, and the suggestion and chat buttons stay
		/// disabled in feed mode or during a tutorial.
		/// </summary>
		private async Task EnableFeedMode(bool enabled, bool animated) {
			Log.Debug(Tag, $"EnableFeedMode with enabled={enabled}");
			ChatView.MonitorTopScroll = false;
			await HideInputSuggestions();
			double chatViewScrollY = ChatView.ScrollY;
			double newsfeedViewScrollY = NewsfeedView.GetScrollView().ScrollY;
			Settings.IsHomeViewNewsfeed = enabled;
			ControlPanel.IsFeedModeEnabled = enabled;
			bool isInTutorial = (Settings.CurrentScenarioStep > -1);
            ControlPanel.IsSuggestionButtonEnabled = !enabled && !isInTutorial;
            ControlPanel.IsChatButtonEnabled = !enabled && !isInTutorial;
			// When enabling the feed on platforms other than Android, the feed starts at scale 0.
			// It is made visible now so it can be animated, and its opacity is forced to 1 on
			// platforms other than iOS.
			NewsfeedView.Scale = (Device.RuntimePlatform == Device.Android || !enabled) ? 1 : 0;
			NewsfeedView.IsVisible = true;
			if (Device.RuntimePlatform != Device.iOS) {
				NewsfeedView.Opacity = 1.0;
			}
			if (enabled) {
				NewsfeedView.Init().Forget();
            } else {
                ControlPanel.HasChatWarning = false;
                // Switching to chat before history has been replayed shows placeholders. The
                // finishing step then starts InitChatView.
                if (!IsChatHistoryReplayed) {
                    ShowChatPlaceholders();
                }
            }
            if (animated) {
				View hidingView;
				View showingView;
                this.CancelAnimations();
				if (enabled) {
					showingView = NewsfeedView;
					hidingView = ChatViewContainer;
				} else {
					hidingView = NewsfeedView;
					showingView = ChatViewContainer;
				}
				INativeViewHelper nativeViewHelper = DependencyService.Get<INativeViewHelper>();
				nativeViewHelper.ScaleXY(hidingView, 1.0, 1.0);
				nativeViewHelper.ScaleXY(showingView, 0.0, 1.0);
				// A 400 ms animation with 16 ms frames: the first half shrinks the hiding view
				// horizontally from 1 to 0, and the second half grows the showing view from 0 to
				// 1.
				Animation animation = new Animation();
				animation.Add(0.0, 0.5, new Animation(delegate (double d) {
					nativeViewHelper.ScaleXY(hidingView, d, 1.0);
				}, 1.0, 0.0, Easing.CubicIn));
				animation.Add(0.5, 1.0, new Animation(delegate (double d) {
					nativeViewHelper.ScaleXY(showingView, d, 1.0);
				}, 0.0, 1.0, Easing.CubicOut));
				animation.Commit(this, ModeSwitchAnimationTag, 16u, 400u, null, delegate (double d, bool canceled) {
					// A cancelled animation skips the finishing step, leaving the final state to
					// whichever switch completes.
					if (!canceled) {
						OnEnableFeedModeFinished(enabled, chatViewScrollY, newsfeedViewScrollY);
					}
				});
			} else {
				OnEnableFeedModeFinished(enabled, chatViewScrollY, newsfeedViewScrollY);
			}
		}

		/// <summary>
		/// Sets the final state of both views. iOS toggles visibility, while other platforms use
		/// opacity plus InputTransparent so a hidden feed does not receive touches.
		/// </summary>
		private void OnEnableFeedModeFinished(bool enabled, double chatViewScrollY, double newsfeedViewScrollY) {
			Log.Debug(Tag, $"OnEnableFeedModeFinished with enabled={enabled}");
			NewsfeedView.Scale = 1.0;
			if (Device.RuntimePlatform == Device.iOS) {
				NewsfeedView.IsVisible = enabled;
			} else {
				NewsfeedView.Opacity = (enabled ? 1 : 0);
				NewsfeedView.InputTransparent = !enabled;
			}
			INativeViewHelper nativeViewHelper = DependencyService.Get<INativeViewHelper>();
			nativeViewHelper.ScaleXY(ChatViewContainer, 1.0, 1.0);
			nativeViewHelper.ScaleXY(NewsfeedView, (enabled ? 1 : 0), 1.0);
			NewsfeedView.GetScrollView().ScrollToAsync(0.0, newsfeedViewScrollY, false);
			ChatView.ScrollToAsync(0.0, chatViewScrollY, false);
			ChatView.MonitorTopScroll = true;
			// On the first switch to chat, history is loaded. After that, a deferred action runs
			// once and is cleared.
			if (!enabled) {
				if (!IsChatHistoryReplayed) {
					InitChatView().Forget();
				} else if (PendingChatAction != null) {
					PendingChatAction();
					PendingChatAction = null;
				}
			}
		}

		/// <summary>
		/// Each placeholder panel holds an empty article preview and two empty speeches, styled as
		/// a placeholder and sized to the screen width minus the container's horizontal margins.
		/// </summary>
		private async Task CreateChatPlaceholders() {
			double availableWidth = ScreenArea.DisplayScreenWidth - PlaceholderContainer.Margin.HorizontalThickness;
			for (int i = 0; i < PlaceholderCount; i++) {
				HermesBotSpeechPanel panel = new HermesBotSpeechPanel(availableWidth);
				await panel.AddSpeech(new ArticleItem(), true);
				await panel.AddSpeech(string.Empty, true);
				await panel.AddSpeech(string.Empty, true);
				panel.SetPlaceholder();
				PlaceholderContainer.Children.Add(panel);
			}
		}

        private void ShowChatPlaceholders() {
            PlaceholderContainer.IsVisible = true;
            PlaceholderContainer.Opacity = 1.0;
        }

		/// <summary>
		/// Fades out only if visible, so repeated calls do not restart the fade.
		/// </summary>
		private void HideChatPlaceholders() {
			if (PlaceholderContainer.IsVisible) {
				PlaceholderContainer.FadeOut(Constants.MediumAnimationDurationMillis).Forget();
			}
		}

		/// <summary>
		/// Counts space-separated words longer than three characters. For example, "latest football
		/// transfer news today" has five such words and returns true, "the new car" has none and
		/// returns false, and null or empty returns false.
		/// </summary>
		private bool IsQueryTooLong(string query) {
			if (string.IsNullOrEmpty(query)) {
				return false;
			}
			return query.Split(' ').Count((string w) => w.Length > 3) >= 4;
		}

		/// <summary>
		/// False whenever no topic has been auto-trained, even if the URL matches the stored one.
		/// </summary>
		private bool IsLastAutoTrainedArticle(string url) {
			return !string.IsNullOrEmpty(LastTrainAutoTopic) && url == LastTrainAutoTopicArticleUrl;
		}

		/// <summary>
		/// Reacts only to a dislike of the first article of the most recently auto-trained topic,
		/// and only when no options are already waiting.
		/// </summary>
		private async Task OnArticleRating(string url, bool isPositive) {
			Log.Debug(Tag, $"OnArticleRating with url={url}, isPositive={isPositive}");
			if (!isPositive && IsLastAutoTrainedArticle(url) && !ChatView.WaitingForUserOptionSelection) {
				Log.Debug(Tag, $"OnArticleRating user disliked first article={LastTrainAutoTopicArticleUrl} for newly trained topic={LastTrainAutoTopic}");
				await ChatView.AddBotSpeech(string.Format(AppResources.TrainAutoTopicDislike, GetTopicForDisplay(LastTrainAutoTopic)), false);
				await ChatView.AddOptions(new OptionEntry {
					Text = AppResources.TrainAutoTopicDislikeReplyDeleteTopic,
					Action = delegate {
						HermesClient.DeleteTopic(LastTrainAutoTopic).Forget();
						ChatView.AddBotSpeech(AppResources.TrainAutoTopicDislikeNotInterested).Forget();
						OnFlowFinished().Forget();
					}
				}, new OptionEntry {
					Text = AppResources.TrainAutoTopicDislikeReplyRead,
					Action = delegate {
						HermesClient.GetArticles(1, LastTrainAutoTopic).Forget();
					}
				});
			}
		}

		private void OnTopicDeleted(string topic) {
			NewsfeedView.OnTopicDeleted(topic);
		}

		/// <summary>
		/// The cleaned article is stored as LastDisplayedArticleItem before it is displayed. The
		/// view is registered with the server after the preview is posted, and the returned view is
		/// the posted speech.
		/// </summary>
		public async Task<View> AddArticlePreview(HermesArticle article) {
			LastDisplayedArticleItem = new ArticleItem {
				HermesClient = HermesClient,
				Article = article.CleanUp()
			};
			View view = await ChatView.AddBotSpeech(LastDisplayedArticleItem);
			HermesClient.RegisterArticleView(LastDisplayedArticleItem.Article.url).Forget();
            return view;
		}

		/// <summary>
		/// Cancels any open options and echoes the request as user speech. The result arrives in
		/// OnGetSimilarArticleSuccess.
		/// </summary>
		private void GetSimilarArticle(ArticleItem item) {
			if (ChatView.WaitingForUserOptionSelection) {
				ChatView.CancelUserAction();
			}
			ChatView.AddUserSpeech(AppResources.SimilarArticleRequest);
			HermesClient.GetSimilarArticle(item.Article.url).Forget();
		}

		/// <summary>
		/// A null article means the server found no similar article. Either way the flow then ends.
		/// </summary>
		private async Task OnGetSimilarArticleSuccess(HermesArticle article) {
			if (article != null) {
				await AddArticlePreview(article);
			} else {
				await ChatView.AddBotSpeech(AppResources.SimilarArticleNoResult);
			}
			OnFlowFinished().Forget();
		}

		/// <summary>
		/// With more than one topic the user picks one, and each option sends the original query
		/// again limited to that topic. The extra "none" option only ends the flow.
		/// </summary>
		private async Task OnSearchResult(HermesTrainResponse response) {
			if (response.topics.Length > 1) {
				await ChatView.AddBotSpeech(AppResources.TrainAmbiguity);
				IEnumerable<OptionEntry> options;
				options = response.topics.Select(delegate (string t) {
					string topic = GetTopicForDisplay(t);
					return new OptionEntry {
						Text = topic,
						Action = delegate {
							HermesClient.Chat(response.query, t).Forget();
						}
					};
				}).Append(new OptionEntry {
					Text = AppResources.NoSuggestedTopic,
					Action = async delegate {
						if (CurrentScenario == null) {
							await ChatView.AddBotSpeech(AppResources.NegativeReplyAcknowledgement);
						}
						OnFlowFinished().Forget();
					}
				});
				await ChatView.AddOptions(options.ToArray());
			} else if (CurrentScenario == null || !CurrentScenario.CanHandleArticleDisplay) {
                if (response.article != null) {
                    await ChatView.AddBotSpeech(AppResources.SearchResult);
                    await AddArticlePreview(response.article);
                    if (response.newTopic) {
                        await ChatView.AddBotSpeech(AppResources.ChatAddInterestProposal);
						ChatView.AddOptions(new OptionEntry {
							Text = AppResources.ChatReplyAgree,
							Action = delegate {
                                // The like is toggled only when the article is not already liked.
                                if (LastDisplayedArticleItem != null && !LastDisplayedArticleItem.IsLiked) {
                                    LastDisplayedArticleItem.ToggleLike();
                                }
								OnFlowFinished().Forget();
							}
						}, new OptionEntry {
							Text = AppResources.ChatReplyNotNow,
							Action = delegate {
								ChatView.AddBotSpeech(AppResources.NegativeReplyAcknowledgement).Forget();
								OnFlowFinished().Forget();
							}
						}).Forget();
                    } else {
                        OnFlowFinished().Forget();
                    }
                } else {
                    await ChatView.AddBotSpeech(IsQueryTooLong(response.query) ? AppResources.NoResultTooManyWords : AppResources.TrainNoResult);
                    OnFlowFinished().Forget();
                }
            }
		}

		/// <summary>
		/// Returns immediately while a tutorial handles article display. A suggestion with an
		/// article records the first topic and that article for OnArticleRating, so topics must be
		/// non-empty whenever an article is present.
		/// </summary>
		private async Task OnTrainByInterestSuccess(string interest, string manualTopic, bool isSuggestion, HermesTrainResponse response) {
			if (CurrentScenario != null && CurrentScenario.CanHandleArticleDisplay) {
				return;
			}
			Log.Debug(Tag, $"OnTrainByInterestSuccess with interest={interest}, manualTopic={manualTopic}, isSuggestion={isSuggestion}, response={response}");
			if (isSuggestion) {
				if (response.article != null) {
					LastTrainAutoTopic = response.topics[0];
					LastTrainAutoTopicArticleUrl = response.article.url;
					await ChatView.AddBotSpeech(AppResources.TrainResult);
                    await AddArticlePreview(response.article);
				} else {
					await ChatView.AddBotSpeech(IsQueryTooLong(response.query) ? AppResources.NoResultTooManyWords : AppResources.TrainNoResult);
				}
			} else {
				await ChatView.AddBotSpeech(AppResources.PositiveReplyAcknowledgement);
			}
			OnFlowFinished().Forget();
		}

		/// <summary>
		/// Shows only the first article. A null or empty array gets an explanation, and this
		/// handler does not call OnFlowFinished.
		/// </summary>
		private async Task OnReadResult(HermesArticle[] articles) {
			if (articles != null && articles.Length != 0) {
				await AddArticlePreview(articles[0]);
			} else {
				await ChatView.AddBotSpeech(AppResources.NoTopicExplanation);
			}
		}

        /// <summary>
        /// Only changes to the article-like count can trigger the rating prompt.
        /// </summary>
        private void OnSettingsChangedForAppRatingRequest(string key, object oldValue, object newValue) {
            if (key == Settings.ArticleLikeCountKey) {
                CheckAndRequestStoreFeedback().Forget();
            }
        }

        private async Task CheckAndRequestStoreFeedback() {
            // Every gate must pass: authenticated, no tutorial, enough days since first launch and
            // since the last request, enough likes, and no open options. TotalDays is fractional,
            // so 2.5 days counts as 2.5.
            if (!IsAuthenticated || CurrentScenario != null
                    || (DateTime.Now - Settings.FirstAppLaunchTime).TotalDays < HConstants.StoreFeedbackRequestMinDaysAfterFirstLaunch
                    || (DateTime.Now - Settings.LastStoreFeedbackRequestTime).TotalDays < HConstants.StoreFeedbackRequestIntervalInDays
                    || Settings.ArticleLikeCount < HConstants.StoreFeedbackRequestMinArticleLikeCount || ChatView.WaitingForUserOptionSelection) {
                return;
            }
            // The time is recorded before the prompt, so an ignored prompt still waits a full
            // interval before it can appear again.
            Settings.LastStoreFeedbackRequestTime = DateTime.Now;
            await ChatView.AddBotSpeech(AppResources.ChatSendFeedbackProposal);
            List<OptionEntry> options = new List<OptionEntry> {
                new OptionEntry {
                    Text = AppResources.ChatReplyAgree,
                    Action = delegate {
                        RequestStoreFeedback().Forget();
                    }
                }, new OptionEntry {
                    Text = AppResources.ChatReplyNotNow,
                    Action = delegate {
                        OnRequestFeedbackReplyNo().Forget();
                    }
                }
            };
            ChatView.AddOptions(options.ToArray()).Forget();
        }

        private async Task OnRequestFeedbackReplyNo() {
            await ChatView.AddBotSpeech(AppResources.ChatSendFeedbackProposalReplyNoConfirmation);
        }

        /// <summary>
        /// Android opens the store directly. iOS shows a confirmation, requests an in-app review
        /// and then offers the store. Other platforms do nothing.
        /// </summary>
        private async Task RequestStoreFeedback() {
            Log.Debug(Tag, "RequestStoreFeedback");
            switch (Device.RuntimePlatform) {
                case Device.Android:
                    RequestStoreFeedbackOnAndroid();
                    break;
                case Device.iOS:
                    await RequestStoreFeedbackOnIOS();
                    break;
            }
        }

        private void RequestStoreFeedbackOnAndroid() {
            DependencyService.Get<IStore>().OpenAppStore();
        }

        private async Task RequestStoreFeedbackOnIOS() {
            await ChatView.AddBotSpeech(AppResources.ChatSendFeedbackProposalStoreReplyYesConfirmation);
            DependencyService.Get<IStore>().RequestReview();
            OptionEntry gotoStore = new OptionEntry {
                Text = AppResources.ChatStoreFeedbackReplyGoToStore,
                Action = delegate {
                    DependencyService.Get<IStore>().OpenAppStore("YOUR_APP_STORE_ID");
                }
            };
            OptionEntry done = new OptionEntry {
                Text = AppResources.ChatStoreFeedbackReplyDone,
                Action = delegate {
                }
            };
            ChatView.AddOptions(gotoStore, done).Forget();
        }

        /// <summary>
        /// Awaited by callers that switch mode or open text input, so the fade-out finishes first.
        /// </summary>
        private async Task HideInputSuggestions() {
            if (SuggestionsPanelContainer.IsVisible) {
                ControlPanel.BackgroundColor = Color.Transparent;
                await SuggestionsPanelContainer.FadeOut(Constants.FastAnimationDurationMillis);
            }
        }

		/// <summary>
		/// Open options are cancelled, and a white background is set behind the panel before it
		/// fades in.
		/// </summary>
		private void ShowInputSuggestions() {
			if (ChatView.WaitingForUserOptionSelection) {
				ChatView.CancelUserAction();
			}
			ControlPanel.BackgroundColor = Color.White;
			SuggestionsPanelContainer.FadeIn(Constants.FastAnimationDurationMillis);
		}

		private void ToggleInputSuggestions() {
			if (SuggestionsPanelContainer.IsVisible) {
				HideInputSuggestions().Forget();
			} else {
				ShowInputSuggestions();
			}
        }

        /// <summary>
        /// Echoes the chosen query and trains by topic with isSuggestion true. The response reaches
        /// OnTrainByInterestSuccess, which records the auto-trained topic.
        /// </summary>
        private void OnInputSuggestionSelected(string topic, string query) {
            HideInputSuggestions().Forget();
            if (ChatView.WaitingForUserOptionSelection) {
                ChatView.CancelUserAction();
            }
            ChatView.AddUserSpeech(query);
            HermesClient.TrainByInterest(string.Empty, topic, true).Forget();
        }

		/// <summary>
		/// Top-scroll monitoring is off while the input collapses and the chat scrolls to the
		/// bottom. It is turned back on in a later main-thread pass.
		/// </summary>
		private void HideTextInput() {
			ChatView.MonitorTopScroll = false;
			ControlPanel.HideFreeInput();
			ChatView.ScrollToBottom().Forget();
			Device.BeginInvokeOnMainThread(delegate {
				ChatView.MonitorTopScroll = true;
			});
		}

		private async Task ShowTextInput() {
			if (ChatView.WaitingForUserOptionSelection) {
				ChatView.CancelUserAction();
			}
			ChatView.MonitorTopScroll = false;
			await HideInputSuggestions();
			ControlPanel.ShowTextInput();
			ChatView.ScrollToBottom().Forget();
			Device.BeginInvokeOnMainThread(delegate {
				ChatView.MonitorTopScroll = true;
			});
		}

		/// <summary>
		/// An empty submission just collapses the input. Korean text typed while another language
		/// is active first asks to switch language, and the captured query is sent after the
		/// switch.
		/// </summary>
		private void OnTextInputCompleted(string query) {
			if (string.IsNullOrEmpty(query)) {
				HideTextInput();
				return;
			}
			if (ChatView.WaitingForUserOptionSelection) {
				ChatView.CancelUserAction();
			}
			ChatView.AddUserSpeech(query);
            if (Settings.Language != HConstants.LanguageKorean && query.ContainsKorean()) {
                AskToSwitchToKorean(delegate {
                    HermesClient.Chat(query, null).Forget();
                }).Forget();
            } else {
                HermesClient.Chat(query, null).Forget();
            }
        }

		/// <summary>
		/// A stored notification query is handled first. Otherwise the server is asked at most once
		/// every 23 hours in UTC. For example, a last check at 10:00 yesterday and 08:00 now is 22
		/// hours apart, so it is skipped.
		/// </summary>
		private void CheckPendingQuery() {
			Log.Debug(Tag, "CheckPendingQuery");
			if (!CheckPendingQueryNotification()) {
				if (Settings.LastPendingQueryCheckTime.AddHours(23.0) < DateTime.UtcNow) {
					Settings.LastPendingQueryCheckTime = DateTime.UtcNow;
					HermesClient.GetPendingQuery().Forget();
				}
			}
		}

		/// <summary>
		/// Consumes the stored notification query: it is handled, cleared and reported as true so
		/// callers skip the server check or the tutorial resume.
		/// </summary>
		private bool CheckPendingQueryNotification() {
			if (string.IsNullOrEmpty(Settings.NotificationPendingQuery)) {
				return false;
			}
			OnPendingQuery(Settings.NotificationPendingQuery);
			Settings.NotificationPendingQuery = null;
			return true;
		}

		/// <summary>
		/// In newsfeed mode the query is deferred and a chat warning is shown, and a newer deferred
		/// query replaces an older one. In chat mode it is posted at once.
		/// </summary>
		private void OnPendingQuery(string query) {
			if (!string.IsNullOrEmpty(query)) {
				Log.Debug(Tag, $"OnPendingQuery with query={query}");
				if (Settings.IsHomeViewNewsfeed) {
                    ControlPanel.HasChatWarning = true;
                    PendingChatAction = delegate {
						Log.Debug(Tag, $"PendingChatAction AddPendingQueryChat with query={query}");
						AddPendingQueryChat(query).Forget();
					};
				} else {
					AddPendingQueryChat(query).Forget();
				}
			}
		}

		/// <summary>
		/// The query is introduced and then sent to the server, and its response comes back through
		/// OnChatResponse.
		/// </summary>
		private async Task AddPendingQueryChat(string query) {
			await ChatView.AddBotSpeech(string.Format(AppResources.PendingQueryTrainIntro, query));
			HermesClient.Chat(query, null).Forget();
		}

		/// <summary>
		/// Dispatches on the server's intent string. Unknown types post nothing and do not end the
		/// flow, and "search", "more" and "read" finish later through other callbacks.
		/// </summary>
		private async Task OnChatResponse(HermesChatResponse response) {
			Log.Debug(Tag, $"OnChatResponse with response={response}");
			switch (response.resultType) {
				case "anything":
					await HandleUnspecifiedArticleRequest();
					break;
				case "ask_name":
					await ChatView.AddBotSpeech(AppResources.ChatAskNameReply);
					OnFlowFinished().Forget();
					break;
				case "bad":
					await HandleDislike();
					break;
				case "bye":
					await ChatView.AddBotSpeech(AppResources.ChatByeReply);
					OnFlowFinished().Forget();
					break;
				case "good":
					await HandleLike();
					break;
				case "greetings":
					await ChatView.AddBotSpeech(AppResources.ChatGreetingsReply);
					OnFlowFinished().Forget();
					break;
				case "help":
					await ChatView.AddBotSpeech(AppResources.ChatHelpReply);
					OnFlowFinished().Forget();
					break;
				case "joke":
					await ChatView.AddBotSpeech(AppResources.ChatJokeReply);
					OnFlowFinished().Forget();
					break;
				case "love":
					await ChatView.AddBotSpeech(AppResources.ChatLoveReply);
					OnFlowFinished().Forget();
					break;
				case "more":
					HandleSimilarArticleRequest();
					break;
				case "neil":
					await ChatView.AddBotSpeech(AppResources.ChatNeilReply);
					OnFlowFinished().Forget();
					break;
				case "failed_search":
					await HandleComplaint();
					break;
				case "read":
					HandleNewArticleRequest();
					break;
				case "search":
					OnSearchResult(response.result).Forget();
					break;
				case "swear":
					await ChatView.AddBotSpeech(AppResources.ChatSwearReply);
					OnFlowFinished().Forget();
					break;
				case "weather":
					await HandleWeatherRequest();
					break;
			}
		}

		/// <summary>
		/// Picks a random suggestion for the current language, announces it and sends it as a chat
		/// query with its topic, so the answer returns through OnChatResponse. The suggestion list
		/// must be non-empty.
		/// </summary>
		private async Task HandleUnspecifiedArticleRequest() {
			await ChatView.AddBotSpeech(AppResources.ExplainQueryNotSpecific);
			TopicSuggestion[] suggestions = SuggestionUtils.GetSuggestionsForCurrentLanguage();
			TopicSuggestion suggestion = suggestions[Rnd.Next(suggestions.Length)];
			await ChatView.AddBotSpeech(string.Format(AppResources.ChatAnythingReply, suggestion.Query));
			await HermesClient.Chat(suggestion.Query, suggestion.Topic);
		}

        /// <summary>
        /// Without a previous article there is nothing to match, so the flow just ends.
        /// </summary>
        private void HandleSimilarArticleRequest() {
            if (LastDisplayedArticleItem != null) {
                HermesClient.GetSimilarArticle(LastDisplayedArticleItem.Article.url).Forget();
            } else {
                OnFlowFinished().Forget();
            }
        }

		private async Task HandleLike() {
            if (LastDisplayedArticleItem != null && !LastDisplayedArticleItem.IsLiked) {
                LastDisplayedArticleItem.ToggleLike();
            }
            await ChatView.AddBotSpeech(AppResources.ChatGoodReply);
			OnFlowFinished().Forget();
		}

        /// <summary>
        /// Without an article this is treated as a complaint. The first dislike toggles the
        /// article. If it is the last auto-trained article, no generic reply is posted, because
        /// OnArticleRating has its own prompt for that article.
        /// </summary>
        private async Task HandleDislike() {
            if (LastDisplayedArticleItem == null) {
                await HandleComplaint();
            } else {
                bool replyBad = true;
                if (!LastDisplayedArticleItem.IsDisliked) {
                    replyBad = !IsLastAutoTrainedArticle(LastDisplayedArticleItem.Article.url);
                    LastDisplayedArticleItem.ToggleDislike();
                }
                if (replyBad) {
                    await ChatView.AddBotSpeech(AppResources.ChatBadReply);
                    OnFlowFinished().Forget();
                }
            }
        }

		private async Task HandleComplaint() {
			await ChatView.AddBotSpeech(AppResources.ChatFailedSearchComplaintReply);
			OnFlowFinished().Forget();
		}

		/// <summary>
		/// A fixed weather article is shown only when the language is Korean. Otherwise the flow
		/// just ends.
		/// </summary>
		private async Task HandleWeatherRequest() {
			if (Settings.Language == HConstants.LanguageKorean) {
				await AddArticlePreview(HConstants.KoreanWeatherArticle);
			}
			OnFlowFinished().Forget();
		}

		/// <summary>
		/// Requests one article from any topic, and the result is handled by OnReadResult.
		/// </summary>
		private void HandleNewArticleRequest() {
			HermesClient.GetArticles(1, null).Forget();
		}

		/// <summary>
		/// A saved step is announced as a resume. The step is set one below the saved value so the
		/// increment in ContinueScenario replays it: saved 5 gives 4 and then 5, and saved -1 gives
		/// max(-1, -2) = -1 and then step 0.
		/// </summary>
		private async Task ResumeTutorialScenario() {
			if (Settings.CurrentScenarioStep > -1) {
				await ChatView.AddBotSpeech(AppResources.TutorialBotResume);
			}
			CurrentScenario = new TutorialScenario(this);
			CurrentScenarioStep = Math.Max(-1, Settings.CurrentScenarioStep - 1);
			ContinueScenario().Forget();
		}

		/// <summary>
		/// Bottom buttons are disabled while steps run. Bot speech saves the step and chains
		/// straight on. User speech waits for its single option, and user options rely on their own
		/// actions to continue. Action steps save the step and must call ContinueScenario
		/// themselves.
		/// </summary>
		public async Task ContinueScenario() {
			CurrentScenarioStep++;
			Log.Debug(Tag, $"ContinueScenario with step={CurrentScenarioStep}");
            Highlighter.Stop();
			if (CurrentScenario != null && CurrentScenarioStep < CurrentScenario.Steps.Length) {
				ControlPanel.EnableBottomButtons(false, false, false);
				ScenarioItem item = CurrentScenario.Steps[CurrentScenarioStep];
				switch (item.Type) {
					case ScenarioItemType.BotSpeech:
						// Only bot speech and action steps are saved, so a restart resumes from
						// the last such step.
						Settings.CurrentScenarioStep = CurrentScenarioStep;
                        if (item.IllustrationSpec != null) {
                            await ChatView.AddBotSpeech(item.Text, item.IllustrationSpec);
                        } else {
                            await ChatView.AddBotSpeech(item.Text);
                        }
						ContinueScenario().Forget();
						break;
					case ScenarioItemType.UserSpeech:
						await ChatView.AddOptions(new OptionEntry {
							Text = item.Text,
							Action = delegate {
								ContinueScenario().Forget();
							}
						});
						break;
					case ScenarioItemType.UserOptions:
						await ChatView.AddOptions(item.Options);
						break;
					case ScenarioItemType.Action:
						Settings.CurrentScenarioStep = CurrentScenarioStep;
						item.Action();
						break;
				}
			} else {
                FinishScenario();
			}
		}

        /// <summary>
        /// Clears the scenario's handlers, cancels options if the current step is waiting for the
        /// user, and saves -1. Buttons are then restored: the first and third are enabled only in
        /// chat mode, and the second always.
        /// </summary>
        private void FinishScenario() {
			Log.Debug(Tag, "FinishScenario");
			if (CurrentScenario != null) {
                Highlighter.Stop();
                CurrentScenario.CleanEventHandlers();
				if (CurrentScenarioStep < CurrentScenario.Steps.Length) {
					ScenarioItemType stepType = CurrentScenario.Steps[CurrentScenarioStep].Type;
					if (stepType == ScenarioItemType.UserSpeech || stepType == ScenarioItemType.UserOptions) {
						ChatView.CancelUserAction();
					}
				}
				CurrentScenario = null;
			}
			Settings.CurrentScenarioStep = -1;
			bool isHomeViewNewsfeed = Settings.IsHomeViewNewsfeed;
			ControlPanel.EnableBottomButtons(!isHomeViewNewsfeed, true, !isHomeViewNewsfeed);
		}
	}
}
