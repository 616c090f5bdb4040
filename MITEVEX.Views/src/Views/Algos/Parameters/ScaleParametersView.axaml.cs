/*
 * Avalonia user control whose content comes entirely from its XAML markup, loaded when
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Algos.Parameters;

public partial class ScaleParametersView : UserControl
{
#pragma warning disable CS8618 // Non-nullable field must contain a value.

    public ScaleParametersView()
    {
        // Builds the XAML-defined content onto this instance.
        AvaloniaXamlLoader.Load(this);
    }
    
#pragma warning restore CS8618 // Non-nullable field must contain a value.
}
