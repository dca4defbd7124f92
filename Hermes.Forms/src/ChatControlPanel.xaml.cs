/*
 * A chat control strip: a StackLayout whose bindable boolean flags (authentication, chat
 * permission, button enablement, feed mode, warning) are two-way, so a page can bind them to its
 * own data. The constructor points the named child controls' binding context at the panel itself,
 * so their bindings read these flags. The methods switch the text input panel and background
 * together, set the three bottom-button flags at once, and hand out the child controls so callers
 * can wire them up.
 */
using System;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatControlPanel : StackLayout
    {
        /// <summary>
        /// Each flag is registered as TwoWay. IsAuthenticated, CanChat, IsFeedModeEnabled and
        /// HasChatWarning start false.
        /// </summary>
        public static readonly BindableProperty IsAuthenticatedProperty = BindableProperty.Create("IsAuthenticated", typeof(bool), typeof(ChatControlPanel), false, BindingMode.TwoWay);
        public static readonly BindableProperty CanChatProperty = BindableProperty.Create("CanChat", typeof(bool), typeof(ChatControlPanel), false, BindingMode.TwoWay);
        /// <summary>
        /// The three button flags default to true, so those buttons start enabled until
        /// EnableBottomButtons or a binding turns them off.
        /// </summary>
        public static readonly BindableProperty IsSuggestionButtonEnabledProperty = BindableProperty.Create("IsSuggestionButtonEnabled", typeof(bool), typeof(ChatControlPanel), true, BindingMode.TwoWay);
        public static readonly BindableProperty IsReadButtonEnabledProperty = BindableProperty.Create("IsReadButtonEnabled", typeof(bool), typeof(ChatControlPanel), true, BindingMode.TwoWay);
        public static readonly BindableProperty IsChatButtonEnabledProperty = BindableProperty.Create("IsChatButtonEnabled", typeof(bool), typeof(ChatControlPanel), true, BindingMode.TwoWay);
        public static readonly BindableProperty IsFeedModeEnabledProperty = BindableProperty.Create("IsFeedModeEnabled", typeof(bool), typeof(ChatControlPanel), false, BindingMode.TwoWay);
        public static readonly BindableProperty HasChatWarningProperty = BindableProperty.Create("HasChatWarning", typeof(bool), typeof(ChatControlPanel), false, BindingMode.TwoWay);

        public bool IsAuthenticated
        {
            get => this.GetValue<bool>(IsAuthenticatedProperty);
            set => SetValue(IsAuthenticatedProperty, value);
        }
        public bool CanChat
        {
            get => this.GetValue<bool>(CanChatProperty);
            set => SetValue(CanChatProperty, value);
        }

        public bool IsSuggestionButtonEnabled
        {
            get => this.GetValue<bool>(IsSuggestionButtonEnabledProperty);
            set => SetValue(IsSuggestionButtonEnabledProperty, value);
        }

        public bool IsReadButtonEnabled
        {
            get => this.GetValue<bool>(IsReadButtonEnabledProperty);
            set => SetValue(IsReadButtonEnabledProperty, value);
        }
        
        public bool IsChatButtonEnabled
        {
            get => this.GetValue<bool>(IsChatButtonEnabledProperty);
            set => SetValue(IsChatButtonEnabledProperty, value);
        }

        public bool IsFeedModeEnabled
        {
            get => this.GetValue<bool>(IsFeedModeEnabledProperty);
            set => SetValue(IsFeedModeEnabledProperty, value);
        }
        
        public bool HasChatWarning
        {
            get => this.GetValue<bool>(HasChatWarningProperty);
            set => SetValue(HasChatWarningProperty, value);
        }

        public ChatControlPanel()
        {
            InitializeComponent();
            // Each child listed here gets the panel as its binding context instead of inheriting
            // the panel's own context. Their bindings then resolve against the properties above,
            // while the panel itself keeps the outer context for two-way binding.
            InputPanel.BindingContext = this;
            ShowNewsfeedButton.BindingContext = this;
            ShowBotButton.BindingContext = this;
            SwitchButtonBackground.BindingContext = this;
            ToggleSuggestionsButton.BindingContext = this;
            ChatButton.BindingContext = this;
            ChatWarning.BindingContext = this;
        }

        /// <summary>
        /// Nothing in this class makes the progress indicator visible again.
        /// </summary>
        public void HideAuthenticationProgress()
        {
            Progress.IsVisible = false;
        }

        public void HideFreeInput()
        {
            // The background follows input visibility: transparent while the input is hidden,
            // white while it is shown.
            BackgroundColor = Color.Transparent;
            InputPanel.Hide();
        }

        public void ShowTextInput()
        {
            BackgroundColor = Color.White;
            InputPanel.Show();
        }

        /// <summary>
        /// Parameter names differ from the properties: train sets the suggestion button, read the
        /// read button, and search the chat button. For example, (false, true, true) disables only
        /// the suggestion button.
        /// </summary>
        public void EnableBottomButtons(bool train, bool read, bool search)
        {
            IsSuggestionButtonEnabled = train;
            IsReadButtonEnabled = read;
            IsChatButtonEnabled = search;
        }

        /// <summary>
        /// These getters return the named child controls themselves, so callers can attach handlers
        /// or change them directly.
        /// </summary>
        public ChatInputPanel GetInputPanel()
        {
            return InputPanel;
        }

        public TelralorIconButton GetSuggestionButton()
        {
            return ToggleSuggestionsButton;
        }

        public TelralorIconButton GetShowNewsfeedButton()
        {
            return ShowNewsfeedButton;
        }

        public TelralorIconButton GetShowBotButton()
        {
            return ShowBotButton;
        }

        public TelralorIconButton GetChatButton()
        {
            return ChatButton;
        }
    }
}
