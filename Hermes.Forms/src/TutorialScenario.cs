/*
 * Holds the tutorial chat as an ordered array of steps: bot lines, user lines, reply options and
 * action callbacks, which ChatPage works through via ContinueScenario. Action and option steps
 * resume the script by calling ContinueScenario themselves. Some do it directly. Others first
 * enable and highlight a control panel button and subscribe to page, client or settings events, so
 * the next step starts only when the user does the expected thing. CleanEventHandlers detaches the
 * client, panel and settings handlers and clears CanHandleArticleDisplay. The page
 * Appearing/Disappearing handlers and the language handler remove themselves after firing once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Hermes.Forms
{
    /// <summary>
    /// Owns no UI of its own; every view, the highlighter and the client come from the ChatPage
    /// passed in.
    /// </summary>
    public class TutorialScenario
    {
        /// <summary>
        /// Log tag used by the Log.Debug calls below.
        /// </summary>
        private static readonly string Tag = Log.CreateLogTag(typeof(TutorialScenario));

        /// <summary>
        /// Indexes matter. SwitchLanguageStep (2) is the language check entry, and the "step 19"
        /// and "step 25" markers count from zero in this array.
        /// </summary>
        public ScenarioItem[] Steps { get; private set; }
        /// <summary>
        /// Every step and handler reaches the chat view, control panel, highlighter, client and
        /// account connector through this page.
        /// </summary>
        private readonly ChatPage ChatPage;

        /// <summary>
        /// Set to true by the suggestion-training action step (index 8) and back to false by
        /// CleanEventHandlers.
        /// </summary>
        public bool CanHandleArticleDisplay { get; private set; }

        /// <summary>
        /// Resource texts are read here, so speech steps use the culture current at construction.
        /// The lambdas resolve views only when a step runs.
        /// </summary>
        public TutorialScenario(ChatPage chatPage)
        {
            ChatPage = chatPage;

            Steps = new[]
            {
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotHi
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.Action,
                    Action = async () =>
                    {
                        // Shows a single reply option. Tapping it stops the highlight and advances
                        // the script.
                        var chatView = ChatPage.GetChatView();
                        var buttons = await chatView.AddOptions(new OptionEntry
                        {
                            Text = AppResources.TutorialUserHi,
                            Action = () =>
                            {
                                ChatPage.Highlighter.Stop();
                                ChatPage.ContinueScenario().Forget();
                            }
                        });

                        // The highlight is posted to the main thread; ElementAt(0) is the one
                        // option button just added, ringed with diameter 60 inside the chat view.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ChatPage.Highlighter.Start(buttons.ElementAt(0), 60, chatView).Forget();
                        });
                    }
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.Action,
                    Action = () =>
                    {
                        // An English culture continues at once; any other two-letter code, e.g.
                        // "de", first offers a choice between English and that language.
                        var lang = AppResources.Culture.TwoLetterISOLanguageName;
                        if (lang == HConstants.LanguageEnglish)
                            ChatPage.ContinueScenario().Forget();
                        else
                            AskToSwitchLanguage(lang).Forget();
                    }
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotIntro1
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.UserSpeech,
                    Text = AppResources.TutorialUserIntro1
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotIntro2
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.UserSpeech,
                    Text = AppResources.TutorialUserIntro2
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotTopicSuggestions,
                    IllustrationSpec = new SpeechIllustrationSpec
                    {
                        IconKey = "ic_categorize",
                        Color = FormsUtils.GetResource<Color>("ControlTint")
                    }
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.Action,
                    Action = () =>
                    {
                        // Does not call ContinueScenario. The script resumes only after training
                        // returns an article, the user opens it and then comes back to this page.
                        var panel = ChatPage.GetControlPanel();
                        panel.IsSuggestionButtonEnabled = true;
                        ChatPage.Highlighter.Start(panel.GetSuggestionButton(), 60, null).Forget();

                        var suggestionPanel = ChatPage.GetSuggestionsPanel();
                        suggestionPanel.SuggestionSelected += OnSuggestionSelected;

                        // OnTrained inspects each training result until one carries an article.
                        ChatPage.HermesClient.TrainByInterestSuccess += OnTrained;
                        CanHandleArticleDisplay = true;
                    }
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotTrainMore
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.UserSpeech,
                    Text = AppResources.TutorialUserTrainMore
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotTrainAfterLike,
                    IllustrationSpec = new SpeechIllustrationSpec
                    {
                        IconKey = "miu_heart_outline",
                        Color = FormsUtils.GetResource<Color>(HermesResourceKeys.LikeColor),
                        Margin = new Thickness(0, 2, 0, 0)
                    }
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotTrainAfterTraining
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotTrainAfterSimilar,
                    IllustrationSpec = new SpeechIllustrationSpec
                    {
                        IconKey = "ic_shuffle",
                        Color = FormsUtils.GetResource<Color>("ControlTint")
                    }
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.UserSpeech,
                    Text = AppResources.TutorialUserTrainAfter
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotReadBefore
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotReadToNewsfeed,
                    IllustrationSpec = new SpeechIllustrationSpec
                    {
                        IconKey = "ic_book",
                        Color = FormsUtils.GetResource<Color>("ControlTint")
                    }
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotReadBackFromNewsfeed
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.Action,
                    Action = () =>
                    {
                        // Subscribed before the button is enabled, so the first newsfeed toggle is
                        // seen. Returning to chat view later is what continues the script.
                        Settings.Changed += OnSettingsChangedForHomeView;

                        var panel = ChatPage.GetControlPanel();
                        var button = panel.GetShowNewsfeedButton();
                        panel.IsReadButtonEnabled = true;
                        // Uses the larger 88 diameter instead of the 60 used for the smaller
                        // buttons.
                        ChatPage.Highlighter.Start(button, LargeButtonHighlightDiameter, null).Forget();
                    }
                },
                new ScenarioItem //step 19
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotChat,
                    IllustrationSpec = new SpeechIllustrationSpec
                    {
                        IconKey = "ic_chat",
                        Color = FormsUtils.GetResource<Color>("ControlTint")
                    }
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.Action,
                    Action = () =>
                    {
                        // The completion handler only disables the bottom buttons; it does not
                        // advance the script itself.
                        var panel = ChatPage.GetControlPanel();
                        panel.IsChatButtonEnabled = true;
                        ChatPage.Highlighter.Start(panel.GetChatButton(), 60, null).Forget();
                        // Subscribed here and removed only in CleanEventHandlers.
                        panel.GetInputPanel().TextInputCompleted += OnTextInputCompleted;
                    }
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.UserSpeech,
                    Text = AppResources.TutorialUserContinue
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotChatAfter
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotNotification,
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.UserOptions,
                    Options = new []
                    {
                        new OptionEntry
                        {
                            // Each choice stores the notification preference and awaits its
                            // acknowledgement line before continuing, so the bot reply is shown
                            // before the next step.
                            Text = AppResources.ChatReplyAgree,
                            Action = async () =>
                            {
                                Settings.SendDailyNotifications = true;
                                await ChatPage.GetChatView().AddBotSpeech(AppResources.PositiveReplyAcknowledgement, false);
                                ChatPage.ContinueScenario().Forget();
                            }
                        },
                        new OptionEntry
                        {
                            Text = AppResources.ChatReplyNotNow,
                            Action = async () =>
                            {
                                Settings.SendDailyNotifications = false;
                                await ChatPage.GetChatView().AddBotSpeech(AppResources.TutorialBotNotificationNoReply, false);
                                ChatPage.ContinueScenario().Forget();
                            }
                        }
                    }
                },
                new ScenarioItem //step 25
                {
                    Type = ScenarioItemType.Action,
                    Action = () => AskToImport().Forget()
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotOneMoreThing
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.Action,
                    Action = () => AskToConnect().Forget()
                },
                new ScenarioItem
                {
                    Type = ScenarioItemType.BotSpeech,
                    Text = AppResources.TutorialBotReady
                }
            };
        }

        /// <summary>
        /// Detaches the client, panel and settings handlers attached by the steps and connection
        /// code. It runs when training yields an article, when the user returns to chat view, and
        /// when account connection ends.
        /// </summary>
        public void CleanEventHandlers()
        {
            ChatPage.GetControlPanel().GetInputPanel().TextInputCompleted -= OnTextInputCompleted;
            ChatPage.GetSuggestionsPanel().SuggestionSelected -= OnSuggestionSelected;
            ChatPage.HermesClient.TrainByInterestSuccess -= OnTrained;
            ChatPage.AccountConnector.SignInCanceled -= OnSignInCanceled;
            ChatPage.HermesClient.ConnectGuestUserSuccess -= OnGuestConnectionSuccess;
            ChatPage.HermesClient.Authenticated -= OnAuthenticated;
            Settings.Changed -= OnSettingsChangedForHomeView;
            // Cleared last, so article display handling stops together with the training
            // subscriptions.
            CanHandleArticleDisplay = false;
        }

        /// <summary>
        /// The typed text is ignored; any completed input just locks the bottom buttons.
        /// </summary>
        private void OnTextInputCompleted(string input)
        {
            OnBottomAction();
        }

        /// <summary>
        /// Topic and query are ignored; a picked suggestion locks the bottom buttons like typed
        /// input does.
        /// </summary>
        private void OnSuggestionSelected(string topic, string query)
        {
            OnBottomAction();
        }

        private void OnBottomAction()
        {
            // Passes false for all three flags.
            ChatPage.GetControlPanel().EnableBottomButtons(false, false, false);
        }

        /// <summary>
        /// The second option's label is looked up in HConstants.LanguageOptions by the current
        /// two-letter code, and choosing it keeps that code.
        /// </summary>
        private async Task AskToSwitchLanguage(string currentLanguage)
        {
            var chatView = ChatPage.GetChatView();
            await chatView.AddBotSpeech(AppResources.TutorialBotLanguageSelection, false);
            await chatView.AddOptions(new OptionEntry
            {
                Text = "English",
                Action = () => SetLanguage(HConstants.LanguageEnglish)
            }, new OptionEntry
            {
                Text = HConstants.LanguageOptions[currentLanguage],
                Action = () => SetLanguage(currentLanguage)
            });
        }

        /// <summary>
        /// The chosen code is compared with the saved setting, not with the culture that triggered
        /// the question.
        /// </summary>
        private void SetLanguage(string languageCode)
        {
            // If nothing would change, the client is told the current language again and the
            // script continues here. For example, setting "fr" and choosing French takes this
            // branch, while choosing English takes the other one.
            if (Settings.Language == languageCode)
            {
                ChatPage.HermesClient.SetLanguage(Settings.Language).Forget();
                ChatPage.ContinueScenario().Forget();
            }
            else //change in the client, htis triggers dialog reload and a ContinueScenario call
            {
                // Subscribed before the assignment, so the change raised by setting Language is
                // not missed.
                Settings.Changed += OnSettingsChanged;
                Settings.Language = languageCode;
            }
        }

        private void OnSettingsChanged(string key, object oldValue, object newValue)
        {
            // Other settings keys are ignored so the handler stays attached until the language
            // itself changes.
            if (key != Settings.LanguageKey)
                return;

            // Removed on the first language change, so later language edits do not advance the
            // tutorial again.
            Settings.Changed -= OnSettingsChanged;
            ChatPage.ContinueScenario().Forget();
        }

        /// <summary>
        /// Only results with zero or one topic are handled; with two or more topics this handler
        /// does nothing.
        /// </summary>
        private void OnTrained(string interest, string manualTopic, bool isSuggestion, HermesTrainResponse response)
        {
            var ntopics = response.topics.Length;
            if (ntopics <= 1)
            {
                var article = response.article;
                if (article == null)
                {
                    // Zero topics gives the try-again line and one topic without an article gives
                    // the no-result line. Either way the suggestion button is re-enabled for
                    // another attempt.
                    ChatPage.GetChatView().AddBotSpeech(
                        ntopics == 0 ? AppResources.TutorialBotTrainTryAgain : AppResources.TrainNoResult, false).Forget();
                    ChatPage.GetControlPanel().IsSuggestionButtonEnabled = true;
                }
                else
                {
                    // Training handlers are dropped before the article is shown, so later training
                    // results cannot show a second article.
                    CleanEventHandlers();
                    ShowArticleFromTraining(article).Forget();
                }
            }
        }

        /// <summary>
        /// Disappearing is subscribed before the preview is added, so opening the article from the
        /// preview is caught.
        /// </summary>
        private async Task ShowArticleFromTraining(HermesArticle article)
        {
            Log.Debug(Tag, "ShowArticleFromTraining");
            var chatView = ChatPage.GetChatView();
            await chatView.AddBotSpeech(AppResources.TutorialBotArticleFound, false);
            ChatPage.Disappearing += OnTrainChatPageDisappearing;
            // The returned preview view is what gets highlighted, with diameter 60 inside the chat
            // view.
            var view = await ChatPage.AddArticlePreview(article);
            ChatPage.Highlighter.Start(view, 60, chatView).Forget();
        }

        /// <summary>
        /// Leaving the page switches from waiting for departure to waiting for return, and stops
        /// the highlight on the preview.
        /// </summary>
        private void OnTrainChatPageDisappearing(object sender, EventArgs e)
        {
            ChatPage.Disappearing -= OnTrainChatPageDisappearing;
            ChatPage.Appearing += OnTrainChatPageAppearing;
            ChatPage.Highlighter.Stop();
        }

        /// <summary>
        /// Removed on the first return, so only one ContinueScenario results from reading the
        /// article.
        /// </summary>
        private void OnTrainChatPageAppearing(object sender, EventArgs e)
        {
            ChatPage.Appearing -= OnTrainChatPageAppearing;
            ChatPage.ContinueScenario().Forget();
        }

        /// <summary>
        /// Other keys are ignored. True means the newsfeed is now shown; false means the user went
        /// back to chat view.
        /// </summary>
        private void OnSettingsChangedForHomeView(string key, object oldValue, object newValue)
        {
            if (key != Settings.IsHomeViewNewsfeedKey)
                return;

            if (Settings.IsHomeViewNewsfeed)
                OnNewsfeedViewToggled().Forget();
            else
                OnChatViewToggled().Forget();
        }

        private async Task OnNewsfeedViewToggled()
        {
            // Waits one second after the toggle before reading the show-bot button's visibility.
            await Task.Delay(1000);
            var panel = ChatPage.GetControlPanel();
            var button = panel.GetShowBotButton();
            // If that button is not visible yet, no highlight is started and nothing else happens.
            if (button.IsVisible)
            {
                panel.IsReadButtonEnabled = true;
                // Same 88 diameter as the show-newsfeed button highlighted in step 18.
                ChatPage.Highlighter.Start(button, LargeButtonHighlightDiameter, null).Forget();
            }
        }

        private async Task OnChatViewToggled()
        {
            // Handlers are removed before the one-second delay, so further toggles during the wait
            // do not start a second continuation.
            CleanEventHandlers();
            await Task.Delay(1000);
            ChatPage.ContinueScenario().Forget();
        }

        /// <summary>
        /// "Import" continues only once the user returns from the import page; "not now" continues
        /// at once.
        /// </summary>
        private async Task AskToImport()
        {
            var chatView = ChatPage.GetChatView();
            await chatView.AddBotSpeech(AppResources.TutorialBotImport, false);
            await chatView.AddOptions(new OptionEntry
            {
                Text = AppResources.TutorialUserImport,
                Action = () =>
                {
                    // Subscribed before the push, so the Appearing raised when the import page is
                    // popped advances the script.
                    ChatPage.Appearing += OnImportChatPageAppearing;
                    ChatPage.Navigation.PushAsync(new ImportInterestsPage(ChatPage.HermesClient));
                }
            }, new OptionEntry
            {
                Text = AppResources.ChatReplyNotNow,
                Action = () => ChatPage.ContinueScenario().Forget()
            });
        }

        private void OnImportChatPageAppearing(object sender, EventArgs e)
        {
            // Self-removing, so only the first return from import continues.
            ChatPage.Appearing -= OnImportChatPageAppearing;
            ChatPage.ContinueScenario().Forget();
        }

        /// <summary>
        /// The Facebook and Google options hand off to the account connector and wait for one of
        /// its outcome events. The third option continues at once.
        /// </summary>
        private async Task AskToConnect()
        {
            var chatView = ChatPage.GetChatView();
            await chatView.AddBotSpeech(AppResources.TutorialBotConnect, false);
            await chatView.AddOptions(new OptionEntry
            {
                Text = AppResources.TutorialUserConnectFacebook,
                Action = () =>
                {
                    InitializeAccountConnection();
                    // A guest user with a saved Facebook token reuses that token instead of a new
                    // login. The token is cleared afterwards, so it is used at most once.
                    if (Settings.ExternalTokenProvider == HConstants.GuestProvider && !string.IsNullOrEmpty(Settings.FacebookAccessToken))
                    {
                        ChatPage.AccountConnector.OnFacebookLoginCompleted(null, Settings.FacebookAccessToken);
                        Settings.FacebookAccessToken = null;
                    }
                    else
                        ChatPage.AccountConnector.ConnectingWithFacebook();
                }
            }, new OptionEntry
            {
                Text = AppResources.TutorialUserConnectGoogle,
                Action = () =>
                {
                    InitializeAccountConnection();
                    ChatPage.AccountConnector.ConnectingWithGoogle(false);
                }
            }, new OptionEntry
            {
                Text = AppResources.TutorialUserConnectNone,
                Action = () => ChatPage.ContinueScenario().Forget()
            });
        }

        /// <summary>
        /// Must run before the connector starts. Any of the three subscribed outcomes (cancel,
        /// guest connect, authenticated) ends the connection wait the same way.
        /// </summary>
        private void InitializeAccountConnection()
        {
            Log.Debug(Tag, "InitializeAccountConnection");
            // Connecting is set to true here and never reset in this class.
            ChatPage.AccountConnector.Connecting = true;
            ChatPage.AccountConnector.SignInCanceled += OnSignInCanceled;
            ChatPage.HermesClient.ConnectGuestUserSuccess += OnGuestConnectionSuccess;
            ChatPage.HermesClient.Authenticated += OnAuthenticated;
        }

        private void OnSignInCanceled()
        {
            FinalizeAccountConnection();
        }

        private void OnGuestConnectionSuccess()
        {
            FinalizeAccountConnection();
        }

        /// <summary>
        /// Provider and tokens are not used; only the fact of authentication matters.
        /// </summary>
        private void OnAuthenticated(string provider, string externalToken, string authToken)
        {
            Log.Debug(Tag, "OnAuthenticated");
            FinalizeAccountConnection();
        }

        /// <summary>
        /// Cleaning first means a second outcome event arriving afterwards finds no handler and
        /// cannot continue twice.
        /// </summary>
        private void FinalizeAccountConnection()
        {
            Log.Debug(Tag, "FinalizeAccountConnection");
            CleanEventHandlers();
            // Posted to the main thread, so the next step's UI work does not run on whatever
            // thread raised the connector or client event.
            Device.BeginInvokeOnMainThread(() => ChatPage.ContinueScenario().Forget());
        }

        /// <summary>
        /// Zero-based index into Steps of the action that checks the language (the third entry).
        /// </summary>
        public const int SwitchLanguageStep = 2;
        /// <summary>
        /// Highlight diameter for the show-newsfeed and show-bot buttons; the other highlights use
        /// 60.
        /// </summary>
        public const int LargeButtonHighlightDiameter = 88;
    }
}
