/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Automations.Actions
{
    public partial class AddEditTradeActionView : UserControl
    {
        public AddEditTradeActionView()
        {
            // Without this call, the control would show none of its markup.
            InitializeComponent();
        }
    }
}
