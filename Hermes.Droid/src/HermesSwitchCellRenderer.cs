/*
 * Renders switch cells with an end margin and, for HermesSwitchCell, a custom main-text colour and
 * size. GetCellCore builds the stock view, keeps it and its main TextView in fields, and applies
 * both settings. Later property changes reapply only the setting that changed, always to the view
 * from the latest GetCellCore call.
 */
using System.ComponentModel;
using Android.Views;
using Android.Widget;
using Hermes.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Hermes.Droid
{
    public class HermesSwitchCellRenderer : SwitchCellRenderer
    {
        private SwitchCellView View;
        private TextView MainView;

        protected override Android.Views.View GetCellCore(Cell item, Android.Views.View convertView, ViewGroup parent, Android.Content.Context context)
        {
            var view = base.GetCellCore(item, convertView, parent, context);
            View = view as SwitchCellView;

            if (View.LayoutParameters is ViewGroup.MarginLayoutParams layoutParams)
            {
                // The 10 is in density-independent units, so a density of 2.0 gives 20 pixels. The
                // params are assigned back so the view picks up the change.
                layoutParams.MarginEnd = (int) context.ToPixels(10);
                View.LayoutParameters = layoutParams;
            }

            // The main text is the first child of the view's second child; a layout with fewer
            // than two children there leaves MainView unset.
            if (View.GetChildAt(1) is LinearLayout linearLayout && linearLayout.ChildCount >= 2)
            {
                MainView = linearLayout.GetChildAt(0) as TextView;
            }
            
            UpdateTextColor();
            
            UpdateMainFontSize();

            return view;
        }

        protected override void OnCellPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnCellPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                case nameof(HermesSwitchCell.TextColor):
                    UpdateTextColor();
                    break;
                case nameof(HermesSwitchCell.MainFontSize):
                    UpdateMainFontSize();
                    break;
            }
        }
                
        private void UpdateTextColor()
        {
            if (View != null)
            {
                var hermesSwitchCell = Cell as HermesSwitchCell;
                // Color.Default means no colour was chosen, so the platform's colour stays.
                if (hermesSwitchCell is HermesSwitchCell && hermesSwitchCell.TextColor != Xamarin.Forms.Color.Default)
                {
                    View.SetMainTextColor(hermesSwitchCell.TextColor);
                }
            }
        }
        
        private void UpdateMainFontSize()
        {
            if (View != null)
            {
                var hermesSwitchCell = Cell as HermesSwitchCell;
                // Sizes are in dip. Zero or less leaves whatever size the text view already has.
                if (hermesSwitchCell is HermesSwitchCell && hermesSwitchCell.MainFontSize > 0)
                {
                    MainView.SetTextSize(Android.Util.ComplexUnitType.Dip, (float) hermesSwitchCell.MainFontSize);
                }
            }
        }
    }
}
