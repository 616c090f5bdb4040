/*
 * Avalonia user control code-behind whose layout is defined in its paired markup file.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.System;

public partial class StorageUsageView : UserControl
{
    public StorageUsageView()
    {
        // Loads the markup-defined child controls; without this call the control renders empty.
        InitializeComponent();
    }
}
