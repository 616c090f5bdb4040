using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using VirtualGrid.Avalonia.TreeDataGridSupport.Cells;
using VirtualGrid.Common;

namespace VirtualGrid.Avalonia.Views.DataGrid.Cells;

/// <summary>
/// The cell of a pinned grouping column. On a group row of the column's own level it shows the
/// expander that toggles the group; the cell view may draw past the narrow column into
/// PART_Overflow.
/// </summary>
public class CustomExpanderCellHost : CustomCellHost
{
    public static readonly RoutedEvent<RoutedEventArgs> OverflowExtentChangedEvent =
        RoutedEvent.Register<CustomExpanderCellHost, RoutedEventArgs>("OverflowExtentChanged", RoutingStrategies.Bubble | RoutingStrategies.Tunnel);

    public static readonly DirectProperty<CustomExpanderCellHost, bool> ShowExpanderProperty =
        AvaloniaProperty.RegisterDirect<CustomExpanderCellHost, bool>(nameof(ShowExpander), o => o.ShowExpander);

    public static readonly DirectProperty<CustomExpanderCellHost, bool> IsExpandedProperty =
        AvaloniaProperty.RegisterDirect<CustomExpanderCellHost, bool>(nameof(IsExpanded), o => o.IsExpanded);

    private bool _showExpander;
    private bool _isExpanded;
    private IRowViewModel? _row;
    private Control? _overflowContent;

    public CustomExpanderCellHost(Control view, string recycleKey) : base(view, recycleKey)
    {
    }

    public bool ShowExpander
    {
        get => _showExpander;
        private set => SetAndRaise(ShowExpanderProperty, ref _showExpander, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        private set => SetAndRaise(IsExpandedProperty, ref _isExpanded, value);
    }

    public Control? OverflowContent => _overflowContent;

    protected override Type StyleKeyOverride => typeof(CustomExpanderCellHost);

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        if (_overflowContent is not null)
            _overflowContent.PropertyChanged -= OnOverflowPropertyChanged;

        base.OnApplyTemplate(e);
        _overflowContent = e.NameScope.Find<Control>("PART_Overflow");
        if (_overflowContent is not null)
            _overflowContent.PropertyChanged += OnOverflowPropertyChanged;

        if (e.NameScope.Find<Button>("PART_Expander") is { } expander)
            expander.Click += (_, args) =>
            {
                ToggleGroup();
                args.Handled = true;
            };
    }

    /// <summary>
    /// Column i of the pinned grid groups level i, so only group rows of that depth get an
    /// expander.
    /// </summary>
    protected override void OnRealizing(ICell model, int columnIndex, int rowIndex)
    {
        _row = (model as IRowModelCell)?.RowModel as IRowViewModel;
        ShowExpander = _row is { IsGroup: true } group && group.GroupDepth == columnIndex;
        IsExpanded = _row is { GroupIsCollapsed: false };
    }

    protected override void OnUnrealizing()
    {
        _row = null;
        ShowExpander = false;
    }

    public void ToggleGroup()
    {
        if (_row is { IsGroup: true } row && row.ToggleGroupCommand?.CanExecute(row) == true)
            row.ToggleGroupCommand.Execute(row);
    }

    private void OnOverflowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == BoundsProperty || e.Property == IsVisibleProperty)
            RaiseEvent(new RoutedEventArgs(OverflowExtentChangedEvent));
    }
}
