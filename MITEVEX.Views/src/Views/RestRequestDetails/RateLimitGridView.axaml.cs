/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.RestRequestDetails;

public partial class RateLimitGridView : UserControl
{
    public RateLimitGridView()
    {
        this.InitializeComponent();
    }
}
