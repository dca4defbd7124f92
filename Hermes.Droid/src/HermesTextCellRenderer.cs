/*
 * Renders text cells so the main text follows the cell's TextColor and, for HermesTextCell, a
 * custom font size. GetCellCore builds the stock view, saves it with its main and detail
 * TextViews, and applies colour and size. Property changes reapply the matching setting to the
 * saved view. The first main text size seen is kept in a static field, shared by every instance
 * and used to undo custom sizes.
 */
using System.ComponentModel;
using Android.Views;
using Android.Widget;
using ValtaNor.Xamarin.Forms;
using Hermes.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;

namespace Hermes.Droid
{
    public class HermesTextCellRenderer : TextCellRenderer
    {
        private BaseCellView View;
        private TextView MainView;
        private TextView DetailView;
        // The main text's size as the platform first lays it out, before any cell changed it.
        private static float? DefaultMainTextSize;
        
        protected override AView GetCellCore(Cell item, AView convertView, ViewGroup parent, Android.Content.Context context)
        {
            var view = base.GetCellCore(item, convertView, parent, context);
            if (view is BaseCellView baseCellView)
            {
                View = baseCellView;
                // Main and detail texts are the first two children of the view's second child.
                if (View.GetChildAt(1) is LinearLayout linearLayout && linearLayout.ChildCount >= 2)
                {
                    MainView = linearLayout.GetChildAt(0) as TextView;
                    DetailView = linearLayout.GetChildAt(1) as TextView;
                }
            }

            FixMainTextColor();
            
            UpdateMainFontSize();

            return view;
        }

        protected override void OnCellPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnCellPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                // Text changes also lead here, so the colour is reapplied after the base handler
                // has reacted to the new text.
                case nameof(TextCell.Text):
                case nameof(TextCell.TextColor):
                    FixMainTextColor();
                    break;
                case nameof(HermesTextCell.MainFontSize):
                    UpdateMainFontSize();
                    break;
            }
        }

        private void FixMainTextColor()
        {
            if (View != null)
            {
                var textCell = Cell as TextCell;
                if (textCell != null)
                {
                    View.SetDefaultMainTextColor(Color.Default);
                    View.SetMainTextColor(textCell.TextColor);
                }
            }
        }
        
        private void UpdateMainFontSize()
        {
            if (View != null)
            {
                // Captured only once, from the first view built. TextSize is in pixels, which is
                // why the reset below uses the Px unit.
                DefaultMainTextSize = DefaultMainTextSize ?? MainView.TextSize;
                var hermesTextCell = Cell as HermesTextCell;
                // Zero or negative gives the platform's default size, also to a recycled view.
                if (hermesTextCell is HermesTextCell && hermesTextCell.MainFontSize > 0)
                {
                    // Example: MainFontSize 18 on a density of 3.0 gives 54 pixels, and a later
                    // size of 0 restores the captured pixel value.
                    MainView.SetTextSize(Android.Util.ComplexUnitType.Dip, (float) hermesTextCell.MainFontSize);
                }
                else
                {
                    MainView.SetTextSize(Android.Util.ComplexUnitType.Px, DefaultMainTextSize.Value);
                }
            }
        }
    }
}
