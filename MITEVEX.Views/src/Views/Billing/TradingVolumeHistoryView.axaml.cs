/*
 * Avalonia user control code-behind whose constructor only builds the paired markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Billing
{
    public partial class TradingVolumeHistoryView : UserControl
    {
        public TradingVolumeHistoryView ()
        {
            InitializeComponent();
        }
    }
}
