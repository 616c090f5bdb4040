using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Views.Behaviors;

namespace MITEVEX.Views.Views.Algos.Parameters;

public class WickCatcherParametersView : UserControl
{
    public WickCatcherParametersView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup; the constructor always loads it.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
