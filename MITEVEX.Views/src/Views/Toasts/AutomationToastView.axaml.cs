/*
 * Avalonia user control whose constructor loads its markup-defined content.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Toasts;

public partial class AutomationToastView : UserControl
{
    public AutomationToastView()
    {
        // Without this call the control shows none of its markup.
        InitializeComponent();
    }
}
