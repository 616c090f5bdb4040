/*
 * Avalonia user control whose contents are defined in paired markup.
 */
using Avalonia.Controls;
namespace MITEVEX.Views.Views.Algos.Parameters;
public partial class SmartTWAPParametersView : UserControl
{
    public SmartTWAPParametersView()
    {
        // Loads the markup; named controls are unavailable before this call.
        InitializeComponent();
    }
}
