/*
 * Event data carrying the row that was double-tapped.
 */
using System;
using VirtualGrid.Common;

namespace VirtualGrid.Avalonia.ViewModels;

public class RowDoubleTappedEventArgs(IRowViewModel row) : EventArgs
{
    public IRowViewModel Row { get; } = row;
}
