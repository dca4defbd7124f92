using System;
using System.Globalization;
using Xamarin.Forms;

namespace ValtaNor.Xamarin.Forms
{
    /// <summary>
    /// Platform services, implemented per platform and found through DependencyService.
    /// </summary>
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        bool Is24HourFormat();
    }

    public interface IStore
    {
        void OpenAppStore(string appId = null);
        void RequestReview();
    }

    public interface IScreen
    {
        double GetDisplayScreenWidth();
    }

    public interface ITextRendering
    {
    }

    public interface IEmojiRendering
    {
        bool ShouldRenderAsText(string text);
    }

    public interface IFacebookLogin
    {
        void ShowLoginView(FacebookLoginSettings settings);
    }

    public class FacebookLoginSettings
    {
        public string[] ReadPermissions { get; set; }

        public event EventHandler<string> Completed;
        public event EventHandler Canceled;

        public void SendCompleted(string accessToken) => Completed?.Invoke(this, accessToken);

        public void SendCanceled() => Canceled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A bubble that a bot speech panel shows: the panel fades its text in.
    /// </summary>
    public interface IBotSpeechBubble
    {
        View GetView();
        void SetTextOpacity(double opacity);
        void TextFadeTo(double opacity);
    }

    /// <summary>
    /// A view that can show itself as a grey skeleton while its content loads.
    /// </summary>
    public interface IPlaceholderable
    {
        void SetPlaceholder();
    }

    /// <summary>
    /// A platform language tag such as "pt-BR" or "zh_TW"; LanguageCode is its first part.
    /// </summary>
    public class PlatformCulture
    {
        public string LanguageCode { get; }

        public PlatformCulture(string platformCultureString)
        {
            LanguageCode = platformCultureString.Replace("_", "-").Split('-')[0];
        }
    }
}
