/*
 * Avalonia control code-behind whose constructor only loads its markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations;

public partial class CreateAutomationOverlayView : UserControl
{
    public CreateAutomationOverlayView()
    {
        // Builds the controls declared in the paired AXAML file.
        InitializeComponent();
    }
}
