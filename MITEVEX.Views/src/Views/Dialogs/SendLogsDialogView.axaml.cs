/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dialogs
{
    public partial class SendLogsDialogView : UserControl
    {
        public SendLogsDialogView()
        {
            // Builds the controls from the markup; named controls exist only afterwards.
            InitializeComponent();
        }
    }
}
