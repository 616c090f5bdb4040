/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Banner
{
    public partial class BannerView : UserControl
    {
        public BannerView()
        {
            InitializeComponent();
        }
    }
}
