/*
 * Avalonia user control code-behind.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Billing
{
    public partial class UsageByUserView : UserControl
    {
        public UsageByUserView ()
        {
            // Builds the controls declared in the paired markup file.
            InitializeComponent();
        }
    }
}
