/*
 * Avalonia user control whose only code loads its layout from the paired markup file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Controls.ApplicationLifetimes;

namespace MITEVEX.Views.Views.Algos.Parameters;

public partial class TimeSliceParametersView : UserControl 
{
    public TimeSliceParametersView()
    {
        // Builds the child controls from markup, so named elements exist only after this call.
        InitializeComponent();
    }
}
