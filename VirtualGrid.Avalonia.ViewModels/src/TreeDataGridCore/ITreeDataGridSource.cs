namespace TreeDataGridCore;

/// <summary>
/// A source of UI-free rows and columns. It is a TreeDataGrid source as well, shown through its
/// default presentation.
/// </summary>
public interface ITreeDataGridSource : Avalonia.Controls.ITreeDataGridSource
{
    new Avalonia.Controls.Selection.ITreeDataGridSelection? Selection { get; set; }
}
