using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TEMImage.Shared.Utilities.UIConverters;

namespace TEMImage.Features.Projects.Presentation.Views;

/// <summary>
/// Non-modal helper window for re-assigning local map points to measured stations.
/// Opened by EditMapPointsCommand; hosts MapPointsEditorControl and lazy-loads
/// the station data without blocking the main UI from loading.
/// </summary>
public partial class MapPointsEditorView : Window
{
    public MapPointsEditorView()
    {
        InitializeComponent();
        Opened += OnWindowOpened;
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        // Control already exists with TEMPORARY data from ShowAtAsync (args.MapPoints).
        // Defer real data loading to next dispatcher cycle — lets UI paint first,
        // then fetch the actual 3D positions from the database.
        var ctrl = this.FindControl<TEMImage.Shared.UI.Dialogs.MapPointsEditorControl>("EditorControl");
        // The control is looked up by name from the loaded layout; if it is absent, the window
        // stays on whatever data it was created with.
        if (ctrl != null)
        {
            // Background priority runs the load after pending layout and render work, so the
            // window paints once before the real data arrives.
            Dispatcher.UIThread.Post(() => ctrl.LoadRealDataIfNeeded(),
                DispatcherPriority.Background);
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        var ctrl = this.FindControl<TEMImage.Shared.UI.Dialogs.MapPointsEditorControl>("EditorControl");
        // Without the control there are no applied points to pass on, and closing goes ahead
        // without notifying anyone.
        if (ctrl != null)
        {
            // Notify all subscribers that user applied point assignment changes *before* closing,
            // so dependent dialogs can reload their updated station assignments.
            Shared.Localization.TaskHintService.MapPointsEditedWithResults(ctrl.GetAppliedPoints());
        }
        // The base call comes after the notification, so subscribers still see the results if
        // closing is then cancelled.
        base.OnClosing(e);
    }

    /// <summary>
    /// Resource used by the window layout to format coordinate values.
    /// </summary>
    private static FourDoublesConverter CreateFourDoublesConverter() => new FourDoublesConverter();

    /// <summary>
    /// Item template shared by the window's lists: shows the item's Name.
    /// </summary>
    private static IDataTemplate CreateNameItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name")
        });
}
