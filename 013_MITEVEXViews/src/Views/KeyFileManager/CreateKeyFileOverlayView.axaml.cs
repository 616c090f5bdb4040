using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;

namespace MITEVEX.Views.Views.KeyFileManager;

public class CreateKeyFileOverlayView : UserControl
{
    public CreateKeyFileOverlayView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips XAML loading, so no overlay content is built.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public new void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
