/*
 * Lists the topics the client reports and lets the user delete one, or reset all, after confirming
 * in a dialog. While visible, the page listens for the client's topic-list and deletion events,
 * and it requests the list each time it appears. Each list that arrives rebuilds the topic
 * buttons. Each deletion event asks for the list again, so the panel is redrawn from the client's
 * reply.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;

namespace Hermes.Forms
{
	public sealed partial class ManageInterestsPage : HermesPage
	{
		private HermesClient HermesClient;
		private static readonly string Tag = Log.CreateLogTag(typeof(ManageInterestsPage));


		public ManageInterestsPage (HermesClient hermesClient)
		{
			InitializeComponent ( );


			// Sets the title and button text before the client is stored; the null arguments only
			// appear in the debug log.
			OnLanguageChange(null, null);

			HermesClient = hermesClient;
			this.ResetButton.ClickedCustom += (s, e) => AskToResetInterests().Forget();
			this.Setup();
		}

		protected override void OnLanguageChange(string oldValue = null, string newValue = null)
		{
			Log.Debug(Tag, $"OnLanguageChange with oldValue={oldValue}, newValue={newValue}" );

			this.Title = AppResources.ManageInterestsPageTitle;
			this.TitleLabel.Text = AppResources.ManageInterestsPageTitle;
			this.ResetButton.Text = AppResources.ResetAllTopics;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing ( );
			// These handlers are removed in OnDisappearing, so repeated appearances never stack
			// duplicate subscriptions.
			HermesClient.GetTopicsSuccess += OnTopics;
			HermesClient.DeleteTopicSuccess += OnTopicRemoval;

			UpdateTopics();
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing ( );
			HermesClient.GetTopicsSuccess -= OnTopics;
			HermesClient.DeleteTopicSuccess -= OnTopicRemoval;
		}

		private void UpdateTopics()
		{
			HermesClient.GetTopics().Forget();
		}


		private void OnTopics(string[] topics)
		{
			bool learning = topics.Any();
			Explanation.Text = learning ? AppResources.PreferenceDeleteTopicExplanation : AppResources.PreferenceNoTopicExplanation;

			if (learning)
			{
				// Clearing happens only for a non-empty list; on an empty list any old buttons
				// stay but their section is hidden below.
				TopicsPanel.Children.Clear();

				var tint = FormsUtils.GetResource<Color>("ControlTint");
				var padding = FormsUtils.GetResource<Thickness>("SpeechOptionButtonPadding");
				var fontSize = FormsUtils.GetResource<double>("ChatFontSize");

				// Pairs each raw topic with its display text and sorts by the display text,
				// keeping the raw value for deletion.
				foreach (var topic in topics.Select(t => new Tuple<string, string>(t, ChatPage.GetTopicForDisplay(t))).OrderBy(tt => tt.Item2))
				{
					var button = new ChatOptionButton
					{
						Text = topic.Item2,
						Tint = tint,
						Padding = padding,
						FontSize = fontSize,
					};

					button.ClickedCustom += (s, e) => OnTopicClick(topic.Item1, button).Forget();

					TopicsPanel.Children.Add(button);
				}

				ResetButton.IsEnabled = true;
			}

			Progress.IsVisible = false;
			this.Explanation.IsVisible = true;
			this.LearningIcon.IsVisible = !learning;
			this.TopicsSection.IsVisible = learning;
			this.ResetButton.IsVisible = learning;
		}

		private async Task OnTopicClick(string topic, View button)
		{
			var page = Application.Current.MainPage;

			var message = string.Format(AppResources.DeleteTopicDialogMessage, ChatPage.GetTopicForDisplay(topic));
			var result = await page.DisplayAlert(AppResources.DeleteTopicDialogTitle, message, AppResources.OK, AppResources.Cancel);

			if (result)
			{
				// The button goes away before the client answers; the deletion event then reloads
				// the list.
				this.TopicsPanel.Children.Remove(button);
				HermesClient.DeleteTopic(topic).Forget();
			}
		}

		private void OnTopicRemoval(string topic)
		{
			UpdateTopics();
		}

		private async Task AskToResetInterests()
		{
			var page = Application.Current.MainPage;

			var result = await page.DisplayAlert(AppResources.ResetAllDialogTitle, AppResources.ResetAllDialogMessage, AppResources.OK, AppResources.Cancel);

			if (result)
			{
				ResetButton.IsEnabled = false;
				Progress.IsVisible = true;

				// Null stands for all topics here; Progress stays visible until OnTopics hides it,
				// and ResetButton is re-enabled only if that list is non-empty.
				HermesClient.DeleteTopic(null).Forget();
			}
		}
	}
}
