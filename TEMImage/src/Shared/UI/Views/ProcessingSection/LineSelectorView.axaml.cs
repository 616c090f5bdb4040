/*
 * Rearranges four control groups inside a grid to suit the view's current width, trying more
 * compact arrangements in turn. On attach and on every size change, ApplyResponsiveLayout looks up
 * the named controls again and measures each visible group's unconstrained desired width. It then
 * applies the first arrangement that fits: one row with 20-pixel gaps, one row with 12-pixel gaps,
 * two rows, three rows, or a single column. The last column string is cached, so the grid only
 * gets new column definitions when the arrangement changes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace TEMImage.Shared.UI.Views.ProcessingSection;

public partial class LineSelectorView : UserControl
{
    /// <summary>
    /// Gap used in the roomiest single-row layout; the 12-pixel GroupGap is tried only when this
    /// does not fit.
    /// </summary>
    private const double ComfortableGap = 20;
    private const double GroupGap = 12;
    /// <summary>
    /// Slack that must remain beyond the measured row width before an arrangement counts as
    /// fitting.
    /// </summary>
    private const double FitPadding = 14;

    /// <summary>
    /// Column string last given to the grid; SetColumns compares against it to skip identical
    /// assignments.
    /// </summary>
    private string? _currentColumns;
    private Grid? _selectorLayout;
    private Control? _projectGroup;
    private Control? _lineGroup;
    private Control? _inversionGroup;
    private Control? _actionsGroup;

    public LineSelectorView()
    {
        InitializeComponent();
        ResolveControls();
        // If bounds are not yet set at attach time, ApplyResponsiveLayout returns early and a
        // later size change applies the layout.
        AttachedToVisualTree += (_, _) => ApplyResponsiveLayout();
        SizeChanged += OnSizeChanged;
    }

    private void InitializeComponent()
    {
        // The layout is built in code (LineSelectorView.axaml.sg.cs); its item templates need no
        // services.
        BuildLayout(null!);
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyResponsiveLayout();
    }

    private void ResolveControls()
    {
        _selectorLayout = this.FindControl<Grid>("SelectorLayout");
        _projectGroup = this.FindControl<Control>("ProjectGroup");
        _lineGroup = this.FindControl<Control>("LineGroup");
        _inversionGroup = this.FindControl<Control>("InversionGroup");
        _actionsGroup = this.FindControl<Control>("ActionsGroup");
    }

    private void ApplyResponsiveLayout()
    {
        // Resolving again on each pass picks up any named control that was absent when the
        // constructor ran.
        ResolveControls();

        // Any missing group stops the pass, so the Apply methods below can dereference the fields
        // with the null-forgiving operator.
        if (_selectorLayout is null ||
            _projectGroup is null ||
            _lineGroup is null ||
            _inversionGroup is null ||
            _actionsGroup is null)
        {
            return;
        }

        var availableWidth = Bounds.Width;
        if (availableWidth <= 0)
        {
            return;
        }

        // Arrangements go from most spacious to most compact, and the first that fits wins. With
        // groups 300, 200, 150 and 250 wide and bounds of 960, the 20-gap row needs 900 + 60 + 14
        // = 974 and fails. The 12-gap row needs 900 + 36 + 14 = 950 and is used.
        if (CanFitWide(ComfortableGap, ComfortableGap, ComfortableGap))
        {
            ApplyWideLayout(ComfortableGap, ComfortableGap, ComfortableGap);
            return;
        }

        if (CanFitWide(GroupGap, GroupGap, GroupGap))
        {
            ApplyWideLayout(GroupGap, GroupGap, GroupGap);
            return;
        }

        if (CanFitMedium())
        {
            ApplyMediumLayout();
            return;
        }

        if (CanFitNarrow())
        {
            ApplyNarrowLayout();
            return;
        }

        ApplyExtraNarrowLayout();
    }

    private bool CanFitWide(double projectLineGap, double lineInversionGap, double inversionActionsGap)
    {
        var requiredWidth = RowWidth(
            (_projectGroup, projectLineGap),
            (_lineGroup, lineInversionGap),
            (_inversionGroup, inversionActionsGap),
            (_actionsGroup, 0));

        return Fits(requiredWidth);
    }

    private bool CanFitMedium()
    {
        // Three groups share the top row and the actions sit alone below, so the wider of the two
        // rows decides.
        var topRowWidth = RowWidth(
            (_projectGroup, GroupGap),
            (_lineGroup, GroupGap),
            (_inversionGroup, 0));

        var bottomRowWidth = RowWidth((_actionsGroup, 0));

        return Fits(Math.Max(topRowWidth, bottomRowWidth));
    }

    private bool CanFitNarrow()
    {
        var firstRowWidth = RowWidth(
            (_projectGroup, GroupGap),
            (_lineGroup, 0));

        var secondRowWidth = Math.Max(
            RowWidth((_inversionGroup, 0)),
            RowWidth((_actionsGroup, 0)));

        return Fits(Math.Max(firstRowWidth, secondRowWidth));
    }

    private bool Fits(double requiredWidth)
    {
        return requiredWidth + FitPadding <= Bounds.Width;
    }

    private void ApplyWideLayout(double projectLineGap, double lineInversionGap, double inversionActionsGap)
    {
        // Star columns at both ends share the leftover space so the row is centred, while the
        // numeric columns hold the gaps as fixed widths.
        SetColumns($"*,Auto,{projectLineGap},Auto,{lineInversionGap},Auto,{inversionActionsGap},Auto,*");

        Place(_projectGroup!, row: 0, column: 1, columnSpan: 1, HorizontalAlignment.Left);
        Place(_lineGroup!, row: 0, column: 3, columnSpan: 1, HorizontalAlignment.Left);
        Place(_inversionGroup!, row: 0, column: 5, columnSpan: 1, HorizontalAlignment.Left);
        Place(_actionsGroup!, row: 0, column: 7, columnSpan: 1, HorizontalAlignment.Left);
    }

    private void ApplyMediumLayout()
    {
        // The star columns between groups at columns 0, 2 and 4 push them to the left, centre and
        // right, and row 1 spans all five columns.
        SetColumns("Auto,*,Auto,*,Auto");

        Place(_projectGroup!, row: 0, column: 0, columnSpan: 1, HorizontalAlignment.Left);
        Place(_lineGroup!, row: 0, column: 2, columnSpan: 1, HorizontalAlignment.Center);
        Place(_inversionGroup!, row: 0, column: 4, columnSpan: 1, HorizontalAlignment.Right);
        Place(_actionsGroup!, row: 1, column: 0, columnSpan: 5, HorizontalAlignment.Center);
    }

    private void ApplyNarrowLayout()
    {
        SetColumns("Auto,*,Auto");

        Place(_projectGroup!, row: 0, column: 0, columnSpan: 1, HorizontalAlignment.Left);
        Place(_lineGroup!, row: 0, column: 2, columnSpan: 1, HorizontalAlignment.Right);
        Place(_inversionGroup!, row: 1, column: 0, columnSpan: 3, HorizontalAlignment.Left);
        Place(_actionsGroup!, row: 2, column: 0, columnSpan: 3, HorizontalAlignment.Center);
    }

    private void ApplyExtraNarrowLayout()
    {
        SetColumns("*");

        Place(_projectGroup!, row: 0, column: 0, columnSpan: 1, HorizontalAlignment.Center);
        Place(_lineGroup!, row: 1, column: 0, columnSpan: 1, HorizontalAlignment.Center);
        Place(_inversionGroup!, row: 2, column: 0, columnSpan: 1, HorizontalAlignment.Center);
        Place(_actionsGroup!, row: 3, column: 0, columnSpan: 1, HorizontalAlignment.Center);
    }

    private void SetColumns(string columns)
    {
        // Repeated size changes within the same arrangement therefore do not rebuild the grid's
        // columns.
        if (_currentColumns == columns)
        {
            return;
        }

        _selectorLayout!.ColumnDefinitions = new ColumnDefinitions(columns);
        _currentColumns = columns;
    }

    /// <summary>
    /// Sums the desired widths of visible controls only. A control's gap is added only when another
    /// visible control follows it, so hidden groups and the last one leave no gap. For example, (A
    /// 100, gap 12), hidden B, (C 50) gives 100 + 12 + 50 = 162.
    /// </summary>
    private static double RowWidth(params (Control? Control, double GapAfter)[] items)
    {
        double total = 0;
        double pendingGap = 0;
        var hasVisibleItem = false;

        foreach (var (control, gapAfter) in items)
        {
            if (control is null || !control.IsVisible)
            {
                continue;
            }

            if (hasVisibleItem)
            {
                total += pendingGap;
            }

            total += MeasureWidth(control);
            pendingGap = gapAfter;
            hasVisibleItem = true;
        }

        return total;
    }

    private static double MeasureWidth(Control control)
    {
        // An infinite constraint yields the width the control wants regardless of the column it
        // currently sits in.
        control.Measure(new Avalonia.Size(double.PositiveInfinity, double.PositiveInfinity));
        return control.DesiredSize.Width;
    }

    private static void Place(Control control, int row, int column, int columnSpan, HorizontalAlignment alignment)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        // The span is always set so that a span of 3 or 5 from an earlier arrangement does not
        // carry over.
        Grid.SetColumnSpan(control, columnSpan);
        control.HorizontalAlignment = alignment;
    }
}
