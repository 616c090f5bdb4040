/*
 * Avalonia user control with no code-behind logic beyond loading its markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Help
{
    public partial class ContactSupportView : UserControl
    {
        public ContactSupportView()
        {
            // Builds the controls declared in the paired XAML markup.
            InitializeComponent();
        }
    }
}
