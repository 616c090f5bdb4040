/*
 * Avalonia user control whose layout is declared in its paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Styling;
using MITEVEX.ViewModels.ViewModels.SideBar;

namespace MITEVEX.Views.Views.SideBar;

public partial class SideBarView : UserControl
{
    public SideBarView()
    {
        // Builds the markup's controls; anything that uses them must come after.
        InitializeComponent();
    }
}
