using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Cells;

/// <summary>
/// A cell whose view model can be reused: the host offers the one it kept before the cell's value
/// is built, and takes it back when the cell is released.
/// </summary>
public interface IRecyclingCell
{
    void PreparePresentation(CellViewModelBase? candidate);

    void ReleasePresentation();
}
