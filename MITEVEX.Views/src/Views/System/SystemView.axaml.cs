/*
 * Avalonia user control whose constructor loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.System;

public partial class SystemView : UserControl
{
    public SystemView()
    {
        InitializeComponent();
    }
}
