/*
 * Code-behind for a user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.PremiumButton
{
    public partial class PremiumBannerView : UserControl
    {
        public PremiumBannerView()
        {
            InitializeComponent(true);
        } 
    }
}
