using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.SideBar;

/// <summary>
/// Compiled view for <see cref="MITEVEX.ViewModels.SideBar.ApiKeySideBarItemViewModel"/>.
/// </summary>
public class ApiKeySideBarItemView : UserControl
{
    public ApiKeySideBarItemView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// With loadXaml false the markup is not loaded, leaving the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
