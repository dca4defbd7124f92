using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ValtaNor.Xamarin.Forms
{
    /// <summary>
    /// A scrolling chat: the bot's speech in panels on the left, the user's on the right, and the
    /// options the user can pick as buttons. Replayed history is added at the top.
    /// </summary>
    public class ChatView : ScrollView
    {
        static readonly Random Random = new Random();

        readonly StackLayout ContentLayout;
        View OptionsView;

        public StackLayout ChatPanel { get; } = new StackLayout { Spacing = 10 };

        public SimpleBotSpeechPanel CurrentBotSpeechPanel { get; private set; }

        /// <summary>What the user says when a pending choice is cancelled.</summary>
        public string CancelSpeech { get; set; } = TelralorResources.Cancel;

        public double AvailableWidth => (Width > 0 ? Width : ScreenArea.DisplayScreenWidth) - ChatPanel.Margin.HorizontalThickness;

        public event Action OptionsDisplayed;
        public event Action OptionSelected;

        public ChatView()
        {
            ChatPanel.Margin = new Thickness(10, 0);
            ContentLayout = new StackLayout { Spacing = 0, Children = { ChatPanel } };
            Content = ContentLayout;
        }

        /// <summary>One paragraph of a resource text that holds several, picked at random.</summary>
        public static string GetRandomParagraphFromResource(string text)
        {
            var paragraphs = (text ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            return paragraphs.Length == 0 ? text : paragraphs[Random.Next(paragraphs.Length)];
        }

        protected virtual SimpleBotSpeechPanel BuildBotSpeechPanel() => new SimpleBotSpeechPanel(AvailableWidth);

        public void ResetCurrentBotSpeechPanel() => CurrentBotSpeechPanel = null;

        public SimpleBotSpeechPanel InitCurrentBotSpeechPanel(bool replay)
        {
            if (CurrentBotSpeechPanel == null)
            {
                var panel = BuildBotSpeechPanel();
                AddToChat(panel, replay);
                CurrentBotSpeechPanel = panel;
            }
            return CurrentBotSpeechPanel;
        }

        public async Task AddBotSpeech(string text, bool replay = false)
        {
            await InitCurrentBotSpeechPanel(replay).AddSpeech(text, replay);
            if (!replay)
                await ScrollToBottom();
        }

        public virtual void AddUserSpeech(string text, bool replay = false)
        {
            var bubble = new RoundedContentView
            {
                BackgroundColor = TelralorColors.ControlTint,
                CornerRadius = 15,
                HorizontalOptions = LayoutOptions.End,
                Content = new TelralorLabel { RenderableText = text, TextColor = TelralorColors.InvertedControlTextColor, Margin = new Thickness(10, 8) }
            };
            AddView(bubble, replay);
            if (!replay)
                ScrollToBottom();
        }

        /// <summary>Adds a view that ends the bot's current turn.</summary>
        public void AddView(View view, bool replay)
        {
            ResetCurrentBotSpeechPanel();
            AddToChat(view, replay);
        }

        public virtual void AddToChat(View v, bool replay)
        {
            if (replay)
                ChatPanel.Children.Insert(0, v);
            else
                ChatPanel.Children.Add(v);
        }

        public int GetChildCount() => ChatPanel.Children.Count;

        /// <summary>
        /// Removes up to count of the oldest children; returns how many history rows went: one a
        /// bubble of a bot panel, none the options on show, one any other view.
        /// </summary>
        public int RemoveOldChildren(int count)
        {
            var removed = ChatPanel.Children.Take(count).ToList();
            foreach (var child in removed)
                ChatPanel.Children.Remove(child);
            if (removed.Contains(CurrentBotSpeechPanel))
                ResetCurrentBotSpeechPanel();
            return removed.Sum(child => child is SimpleBotSpeechPanel panel ? panel.Children.Count : child == OptionsView ? 0 : 1);
        }

        public void AddHeader(View view) => ContentLayout.Children.Insert(ContentLayout.Children.IndexOf(ChatPanel), view);

        public void AddFooter(View view) => ContentLayout.Children.Add(view);

        /// <summary>
        /// Shows the options as buttons. Picking one removes them, says its text as the user's,
        /// raises OptionSelected and runs its action.
        /// </summary>
        public async Task<IEnumerable<View>> AddOptions(params OptionEntry[] options)
        {
            RemoveOptions();
            var buttons = options.Select(option =>
            {
                var button = new ChatOptionButton { Text = option.Text, Tint = TelralorColors.ControlTint };
                button.ClickedCustom += (s, e) =>
                {
                    if (OptionsView == null || !((Layout<View>)OptionsView).Children.Contains(button))
                        return;
                    RemoveOptions();
                    AddUserSpeech(option.Text);
                    OptionSelected?.Invoke();
                    option.Action?.Invoke();
                };
                return (View)button;
            }).ToList();
            var layout = new WrapLayout { ChildrenAlignment = LayoutAlignment.End, HorizontalSpacing = 8, VerticalSpacing = 8, HorizontalOptions = LayoutOptions.Fill };
            foreach (var button in buttons)
                layout.Children.Add(button);
            OptionsView = layout;
            AddView(layout, false);
            OptionsDisplayed?.Invoke();
            await ScrollToBottom();
            return buttons;
        }

        /// <summary>Withdraws the options on show: the user says CancelSpeech instead.</summary>
        public void CancelUserAction()
        {
            if (OptionsView == null)
                return;
            RemoveOptions();
            AddUserSpeech(CancelSpeech);
            OptionSelected?.Invoke();
        }

        void RemoveOptions()
        {
            if (OptionsView != null)
                ChatPanel.Children.Remove(OptionsView);
            OptionsView = null;
        }

        public Task ScrollToBottom()
        {
            return ScrollToAsync(0, Math.Max(0, ContentLayout.Height - Height), true);
        }
    }
}
