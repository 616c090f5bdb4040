/*
 * Avalonia user control whose constructor builds its interface from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.TaskManager.Widgets.System;

public partial class CPUUsageView : UserControl
{
    public CPUUsageView()
    {
        InitializeComponent();
    }
    
}
