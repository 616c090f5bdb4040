using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Algos.ProgressInfo;

/// <summary>
/// Run-time metric strip for the Adaptive Chase algo. Bound to
/// <c>MITEVEX.Core.ViewModels.Algos.ProgressInfo.AdaptiveChaseProgressInfoViewModel</c>.
/// </summary>
public partial class AdaptiveChaseProgressInfoView : UserControl
{
    public AdaptiveChaseProgressInfoView()
    {
        // Loads the paired XAML; without it no labels, values or bindings appear.
        this.InitializeComponent();
    }
}
