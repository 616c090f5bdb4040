/*
 * Keeps style state on reused TreeDataGrid rows current. Each prepared row gets a groupRow class
 * set from whether its model is a group row, and each clearing row loses its pointer-over state.
 * Both handlers are removed by a disposable added on attach.
 */
using System.Reactive.Disposables;
using Avalonia.Controls;
using VirtualGrid.Avalonia.Behaviors;
using VirtualGrid.Common;

namespace VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

public class ApplyTreeDataGridGroupRowStyleClassBehavior : LegacyDisposingBehavior<TreeDataGrid>
{
    protected override void OnAttached(CompositeDisposable disposables)
    {
        if (AssociatedObject != null)
        {
            AssociatedObject.RowPrepared += AssociatedObjectOnRowPrepared;
            AssociatedObject.RowClearing += AssociatedObjectOnRowClearing;

            // Passes the behavior as state instead of capturing it, and unhooks only if an
            // associated grid is still present.
            disposables.Add(Disposable.Create(this, x =>
            {
                if (x.AssociatedObject != null)
                {
                    x.AssociatedObject.RowPrepared -= x.AssociatedObjectOnRowPrepared;
                    x.AssociatedObject.RowClearing -= x.AssociatedObjectOnRowClearing;
                }
            }));
        }
    }

    private void AssociatedObjectOnRowClearing(object? sender, TreeDataGridRowEventArgs e)
    {
        ((IPseudoClasses)e.Row.Classes)?.Set(":pointerover", false);
    }

    private void AssociatedObjectOnRowPrepared(object? sender, TreeDataGridRowEventArgs e)
    {
        // Sets true or false every time, so a reused row never keeps groupRow from an earlier
        // model.
        e.Row.Classes.Set("groupRow", e.Row.Model is IRowViewModel { IsGroup: true });
    }
}
