/*
 * Code-behind for a help user control whose layout is defined in markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Help
{
    public partial class HelpView : UserControl
    {
        public HelpView()
        {
            // Passing true has the generated initializer load the paired XAML.
            this.InitializeComponent(true);
        }
    }
}
