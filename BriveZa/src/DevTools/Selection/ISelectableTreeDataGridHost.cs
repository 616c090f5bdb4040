using System.Threading.Tasks;

namespace BriveZa.DevTools.Selection;

/// <summary>
/// A dev tool whose table SelectableTreeDataGridBehavior drives: the behavior reports the cell
/// under the pointer and the keyboard shortcuts, the tool selects and copies.
/// </summary>
public interface ISelectableTreeDataGridHost
{
    DevToolsGridSelectionMode SelectedSelectionMode { get; }

    void SelectAll();

    Task CopySelectionToClipboard();

    void SelectCell(int columnIndex, int rowIndex);

    void SelectColumn(int columnIndex);

    void SetContextCell(int columnIndex, int rowIndex);

    void ClearContextCell();
}
