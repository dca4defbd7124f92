using Android.Content;
using Android.Views.InputMethods;
using Android.Widget;
using ValtaNor.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using EntryRenderer = Xamarin.Forms.Platform.Android.EntryRenderer;

namespace ValtaNor.Xamarin.Droid
{
	/// <summary>   An entry, which ends editing on clicking the keyboard send button. </summary>
	/// <seealso cref="EntryRenderer"/>
	public class TelralorEntryRenderer : EntryRenderer
	{
		/// <inheritdoc/>
		public TelralorEntryRenderer(Context context) : base(context)
		{
		}

		/// <inheritdoc/>
		protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
		{
			base.OnElementChanged(e);
			if (Element == null) { return; }
            // Removed first, so a renderer reused for another element listens once.
            Control.EditorAction -= OnControlEditorAction;
            Control.EditorAction += OnControlEditorAction;

            /* Fix Android before Lollipop having too transparent placeholder text on grey background */
            if ((int)Android.OS.Build.VERSION.SdkInt < 21)
            {
                Control.SetHintTextColor(Color.FromHex("#aaaaaa").ToAndroid());
            }
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (Control != null)
                Control.EditorAction -= OnControlEditorAction;

            base.Dispose(disposing);
        }

        void OnControlEditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            ImeAction actionId = e.ActionId;
            // ImeNull with Enter covers hardware keyboards and IMEs that send no action id.
            // e.Event can be null for other ImeNull cases, which complete nothing.
            if (actionId == ImeAction.Done || actionId == ImeAction.Go || actionId == ImeAction.Search || actionId == ImeAction.Send || (actionId == ImeAction.ImeNull && e.Event?.KeyCode == Android.Views.Keycode.Enter))
            {
                // The cast assumes every Entry using this renderer is a TelralorEntry.
                if (((TelralorEntry)this.Element).EnterUnfocus)
                {
                    this.Element.Unfocus();
                }
                ((IEntryController)this.Element).SendCompleted();
            }
            // Every editor action is marked handled, so the default IME behaviour never runs for
            // any action.
            e.Handled = true;
        }
	}
}
