/*
 * Avalonia user control code-behind with no logic of its own.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Billing
{
    public partial class UsageByExchangeView : UserControl
    {
        public UsageByExchangeView ()
        {
            InitializeComponent();
        }
    }
}
