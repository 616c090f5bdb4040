/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML markup.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.SimExchange;

public partial class SimExchangeInstrumentEditorView : UserControl
{
    public SimExchangeInstrumentEditorView()
    {
        // Named controls from the markup exist only after this call.
        InitializeComponent();
    }
}
