/*
 * Gathers helpers shared by the Forms code: resource lookup, parent search, action sheets, screen
 * and safe-area values, the library's colours, and small extensions for gestures, fades, tolerant
 * comparison and layout positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValtaNor.Core;
using Xamarin.Forms;

namespace ValtaNor.Xamarin.Forms
{
    public static class FormsUtils
    {
        /// <summary>
        /// Rises from 0 to 1 over the first half and falls back to 0 over the second, with cubic
        /// easing each way: one pulse per animation cycle.
        /// </summary>
        public static readonly Easing CubicInOutOutIn = new Easing(t => t < 0.5 ? Easing.CubicInOut.Ease(t * 2) : Easing.CubicInOut.Ease((1 - t) * 2));

        /// <summary>
        /// A resource of the application, merged dictionaries included, with OnPlatform and OnIdiom
        /// values resolved for this device; default(T) when absent.
        /// </summary>
        public static T GetResource<T>(string key)
        {
            // A missing key gives default(T): null for a reference type, 0 for a double.
            if (!Application.Current.Resources.TryGetValue(key, out var value))
                return default(T);
            switch (value)
            {
                case OnPlatform<T> onPlatform:
                    return onPlatform;
                case OnIdiom<T> onIdiom:
                    return onIdiom;
                default:
                    // A stored value of another type makes this cast throw.
                    return (T)value;
            }
        }

        public static T FindParent<T>(Element element) where T : Element
        {
            // The search starts at the parent, so the element itself is never returned. A null
            // element, or no match, gives null.
            for (var parent = element?.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is T found)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Shows the entries in the page's action sheet and runs the chosen entry's action.
        /// </summary>
        public static async Task DisplayActionSheet(string title, string cancel, IEnumerable<MoreMenuEntry> entries, MoreMenuEntry destructive, Page page)
        {
            // Null entries count as none. The list is enumerated once and used for both the texts
            // and the lookup.
            var all = (entries ?? Enumerable.Empty<MoreMenuEntry>()).ToList();
            var chosen = await page.DisplayActionSheet(title, cancel, destructive?.Text, all.Select(e => e.Text).ToArray());
            // A dismissed sheet gives null, and the cancel button gives its own text; neither runs
            // anything.
            if (chosen == null || chosen == cancel)
                return;
            // The destructive entry is checked first, so it wins over an entry with the same text;
            // among duplicate texts, the first entry wins.
            var entry = destructive?.Text == chosen ? destructive : all.FirstOrDefault(e => e.Text == chosen);
            // An entry with no action, or a text that matched nothing, does nothing.
            entry?.Action?.Invoke();
        }
    }

    /// <summary>
    /// Its text and action are fixed at construction, unlike OptionEntry, whose text and action can
    /// be set afterwards.
    /// </summary>
    public class MoreMenuEntry
    {
        public string Text { get; }
        public Action Action { get; }

        public MoreMenuEntry(string text, Action action)
        {
            Text = text;
            Action = action;
        }
    }

    public class OptionEntry
    {
        public string Text { get; set; }
        public Action Action { get; set; }
    }

    /// <summary>
    /// The width is asked of the IScreen registered with DependencyService each time it is read;
    /// MainActivity registers Screen for it.
    /// </summary>
    public static class ScreenArea
    {
        /// <summary>The screen width in device-independent units.</summary>
        public static double DisplayScreenWidth => DependencyService.Get<IScreen>().GetDisplayScreenWidth();
    }

    /// <summary>
    /// The insets that the system bars take at the top and bottom of the screen; bound in XAML.
    /// </summary>
    public class SafeArea : BindableObject
    {
        /// <summary>
        /// There is a single shared instance, so bindings and the code that sets the insets use the
        /// same object. Both insets start at 0.
        /// </summary>
        public static SafeArea Instance { get; } = new SafeArea();

        public static readonly BindableProperty TopProperty = BindableProperty.Create(nameof(Top), typeof(double), typeof(SafeArea), 0.0);
        public static readonly BindableProperty BottomProperty = BindableProperty.Create(nameof(Bottom), typeof(double), typeof(SafeArea), 0.0);

        public double Top { get => (double)GetValue(TopProperty); set => SetValue(TopProperty, value); }
        public double Bottom { get => (double)GetValue(BottomProperty); set => SetValue(BottomProperty, value); }
    }

    public static class TelralorColors
    {
        public static readonly Color ControlTint = Color.FromHex("#1E88E5");
        public static readonly Color StrongDarkTextColor = Color.FromHex("#212121");
        public static readonly Color BotSpeechBubbleBackground = Color.FromHex("#F1F0F0");
        public static readonly Color InvertedControlTextColor = Color.White;
    }

    public static class Extensions
    {
        public static T GetValue<T>(this BindableObject bindable, BindableProperty property)
        {
            return (T)bindable.GetValue(property);
        }

        public static void AddTapHandler(this View view, EventHandler handler)
        {
            // Each call adds a new recognizer, so adding the same handler twice makes it run twice
            // per tap.
            var tap = new TapGestureRecognizer();
            tap.Tapped += handler;
            view.GestureRecognizers.Add(tap);
        }

        public static Task FadeIn(this VisualElement element, uint length = Constants.MediumAnimationDurationMillis, Easing easing = null)
        {
            // The element is made visible first so the fade can be seen; an element already at
            // opacity 1 just becomes visible.
            element.IsVisible = true;
            return element.FadeTo(1, length, easing);
        }

        public static async Task FadeOut(this VisualElement element, uint length = Constants.MediumAnimationDurationMillis, Easing easing = null)
        {
            await element.FadeTo(0, length, easing);
            // The element is hidden only after the fade completes, so it stays visible while
            // fading.
            element.IsVisible = false;
        }

        public static bool AboutEquals(this double value, double other)
        {
            // The tolerance is absolute: 0.1 + 0.2 equals 0.3 here, while 1.0 and 1.00001 do not.
            return Math.Abs(value - other) < 1e-6;
        }

        public static double ThickestSide(this Thickness thickness)
        {
            // Thickness(1, 4, 2, 3) gives 4.
            return Math.Max(Math.Max(thickness.Left, thickness.Right), Math.Max(thickness.Top, thickness.Bottom));
        }

        /// <summary>
        /// Where the descendant's top-left corner lies within this ancestor.
        /// </summary>
        public static Point GetLocationInAncestor(this VisualElement ancestor, VisualElement descendant)
        {
            double x = 0, y = 0;
            // The offsets of the descendant and of each parent up to, but not including, the
            // ancestor are summed, translations included. A child at (10, 5) in a layout at (0,
            // 40) gives (10, 45). If the ancestor is not above the descendant, the sum runs to the
            // root.
            for (Element e = descendant; e != null && e != ancestor; e = e.Parent)
            {
                if (e is VisualElement v)
                {
                    x += v.X + v.TranslationX;
                    y += v.Y + v.TranslationY;
                }
            }
            return new Point(x, y);
        }
    }
}
