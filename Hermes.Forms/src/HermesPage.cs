using System.Collections.Generic;
using Xamarin.Forms;

namespace Hermes.Forms
{
    /// <summary>
    /// Base of the app's pages. Between Setup and Clean it follows the language setting and
    /// hands each change to OnLanguageChange.
    /// </summary>
    public class HermesPage : ContentPage
    {
        public virtual void Setup()
        {
            Settings.Changed -= OnSettingsChanged;
            Settings.Changed += OnSettingsChanged;
        }

        public virtual void Clean()
        {
            Settings.Changed -= OnSettingsChanged;
        }

        public virtual bool HasNavigationBar() => true;

        /// <summary>Shows a stand-in navigation bar while a push without one runs.</summary>
        public virtual void ShowFakeNavBar(bool isVisible)
        {
        }

        protected virtual void OnLanguageChange(string oldValue = null, string newValue = null)
        {
        }

        protected T GetValue<T>(BindableProperty property) => (T)GetValue(property);

        void OnSettingsChanged(string key, object oldValue, object newValue)
        {
            if (key == Settings.LanguageKey)
                OnLanguageChange(oldValue as string, newValue as string);
        }
    }

    /// <summary>
    /// A page shown modally, with toolbar items on the left (iOS). It follows the language
    /// setting while it is shown.
    /// </summary>
    public class ModalPage : HermesPage
    {
        public IList<ToolbarItem> LeftToolbarItems { get; } = new List<ToolbarItem>();

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Setup();
        }

        protected override void OnDisappearing()
        {
            Clean();
            base.OnDisappearing();
        }
    }
}
