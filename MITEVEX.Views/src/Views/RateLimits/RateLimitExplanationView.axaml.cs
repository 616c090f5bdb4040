/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.RateLimits;

public partial class RateLimitExplanationView : UserControl
{
    public RateLimitExplanationView()
    {
        // Loads the paired AXAML markup; without this call the control shows nothing.
        InitializeComponent();
    }
}
