/*
 * Drives the shared ValtaNor.Xamarin.Forms controls and their Android renderers through the
 * AppFixture of the App collection, so every view is created, shown and read inside app.OnMain on
 * the app's main thread. The helpers Texts and Native read back what a chat panel shows and the
 * native view a renderer made. With them the tests check chat options, wrap-layout geometry,
 * action sheets answered through Dialogs, touch and keyboard handling, span and picker
 * propagation, and resource lookup by TranslateExtension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hermes.Forms;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Hermes.Tests
{
    /// <summary>The rules of ValtaNor.Xamarin.Forms and its Android renderers that the app's jobs rest on, on the app's main thread.</summary>
    [Collection("App")]
    public class LibraryTests
    {
        /// <summary>
        /// All tests of the App collection share this one fixture, so state such as Settings and
        /// pending dialogs carries over between them.
        /// </summary>
        readonly AppFixture app;

        public LibraryTests(AppFixture app) => this.app = app;

        /// <summary>
        /// Reads only the labels under ChatPanel, which is where a chosen option and the cancel
        /// speech remain as text.
        /// </summary>
        static List<string> Texts(ChatView chat) => AppFixture.Descendants(chat.ChatPanel).OfType<Label>().Select(l => l.Text).ToList();

        [Fact]
        public void ChatOptionsSayTheChoiceRunItsActionAndCanBeCancelled()
        {
            // The view is built on the main thread and shown before the handlers are attached, so
            // the events counted are only those of the options below.
            var chat = app.OnMain(() => new ChatView());
            var events = new List<string>();
            app.OnMain(() =>
            {
                Platform.Show(chat, Xamarin.Forms.Forms.Context);
                chat.OptionsDisplayed += () => events.Add("displayed");
                chat.OptionSelected += () => events.Add("selected");
            });

            // AddOptions returns a task whose result is the buttons it added, in entry order. The
            // second entry has no action, so choosing it would run nothing.
            var shown = app.OnMain(() => chat.AddOptions(new OptionEntry { Text = "Yes", Action = () => events.Add("yes") }, new OptionEntry { Text = "No" }));
            var buttons = shown.Result.ToList();
            Assert.Equal(new[] { "Yes", "No" }, buttons.Cast<Button>().Select(b => b.Text));

            app.Tap(chat, "Yes");
            // Order matters here: displayed fires when the buttons appear, selected fires on the
            // tap, and the entry's action runs last. The choice then stays only as a label, with
            // no button left.
            Assert.Equal(new[] { "displayed", "selected", "yes" }, events);
            Assert.Equal(new[] { "Yes" }, app.OnMain(() => Texts(chat)));
            Assert.Empty(app.OnMain(() => AppFixture.Descendants(chat).OfType<Button>()));

            app.OnMain(() => chat.AddOptions(new OptionEntry { Text = "Again" }).Result);
            // The first cancel takes the open Again choice and adds CancelSpeech. The second finds
            // nothing open and adds neither text nor a selected event, which gives two selections
            // in all.
            app.OnMain(() => chat.CancelUserAction());
            app.OnMain(() => chat.CancelUserAction());
            Assert.Equal(new[] { "Yes", chat.CancelSpeech }, app.OnMain(() => Texts(chat)));
            Assert.Equal(2, events.Count(e => e == "selected"));
        }

        [Fact]
        public void WrapLayoutWrapsRowsWithSpacingAndAlignment()
        {
            var frames = app.OnMain(() =>
            {
                var layout = new WrapLayout { HorizontalSpacing = 10, VerticalSpacing = 5, ChildrenAlignment = LayoutAlignment.Center };
                for (var i = 0; i < 3; i++)
                    layout.Children.Add(new BoxView { WidthRequest = 40, HeightRequest = 20 });
                Platform.Show(layout, Xamarin.Forms.Forms.Context);
                // Measured with width 100 and unbounded height, two 40-wide boxes plus 10 spacing
                // fill 90. The rows are therefore 90 wide and 20 + 5 + 20 = 45 tall.
                var size = layout.Measure(100, double.PositiveInfinity).Request;
                layout.Layout(new Rectangle(0, 0, 100, size.Height));
                return layout.Children.Select(c => c.Bounds).Append(new Rectangle(Point.Zero, size)).ToList();
            });
            // Centring puts the 90-wide first row at (100 - 90) / 2 = 5, and its second box at 5 +
            // 40 + 10 = 55. The third box wraps to y 20 + 5 = 25 and is centred alone at (100 -
            // 40) / 2 = 30.
            Assert.Equal(new Rectangle(5, 0, 40, 20), frames[0]);
            Assert.Equal(new Rectangle(55, 0, 40, 20), frames[1]);
            Assert.Equal(new Rectangle(30, 25, 40, 20), frames[2]);
            Assert.Equal(new Size(90, 45), frames[3].Size);
        }

        [Fact]
        public void ActionSheetRunsOnlyTheChosenEntry()
        {
            var ran = new List<string>();
            var page = app.OnMain(() => new ContentPage());
            app.OnMain(() => Platform.Show(page, Xamarin.Forms.Forms.Context));
            var entries = new[] { new MoreMenuEntry("Share", () => ran.Add("share")), new MoreMenuEntry("Open", () => ran.Add("open")) };
            var destructive = new MoreMenuEntry("Remove", () => ran.Add("remove"));

            // The sheet's buttons list the entries first, then the destructive entry, then cancel.
            var sheet = app.OnMain(() => FormsUtils.DisplayActionSheet("Article", "Cancel", entries, destructive, page));
            var dialog = Dialogs.Pending.Last();
            Assert.Equal(new[] { "Share", "Open", "Remove", "Cancel" }, dialog.Buttons);
            Dialogs.Answer("Open");
            // Waiting on the sheet's task lets the chosen entry run before the next sheet is
            // opened.
            sheet.Wait(TimeSpan.FromSeconds(5));

            // Null entries and a null destructive entry still give a sheet that cancel can close,
            // and closing it runs nothing.
            sheet = app.OnMain(() => FormsUtils.DisplayActionSheet("Article", "Cancel", null, null, page));
            Dialogs.Answer("Cancel");
            sheet.Wait(TimeSpan.FromSeconds(5));
            Assert.Equal(new[] { "open" }, ran);
        }

        /// <summary>The native view of the control, which the app shows through its registered renderer.</summary>
        TNative Native<TNative>(VisualElement control) where TNative : Android.Views.View => app.OnMain(() =>
        {
            // Renderer types differ from control to control, so the Control property is reached
            // dynamically and then cast to the expected native type.
            var renderer = Platform.Show(control, Xamarin.Forms.Forms.Context);
            return (TNative)((dynamic)renderer).Control;
        });

        [Fact]
        public void AnEntryCompletesOnItsKeyAndAButtonClicksOnlyWhereTheFingerIsLifted()
        {
            var entry = app.OnMain(() => new TelralorEntry());
            var completed = 0;
            entry.Completed += (s, e) => completed++;
            var editText = Native<Android.Widget.EditText>(entry);
            // A keyboard may send an action with no key event; only the Enter key completes.
            app.OnMain(() => editText.OnEditorAction(Android.Views.InputMethods.ImeAction.ImeNull));
            app.OnMain(() => editText.OnEditorAction(Android.Views.InputMethods.ImeAction.ImeNull, new Android.Views.KeyEvent(Android.Views.Keycode.Enter)));
            Assert.Equal(1, completed);

            var button = app.OnMain(() => new TelralorButton { Text = "Save" });
            var clicks = 0;
            button.ClickedCustom += (s, e) => clicks++;
            var native = Native<Android.Widget.Button>(button);
            // Sends a down at (50, 20) followed by an up at the given x, both delivered to the
            // native button on the main thread.
            void Press(float upX) => app.OnMain(() =>
            {
                native.DispatchTouchEvent(new Android.Views.MotionEvent(Android.Views.MotionEventActions.Down, 50, 20));
                native.DispatchTouchEvent(new Android.Views.MotionEvent(Android.Views.MotionEventActions.Up, upX, 20));
            });
            // The button's bounds are set by hand to 100 by 40, so an up at x 150 falls outside
            // them and one at 50 falls inside.
            app.OnMain(() => { native.Right = 100; native.Bottom = 40; });
            Press(150);
            Assert.Equal(0, clicks);
            Press(50);
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void FormattedTextAndLaterPickerItemsReachTheNativeViews()
        {
            var label = app.OnMain(() => new Label { FormattedText = new FormattedString { Spans = { new Span { Text = "Daily " }, new Span { Text = "news" } } } });
            var textView = Native<Android.Widget.TextView>(label);
            // The text is read after the renderer has been measured, so it reflects the spans as
            // the renderer applied them.
            app.OnMain(() => Platform.GetRenderer(label).GetDesiredSize(1000, 1000));
            Assert.Equal("Daily news", app.OnMain(() => textView.Text));

            var picker = app.OnMain(() => new TelralorPicker());
            var spinner = Native<Android.Widget.Spinner>(picker);
            app.OnMain(() =>
            {
                // The items are added after the renderer exists, so the spinner's adapter must
                // follow the list rather than copy it once.
                picker.Items.Add("07:00");
                picker.Items.Add("08:00");
                picker.SelectedIndex = 1;
            });
            Assert.Equal(new[] { "07:00", "08:00" }, app.OnMain(() => ((Android.Widget.ArrayAdapter)spinner.Adapter).Items.Cast<string>().ToArray()));
        }

        [Fact]
        public void TranslateTakesTheFirstResourceTypeThatHasTheKey()
        {
            // ResourceTypes and Culture are static and shared by the whole app, so they are saved
            // here and restored in finally.
            var types = TranslateExtension.ResourceTypes;
            var culture = TelralorResources.Culture;
            try
            {
                TranslateExtension.ResourceTypes = new[] { typeof(TelralorResources), typeof(AppResources) };
                TelralorResources.Culture = new System.Globalization.CultureInfo("ko");
                // Cancel is found in the first type, under the Korean culture. AppName is missing
                // there and comes from AppResources, and an unknown key comes back as itself.
                Assert.Equal("취소", new TranslateExtension { Text = "Cancel" }.ProvideValue(null));
                Assert.Equal(AppResources.AppName, new TranslateExtension { Text = "AppName" }.ProvideValue(null));
                Assert.Equal("NoSuchKey", new TranslateExtension { Text = "NoSuchKey" }.ProvideValue(null));
            }
            finally
            {
                TranslateExtension.ResourceTypes = types;
                TelralorResources.Culture = culture;
            }
        }
    }
}
