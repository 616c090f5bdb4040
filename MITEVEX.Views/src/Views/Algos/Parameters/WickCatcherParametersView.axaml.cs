/*
 * Avalonia user control whose content is defined entirely by its paired XAML markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Views.Behaviors;

namespace MITEVEX.Views.Views.Algos.Parameters;

public partial class WickCatcherParametersView : UserControl
{
    public WickCatcherParametersView()
    {
        // Builds the control's XAML-defined content, so it must run before that content is used.
        InitializeComponent();
    }
}
