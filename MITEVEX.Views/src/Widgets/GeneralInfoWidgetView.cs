/*
 * User control code-behind whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Widgets;

public partial class GeneralInfoWidgetView : UserControl
{
    public GeneralInfoWidgetView()
    {
        // Without this call, the control has no content.
        InitializeComponent();
    }
}
