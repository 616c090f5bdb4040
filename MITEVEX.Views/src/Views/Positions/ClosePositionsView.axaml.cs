/*
 * Avalonia user control whose layout comes entirely from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia;

namespace MITEVEX.Views.Views.Positions;

public partial class ClosePositionsView : UserControl
{
/// <summary>
/// Passing true has the generated initializer load that markup.
/// </summary>
public ClosePositionsView()
        => InitializeComponent(true);
}
