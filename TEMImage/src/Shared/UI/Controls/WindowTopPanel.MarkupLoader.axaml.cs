using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Shared.Localization;
using TEMImage.Shared.Utilities.UIConverters;
using TEMImage.Shared.UI.ContextMenu;

namespace TEMImage.Shared.UI.Controls;

/// <summary>
/// Shared top panel user control with notification, status indicator, start button, and burger menu.
/// </summary>
public partial class WindowTopPanel : UserControl
{
    /// <summary>
    /// Builds the control's visual tree from its paired XAML file; theme resources and converters
    /// it references must resolve when loaded, or loading throws.
    /// </summary>
    public WindowTopPanel()
    {
        // Must run before any named child is looked up.
        AvaloniaXamlLoader.Load(this);
    }
}
