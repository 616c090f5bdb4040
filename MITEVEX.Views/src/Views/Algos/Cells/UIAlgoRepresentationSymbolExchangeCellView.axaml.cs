/*
 * Code-behind for an Avalonia user control whose layout is defined in XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Cells;

public partial class UIAlgoRepresentationSymbolExchangeCellView : UserControl
{
    #region Constructors

    public UIAlgoRepresentationSymbolExchangeCellView()
    {
        // Builds the XAML-declared content; named controls are unset before this call.
        InitializeComponent();
    }

    #endregion
}
