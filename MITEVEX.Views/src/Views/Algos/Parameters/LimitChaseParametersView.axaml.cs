/*
 * Avalonia user control that builds its interface from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Views.Behaviors;

namespace MITEVEX.Views.Views.Algos.Parameters;

public partial class LimitChaseParametersView : UserControl
{
    public LimitChaseParametersView()
    {
        // Loads the XAML layout; without this call the control has no content.
        this.InitializeComponent();
    }
}
