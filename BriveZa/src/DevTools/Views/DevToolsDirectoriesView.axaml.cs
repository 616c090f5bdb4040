/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BriveZa.DevTools.Views;

public partial class DevToolsDirectoriesView : UserControl
{
    public DevToolsDirectoriesView()
    {
        // Without this call the control shows nothing from its markup.
        InitializeComponent();
    }
}
