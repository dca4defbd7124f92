// Stand-in for Mono.Android's Android.Widget and Android.Text: text views, buttons, spinners, check
// boxes and images keep what is set on them. Text is measured as half the text size per character.
using System;
using System.Collections;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using Android.Views;

namespace Android.Widget
{
    /// <summary>
    /// Widgets keep what is set on them, and the only behaviour beyond that is event raising on
    /// change, logging of shown text and a rough text measure that layout code can read back.
    /// </summary>
    public enum Orientation { Vertical = 1 }

    public enum SpinnerMode { Dropdown = 1 }

    public class TextView : View
    {
        public enum BufferType { Normal = 0, Spannable = 1 }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, Android.Views.InputMethods.ImeAction actionId, KeyEvent e)
            {
                Handled = handled;
                ActionId = actionId;
                Event = e;
            }

            public bool Handled { get; set; }
            public Android.Views.InputMethods.ImeAction ActionId { get; }
            public KeyEvent Event { get; }
        }

        string text = string.Empty;

        public TextView(Context context) : base(context) { }

        public string Text
        {
            get => text;
            set
            {
                var before = text;
                text = value ?? string.Empty;
                // Listeners and the log hear only a real change here, while Android's setText
                // notifies text watchers even when the new text equals the old.
                if (before != text)
                {
                    TextChanged?.Invoke(this, new TextChangedEventArgs(text));
                    Show();
                }
            }
        }

        public float TextSize { get; set; } = 14;
        public Typeface Typeface { get; set; } = Typeface.Default;
        public ColorStateList TextColors { get; private set; } = new ColorStateList(new[] { new int[0] }, new[] { Color.Black.ToArgb() });
        public int LinkTextColor { get; private set; }
        public int MaxLines { get; private set; } = int.MaxValue;
        public bool AllCaps { get; private set; }
        public TextUtils.TruncateAt Ellipsize { get; set; }
        public BreakStrategy BreakStrategy { get; set; }
        public Text.Method.IMovementMethod MovementMethod { get; set; }
        public int MinWidth { get; private set; }
        public int MinHeight { get; private set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        public void SetText(string value, BufferType type) => Text = value;

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            Show();
        }

        /// <summary>What a text on screen reads, logged so that a reader of the log sees the screen.</summary>
        void Show()
        {
            if (IsShown && !string.IsNullOrWhiteSpace(text))
                Util.Log.Info("Screen", text);
        }

        public void SetText(Java.Lang.ICharSequence value, BufferType type) => Text = value?.ToString();

        public void SetTextSize(Util.ComplexUnitType unit, float size) => TextSize = unit == Util.ComplexUnitType.Px ? size : size * Resources.DisplayMetrics.Density;
        public void SetTextColor(ColorStateList colors) => TextColors = colors;
        public void SetTextColor(Color color) => TextColors = new ColorStateList(new[] { new int[0] }, new[] { color.ToArgb() });
        public void SetLinkTextColor(Color color) => LinkTextColor = color;
        /// <summary>
        /// Ignored in this stub; Android sets the hint colour.
        /// </summary>
        public void SetHintTextColor(Color color) { }
        public void SetMaxLines(int maxLines) => MaxLines = maxLines;
        public void SetAllCaps(bool allCaps) => AllCaps = allCaps;
        public void SetMinWidth(int minWidth) => MinWidth = minWidth;
        public void SetMinHeight(int minHeight) => MinHeight = minHeight;

        /// <summary>The action of a view that nobody listens to, as the widget itself would take it.</summary>
        internal Action<Android.Views.InputMethods.ImeAction> DefaultEditorAction;

        /// <summary>What the keyboard's action key sends: to the listener if there is one, as on Android where a listener replaces the default.</summary>
        public bool OnEditorAction(Android.Views.InputMethods.ImeAction actionId, KeyEvent e = null)
        {
            if (EditorAction == null)
            {
                DefaultEditorAction?.Invoke(actionId);
                return DefaultEditorAction != null;
            }
            var args = new EditorActionEventArgs(false, actionId, e);
            EditorAction(this, args);
            return args.Handled;
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            var charWidth = TextSize * 0.5;
            var lineWidth = Text.Length * charWidth;
            var maxWidth = MeasureSpec.GetMode(widthMeasureSpec) == MeasureSpecMode.Unspecified ? double.MaxValue : MeasureSpec.GetSize(widthMeasureSpec);
            var lines = Math.Max(1, Math.Min(MaxLines, (int)Math.Ceiling(lineWidth / Math.Max(maxWidth, charWidth))));
            // Fourteen-pixel text of ten characters is 70 wide; at AtMost 40 that gives
            // ceil(70/40)=2 lines, a width of 40 and a height of ceil(2*14*1.2)=34, with no real
            // font metrics or word breaks as on Android.
            SetMeasuredDimension((int)Math.Ceiling(Math.Max(MinWidth, Math.Min(lineWidth, maxWidth))), (int)Math.Ceiling(Math.Max(MinHeight, lines * TextSize * 1.2)));
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class CompoundButton : Button
    {
        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) => IsChecked = isChecked;
            public bool IsChecked { get; }
        }

        bool isChecked;

        public CompoundButton(Context context) : base(context) { }


        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        public int ImageResource { get; private set; }
        public ColorFilter ColorFilter { get; private set; }

        public void SetImageResource(int resId) => ImageResource = resId;
        public void SetColorFilter(Color color) => ColorFilter = new PorterDuffColorFilter(color, PorterDuff.Mode.SrcAtop);
        public void SetColorFilter(ColorFilter filter) => ColorFilter = filter;
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }

        public Graphics.Drawables.Drawable IndeterminateDrawable { get; set; } = new Graphics.Drawables.Drawable();
        public Graphics.Drawables.Drawable ProgressDrawable { get; set; } = new Graphics.Drawables.Drawable();
        public int Progress { get; set; }
        public int Max { get; set; } = 100;
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public Orientation Orientation { get; set; }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
    }

    public interface ISpinnerAdapter { }

    public class ArrayAdapter : Java.Lang.Object, ISpinnerAdapter
    {
        /// <summary>
        /// The context and resource id are ignored here; Android keeps both to inflate item views.
        /// </summary>
        public ArrayAdapter(Context context, int textViewResourceId, IList objects)
        {
            Items = objects;
        }

        public IList Items { get; }
        public int Count => Items.Count;
    }

    public class AdapterView : ViewGroup
    {
        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(int position) => Position = position;
            public int Position { get; }
        }

        public AdapterView(Context context) : base(context) { }
    }

    public class Spinner : AdapterView
    {
        public Spinner(Context context, SpinnerMode mode) : base(context) { }

        public ISpinnerAdapter Adapter { get; set; }

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        /// <summary>
        /// Raises ItemSelected at once on every call, with no range check, while Android reports a
        /// selection only when it changes, and after layout.
        /// </summary>
        public void SetSelection(int position)
        {
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(position));
        }
    }
}

namespace Android.Text
{
    public enum BreakStrategy { HighQuality = 1 }

    [Flags]
    public enum FromHtmlOptions { ModeCompact = 63 }

    public static class TextUtils
    {
        public enum TruncateAt { End }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string text) => Text = text;
        public string Text { get; }
    }

    public class TextPaint : Graphics.Paint
    {
    }

    public interface ISpanned : Java.Lang.ICharSequence { }

    /// <summary>HTML as a spanned text: its plain text, with the markup kept.</summary>
    public class SpannedString : Java.Lang.Object, ISpanned
    {
        readonly string text;
        public SpannedString(string html)
        {
            Html = html;
            // Every tag is simply dropped, so a br or p gives no line break, unlike Android's
            // Html.fromHtml.
            text = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(html ?? string.Empty, "<[^>]*>", string.Empty));
        }

        public string Html { get; }
        public override string ToString() => text;
    }

    public static class Html
    {
        public static ISpanned FromHtml(string source) => new SpannedString(source);
        public static ISpanned FromHtml(string source, FromHtmlOptions flags) => new SpannedString(source);
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod { }

    public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
    {
        public static LinkMovementMethod Instance { get; } = new LinkMovementMethod();
    }
}

namespace Android.Text.Format
{
    public static class DateFormat
    {
        /// <summary>Follows the system culture's short time pattern.</summary>
        public static bool Is24HourFormat(Context context) => !System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("t");
    }
}
