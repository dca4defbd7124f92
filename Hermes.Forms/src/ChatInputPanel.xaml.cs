/*
 * A chat input panel: when the entry's completion or the send button fires, it hands the trimmed
 * text to TextInputCompleted subscribers and then clears the entry. Show fills in a placeholder,
 * fades the panel in and focuses the entry, while Hide only makes the panel invisible. When the
 * entry loses focus, InputUnfocused is raised.
 */
using System;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Log = ValtaNor.Core.Log;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Hermes.Forms
{
    public partial class ChatInputPanel
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(ChatInputPanel));

        public delegate void InputUnfocusedHandler();
        public event InputUnfocusedHandler InputUnfocused;

        public delegate void TextInputCompletedHandler(string input);
        public event TextInputCompletedHandler TextInputCompleted;

        /// <summary>
        /// The first Send clears this and nothing sets it back, so every later Show leaves the
        /// placeholder empty.
        /// </summary>
        bool ShowPlaceholder = true;

        public ChatInputPanel() : base()
        {
        	InitializeComponent();
            BindingContext = this;
        	FreeInputEntry.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeNone | KeyboardFlags.Spellcheck | KeyboardFlags.Suggestions);

        	FreeInputEntry.Unfocused += (s, e) => InputUnfocused?.Invoke();
            FreeInputEntry.Completed += Send;
            SendButton.ClickedCustom += Send;
        }

        void Send(object sender, EventArgs e)
        {
            ShowPlaceholder = false;
            // A null Text reaches subscribers as null, while whitespace-only text arrives as an
            // empty string.
            TextInputCompleted?.Invoke(FreeInputEntry.Text?.Trim());
            FreeInputEntry.Text = string.Empty;
        }

        public void Show()
        {
            FreeInputEntry.Text = null;
            FreeInputEntry.Placeholder = ShowPlaceholder ? ChatView.GetRandomParagraphFromResource(AppResources.ChatInputPlaceholderForInterest) : string.Empty;
            this.FadeIn(Constants.FastAnimationDurationMillis, null);
            // Focus is posted to the main thread to run later, not called directly.
            Device.BeginInvokeOnMainThread(() => FreeInputEntry.Focus());
        }

        public void Hide() => IsVisible = false;


        public TelralorEntry GetFreeInputEntry() => this.FreeInputEntry;

    }


}
