using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.System;

/// <summary>
/// Standalone live view of the system "nanny" UI — tabs with the
/// CPU / Memory / GC / Storage gauges.
/// </summary>
public partial class SystemNannyView : UserControl
{
    public SystemNannyView()
    {
        // Loads the tabs; each gauge view takes a SystemNannyViewModel property as DataContext.
        InitializeComponent();
    }
}
