/*
 * Avalonia user control whose constructor only builds its markup-declared layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.DMA.HistoricalFunding
{
    public partial class HistoricalFundingView : UserControl
    {
        public HistoricalFundingView()
        {
            // Creates the child controls declared in markup.
            InitializeComponent();
        }
    }
}
