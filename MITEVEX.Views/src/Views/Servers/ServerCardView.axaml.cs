/*
 * Avalonia user control whose layout comes from its AXAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Servers;

public partial class ServerCardView : UserControl
{
    public ServerCardView()
    {
        // Builds the markup's controls; they don't exist before this call.
        InitializeComponent();
    }
}
