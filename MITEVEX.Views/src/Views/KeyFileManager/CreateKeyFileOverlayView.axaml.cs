/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;

namespace MITEVEX.Views.Views.KeyFileManager;

public partial class CreateKeyFileOverlayView : UserControl
{
    public CreateKeyFileOverlayView()
    {
        InitializeComponent();
    }
}
