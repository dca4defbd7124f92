/*
 * A Xamarin.Forms resource dictionary whose entries are declared in its paired XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ValtaNor.Xamarin.Forms;

namespace Hermes.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HermesStyleResources : ResourceDictionary
    {
        public HermesStyleResources()
        {
            // Loads the XAML-declared entries; without this call the dictionary stays empty.
            InitializeComponent();            
        }
    }
}
