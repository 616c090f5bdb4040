using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace MITEVEX.Core.Views.Views.Dashboards;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
        DataTemplates.Add(new WidgetHeaderTemplate(this));
        var flyout = (PopupFlyoutBase)AddWidgetsButton.Flyout!;
        flyout.Opening += (_, _) => OnAddWidgetsOpening();
        flyout.Closed += (_, _) => OnAddWidgetsClosed();
    }

    /// <summary>
    /// Before the widget picker opens, the view model marks the widgets already in use.
    /// </summary>
    partial void OnAddWidgetsOpening();

    /// <summary>
    /// After the picker closes, the view model lets go of the placeholders it made for it.
    /// </summary>
    partial void OnAddWidgetsClosed();
}
