using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.SideBar;

/// <summary>
/// Compiled view for <see cref="MITEVEX.ViewModels.SideBar.ApiKeySideBarItemViewModel"/>.
/// </summary>
public partial class ApiKeySideBarItemView : UserControl
{
    public ApiKeySideBarItemView()
    {
        this.InitializeComponent();
    }
}
