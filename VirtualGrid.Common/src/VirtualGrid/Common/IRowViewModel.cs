/*
 * Read-only contract for a grid row that may be a group header or a data row, exposing grouping
 * state, selection, placeholder status and a toggle command; nothing here can be set.
 */
using System.Reactive;
using System.Windows.Input;

namespace VirtualGrid.Common;

/// <summary>
/// Minimal row-shaped abstraction.
/// </summary>
public interface IRowViewModel
{
    ICommand ToggleGroupCommand { get; }
    bool IsGroup { get; }
    string GroupName { get; }
    string GroupValue { get; }
    object Grouped { get; }
    object Model { get; }
    bool GroupIsCollapsed { get; }
    int GroupDepth { get; }
    GroupPathKey GroupPathKey { get; }
    bool Selected { get; }
    bool IsPlaceholder { get; }
    int Descendents { get; }
}
