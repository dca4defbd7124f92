/*
 * A settings cell that, once at construction, shows either the signed-in user's profile or a panel
 * of Facebook and Google connect buttons. Tapping a button swaps the panel for a progress
 * indicator and raises the matching intent event. Subscribers run the sign-in and call
 * CancelSignIn to bring the buttons back. Clean clears both buttons' gesture recognizers.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValtaNor.Xamarin.Forms;

namespace Hermes.Forms
{
    public partial class AccountSettingCell : HermesViewCell
    {
        public bool SignedOut { get; private set; }

        public event ConnectIntentHandler ConnectWithFacebookIntent;
        public event ConnectIntentHandler ConnectWithGoogleIntent;
        public delegate void ConnectIntentHandler();

        public AccountSettingCell(bool signedOut) : base()
        {
            InitializeComponent();
            // Sets the localized texts so the cell starts in the current language. The method is
            // public so it can be called again after a language switch.
            OnLanguageChange();
            SignedOut = signedOut;
            ProfileView.IsVisible = !SignedOut;
            ConnectButtonPanel.IsVisible = SignedOut;
            FacebookConnectButton.AddTapHandler(ConnectWithFacebook);
            GoogleConnectButton.AddTapHandler(ConnectWithGoogle);
            if (!SignedOut)
            {
                // The profile is read from Settings only here, so later changes to Settings are
                // not shown in this cell.
                ProfileView.SetProfile(Settings.ExternalTokenProvider, Settings.UserName, Settings.UserPictureUrl);
            }
        }

        public void Clean()
        {
            FacebookConnectButton.GestureRecognizers.Clear();
            GoogleConnectButton.GestureRecognizers.Clear();
        }

        public void OnLanguageChange()
        {
            SignedOutExplanation.Text = AppResources.AuthenticationSignedOutExplanation;
            FacebookConnectButton.Text = AppResources.FacebookSignUp;
            GoogleConnectButton.Text = AppResources.GoogleSignUp;
        }

        private void HideButtonPanel()
        {
            ConnectButtonPanel.IsVisible = false;
            Progress.IsVisible = true;
        }

        public void CancelSignIn()
        {
            // This undoes HideButtonPanel without checking SignedOut, so calling it on a signed-in
            // cell would still show the buttons.
            ConnectButtonPanel.IsVisible = true;
            Progress.IsVisible = false;
        }

        private void ConnectWithFacebook(object sender, EventArgs e)
        {
            HideButtonPanel();
            // With no subscriber nothing else happens, and the progress indicator stays visible
            // until CancelSignIn is called.
            ConnectWithFacebookIntent?.Invoke();
        }

        private void ConnectWithGoogle(object sender, EventArgs e)
        {
            HideButtonPanel();
            ConnectWithGoogleIntent?.Invoke();
        }
    }
}
