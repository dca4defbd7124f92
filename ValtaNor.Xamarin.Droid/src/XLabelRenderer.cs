using Android.Content;
using Android.Util;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ALabel = Android.Widget.TextView;

namespace ValtaNor.Xamarin.Droid
{
    public class XLabelRenderer : LabelRenderer
    {        
        public XLabelRenderer(Context context)
            : base(context)
        {
        }

        public override SizeRequest GetDesiredSize(int widthConstraint, int heightConstraint)
        {
            // Element.Text is copied into the native view before each measurement, so the size is
            // computed from the current text. A label of formatted text keeps the spans the base
            // renderer set.
            if (Element.FormattedText == null)
            {
                UpdateText();
            }

            return base.GetDesiredSize(widthConstraint, heightConstraint);
        }

        private void UpdateText()
        {
            Control.Text = Element.Text;
        }
    }
}
