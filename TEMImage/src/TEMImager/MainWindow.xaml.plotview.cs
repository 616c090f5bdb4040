/*
 * Handles mouse input on the profile plots (LM_Plotview, HM_Plotview), the model plot and the
 * sounding-data plot. Left-button drags become sets of selected ScatterPoints, and double-clicks
 * reset them. A drag starts in a MouseDown handler, which records selectionStart, sets isSelecting
 * and shows a per-view WPF Rectangle on a transparent Canvas laid over the PlotView. MouseMove
 * extends that rectangle through selectionEnd, and MouseUp turns the screen rectangle into data
 * bounds, collects the matching points and passes them to the series, marker and decay routines.
 * The profile and sounding handlers share selectionStart, selectionEnd, isSelecting and
 * selectedDataPoints, so a selection on one kind of plot can replace the list built on the other,
 * while SHIFT appends a new drag area instead of starting over. Outside a drag, mouse movement
 * drives vertical cursor lines on three plots and, for the profiles, a throttled live GPS marker
 * on the map.
 */
using NetTopologySuite.Geometries;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using OxyPlot.Wpf;
using OxyPlot.Axes;
using OxyPlot.Legends;
using Ookii.Dialogs.Wpf;
using ProjNET.CoordinateSystems;
using ProjNET.CoordinateSystems.Transformations;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TEMImager.Helper;
using TEMImager.Services;
using Point = System.Windows.Point;
using PlotView = OxyPlot.SkiaSharp.Wpf.PlotView;
using WpfMenuItem = System.Windows.Controls.MenuItem;

namespace TEMImager
{
    public partial class MainWindow
    {
        // Helper method to create or show the selection rectangle in the Canvas overlay
        private void CreateCanvasSelectionRectangle(OxyPlot.SkiaSharp.Wpf.PlotView plotView)
        {
            // Overlay objects are created once per PlotView and then reused, with the rectangle
            // and canvas dictionaries acting as caches keyed by the view, so a later drag on the
            // same plot only repositions and resizes the existing rectangle.
            if (!_selectionCanvasRectangles.ContainsKey(plotView))
            {
                // Create a new rectangle for this plot view with highly visible settings
                var rect = new Rectangle
                {
                    Stroke = new SolidColorBrush(Colors.Blue),
                    StrokeThickness = 2,
                    Fill = new SolidColorBrush(Color.FromArgb(30, 0, 0, 255)),
                    Visibility = Visibility.Hidden
                };
                
                _selectionCanvasRectangles[plotView] = rect;
                
                // Create a Canvas overlay for drawing if it doesn't exist
                if (!_selectionCanvases.ContainsKey(plotView))
                {
                    // The canvas ignores hit testing, so mouse events still reach the PlotView
                    // underneath; a Transparent background is otherwise hit-testable in WPF, and
                    // the canvas would take the MouseMove and MouseUp events during a drag.
                    var canvas = new Canvas
                    {
                        Background = Brushes.Transparent,
                        IsHitTestVisible = false // Don't interfere with PlotView interactions
                    };
                    // The SizeChanged subscription below is made only inside the branch that first
                    // creates the canvas, so each view gets a single handler for its lifetime.
                    _selectionCanvases[plotView] = canvas;
                    
                    // Update Canvas position when PlotView size or position changes
                    UpdateCanvasPosition(plotView, canvas);
                    
                    // Also update when PlotView size changes
                    plotView.SizeChanged += (s, e) => UpdateCanvasPosition(plotView, canvas);
                }
                
                // Add the rectangle to the Canvas overlay
                _selectionCanvases[plotView].Children.Add(rect);
            }

            // Update canvas position in case layout changed
            if (_selectionCanvases.ContainsKey(plotView))
            {
                // Repositioning at every drag start picks up layout changes that raise no
                // SizeChanged, such as a new margin or grid cell, and moves the canvas back to the
                // end of the Grid's children.
                UpdateCanvasPosition(plotView, _selectionCanvases[plotView]);
            }
            
            // Set initial position and size
            var r = _selectionCanvasRectangles[plotView];
            // selectionStart must already hold the mouse-down point in PlotView coordinates; the
            // rectangle starts as a zero-size box there and grows as selectionEnd moves, and
            // canvas coordinates line up with the plot because UpdateCanvasPosition gives the
            // canvas the same cell, margin and size.
            Canvas.SetLeft(r, selectionStart.X);
            Canvas.SetTop(r, selectionStart.Y);
            r.Width = 0;
            r.Height = 0;
            r.Visibility = Visibility.Visible;
        }
        
        // Helper method to update Canvas position to match PlotView
        private void UpdateCanvasPosition(OxyPlot.SkiaSharp.Wpf.PlotView plotView, System.Windows.Controls.Canvas canvas)
        {
            // The overlay can only be placed when the PlotView's direct parent is a Grid; for any
            // other parent the method does nothing, the canvas never enters the visual tree and no
            // rectangle is shown.
            var parent = plotView.Parent as Grid;
            if (parent != null)
            {
                // Remove and re-add to ensure it's topmost
                if (parent.Children.Contains(canvas))
                {
                    // Removing first is required because adding an element that is already a child
                    // of the panel throws; re-adding puts the canvas last in Children, so it draws
                    // after siblings with the same ZIndex.
                    parent.Children.Remove(canvas);
                }
                
                // Match PlotView's position and size
                canvas.Width = plotView.ActualWidth;
                // ActualWidth and ActualHeight are zero before the PlotView's first layout pass,
                // so the canvas can start at 0 by 0; the SizeChanged handler calls this method
                // again once the real size is known.
                canvas.Height = plotView.ActualHeight;
                canvas.Margin = plotView.Margin;
                // Copying row, column and both spans places the canvas in exactly the cells the
                // PlotView occupies, so it covers the plot even when the plot spans several cells.
                Grid.SetRow(canvas, Grid.GetRow(plotView));
                Grid.SetColumn(canvas, Grid.GetColumn(plotView));
                Grid.SetRowSpan(canvas, Grid.GetRowSpan(plotView));
                Grid.SetColumnSpan(canvas, Grid.GetColumnSpan(plotView));
                
                // Add to parent Grid and ensure it's topmost
                parent.Children.Add(canvas);
                // ZIndex 1000 keeps the overlay above any sibling in the same Grid with a lower
                // ZIndex.
                Panel.SetZIndex(canvas, 1000);
            }
        }
        
        // Helper method to clear/hide the selection rectangle
        private void ClearCanvasSelection(OxyPlot.SkiaSharp.Wpf.PlotView plotView)
        {
            if (_selectionCanvasRectangles.ContainsKey(plotView))
            {
                // The rectangle is only hidden, not removed, so CreateCanvasSelectionRectangle can
                // reuse it on the next drag.
                _selectionCanvasRectangles[plotView].Visibility = Visibility.Hidden;
            }
        }
        
        private void UpdateVerticalLineCanvas(double dataX)
        {
            // Each tuple pairs a plot with its own vertical-line canvas, and the service receives
            // the same data X for all three pairs.
            var plotViews = new[]
            {
                (LM_Plotview, LM_VerticalLineCanvas),
                (HM_Plotview, HM_VerticalLineCanvas),
                (modelplot, Model_VerticalLineCanvas)
            };
            
            _plottingService.UpdateVerticalLineCanvas(dataX, plotViews);
        }

        // Clears all vertical line Canvas overlays
        private void ClearVerticalLineCanvas()
        {
            _plottingService.ClearVerticalLineCanvas();
        }

        // Add a simple selection rectangle on the profile plot(s) for visual context.
        private void StoreLastSelection(OxyPlot.SkiaSharp.Wpf.PlotView plotView, double minX, double maxX, double minY, double maxY)
        {
            // The catch below swallows any exception, which ends the loop, so views after the
            // failing one get no rectangle and ClearCanvasSelection is skipped.
            try
            {
                if (plotView == null) return;

                // The annotation goes on both profile plots, not only the dragged one, so a drag
                // on LM also marks the same X range on HM and the reverse.
                var profiles = new List<PlotView> { LM_Plotview, HM_Plotview };
                foreach (var pv in profiles)
                {
                    if (pv?.Model == null) continue;
                    
                    // The vertical extent comes from the left axis's visible range at this moment,
                    // not from the drag. For example, a drag over X 100 to 250 while the axis
                    // shows 0 to 40 adds an annotation from (100, 0) to (250, 40) on each profile,
                    // and zooming out later reveals its top and bottom edges.
                    var axis = pv.Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
                    if (axis == null) continue; // keep selection minimal: need vertical bounds only
                    double yMin = axis.ActualMinimum;
                    double yMax = axis.ActualMaximum;

                    // BelowSeries draws the translucent gray fill under the data points, so they
                    // stay readable inside the band.
                    var rect = new RectangleAnnotation
                    {
                        MinimumX = minX,
                        MaximumX = maxX,
                        MinimumY = yMin,
                        MaximumY = yMax,
                        Fill = OxyColor.FromAColor(60, OxyColors.Gray),
                        Stroke = OxyColors.Gray,
                        StrokeThickness = 1,
                        Layer = AnnotationLayer.BelowSeries
                    };
                    pv.Model.Annotations.Add(rect);

                    // Track for cleanup on double-click
                    if (!lastSelectionRectangles.ContainsKey(pv.Model))
                    {
                        lastSelectionRectangles[pv.Model] = new List<RectangleAnnotation>();
                    }
                    lastSelectionRectangles[pv.Model].Add(rect);
                    
                    // Track bounds for this plot view
                    if (!_selectionBoundsByView.ContainsKey(pv))
                    {
                        _selectionBoundsByView[pv] = new List<(double, double, double, double)>();
                    }
                    // Only the X range is bounded; storing negative and positive infinity for Y
                    // places no vertical limit on these recorded bounds.
                    _selectionBoundsByView[pv].Add((minX, maxX, double.NegativeInfinity, double.PositiveInfinity));

                    // False redraws without updating series data, which is enough because only an
                    // annotation was added.
                    pv.InvalidatePlot(false);
                }
                
                // Clear the Canvas rectangle after storing the selection
                ClearCanvasSelection(plotView);
            }
            catch
            {
                // Ignore failures silently to keep the interaction smooth
            }
        }

        // Extracted method to handle the plotting of selected data points as a new series
        private void AddSelectedDataPointsSeries(OxyPlot.PlotModel plotModel, List<ScatterPoint> selectedDataPoints)
        {
            // The profile MouseUp passes only the current plot's own selection here, while the
            // sounding MouseUp passes the whole selectedDataPoints list.
            _plottingService.AddSelectedDataPointsSeries(plotModel, selectedDataPoints);
        }

        private void ToggleSeriesVisibility(string seriesPrefix, bool isVisible)
        {
            _plottingService.ToggleSeriesVisibility(DataPlot, seriesPrefix, isVisible);
        }

        /// <summary>
        /// Both flags are forwarded unchanged together with lastSelectionRectangles. The same flags
        /// decide whether the model-plot markers are cleared afterwards, so with both false only
        /// the service call runs.
        /// </summary>
        private void ClearSelectionSeries(bool clearprofiledata, bool clearSoundingdata)
        {
            // Use the plotting service to clear selection series
            _plottingService.ClearSelectionSeries(
                LM_Plotview, 
                HM_Plotview, 
                DataPlot, 
                clearprofiledata, 
                clearSoundingdata, 
                lastSelectionRectangles);
            
            // Update the selected data point markers on modelplot after clearing selections
            if (clearprofiledata || clearSoundingdata)
            {
                ClearSelectedDataPointMarkers();
            }
        }

        private void ApplyColorScale()
        {
            _plottingService.ApplyColorScale(
                modelplot,
                colorbarplot,
                PlottingAxisHelper.GenerateMajorLabelValues);
        }

        /// <summary>
        /// MouseLeave on a source plot, window deactivation and loss of keyboard focus all route to
        /// the same check, so whichever event arrives once the pointer is off all three plots hides
        /// the marker.
        /// </summary>
        private void LiveGpsSourcePlot_MouseLeave(object? sender, MouseEventArgs e)
        {
            TryHideLiveGpsMarkerWhenPlotsNotHovered();
        }

        private void Window_Deactivated_HideLiveGps(object? sender, EventArgs e)
        {
            TryHideLiveGpsMarkerWhenPlotsNotHovered();
        }

        private void Window_LostKeyboardFocus_HideLiveGps(object? sender, KeyboardFocusChangedEventArgs e)
        {
            TryHideLiveGpsMarkerWhenPlotsNotHovered();
        }

        /// <summary>
        /// Clears the map marker only when the cursor is over neither profile plot nor the model plot.
        /// </summary>
        private void TryHideLiveGpsMarkerWhenPlotsNotHovered()
        {
            // Comparing with true makes a null plot reference count as not hovered instead of
            // throwing.
            bool overProfile =
                LM_Plotview?.IsMouseOver == true || HM_Plotview?.IsMouseOver == true;
            bool overQml = modelplot?.IsMouseOver == true;
            if (overProfile || overQml)
                return;

            HideLiveGpsMarker();
        }

        private void PlotView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                PlotView plotView = (PlotView)sender;
                // The name lookup returns the modelplot instance, and ReferenceEquals against the
                // sender keeps this handler from starting a selection on that plot.
                var clickedControl = base.FindName("modelplot") as PlotView;

                if (plotView.Model == null || ReferenceEquals(plotView, clickedControl))
                {
                    // No selection logic for the modelplot or an empty plot
                    return;
                }
                else
                {
                    // Both points start at the press position, so a click without movement gives a
                    // zero-size area, and MouseUp then matches only points at exactly that data X.
                    selectionStart = new OxyPlot.ScreenPoint(e.GetPosition(plotView).X, e.GetPosition(plotView).Y);
                    selectionEnd = selectionStart;
                    isSelecting = true;
                    // MouseMove and MouseUp check isSelecting to tell a drag from plain hovering;
                    // only a MouseUp handler clears it.
                    _currentSelectionPlot = plotView;
                    
                    // SHIFT+drag adds a second/third area to the existing profile selection; only the first
                    // drag without SHIFT resets it (multiple drag areas are OR-combined for preview and sounding)
                    bool appendSelection = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                    if (!appendSelection)
                    {
                        // Without SHIFT, ClearSelectionSeries with both flags and the marker reset
                        // run first, while lastSelectionRectangles is still filled. Then the
                        // stored sounding bounds, rectangle tracking, per-view bounds, per-plot
                        // lists and combined list are emptied.
                        ClearSelectionSeries(true, true);
                        ClearSelectedDataPointMarkers();
                        // Clear stored selection coordinates when starting a new selection
                        try { _selectionCoordinates.Clear(); } catch { }
                        // Also clear lastSelectionRectangles to prevent accumulation
                        try { lastSelectionRectangles.Clear(); } catch { }
                        try { _selectionBoundsByView.Clear(); } catch { }
                        // Clear the aggregated selection for all plot views
                        try { _selectedPointsByPlot.Clear(); } catch { }
                        // Also clear the combined selection list
                        try { selectedDataPoints?.Clear(); } catch { }
                    }

                    // Create and show selection rectangle in Canvas overlay (for user dragging)
                    CreateCanvasSelectionRectangle(plotView);
                    // True asks OxyPlot to refresh series data as well as redraw.
                    plotView.InvalidatePlot(true);
                }
            }
        }

        private void PlotView_MouseMove(object sender, MouseEventArgs e)
        {
            // While an import or load runs, mouse movement neither extends a drag nor moves the
            // vertical lines or GPS marker.
            if (importingORLoadinginProgress)
            {
                return;
            }
            
            var currentPlotView = (OxyPlot.SkiaSharp.Wpf.PlotView)sender;
            var mousePosition = e.GetPosition(currentPlotView);

            PlotModel plotModel = currentPlotView.Model;

            if (isSelecting)
            {
                selectionEnd = new OxyPlot.ScreenPoint(mousePosition.X, mousePosition.Y);
                // During a drag only the overlay rectangle follows the mouse; vertical lines and
                // GPS updates wait until the button is released.
                UpdateCanvasSelectionRectangle(currentPlotView, selectionStart, selectionEnd);
            }
            else
            {
                // Update the position of the vertical line on mouse movement
                if (plotModel != null && selectedLine != null)
                {
                    // Cursor lines move only while selectedLine is set and the plot has both a
                    // bottom and a left axis; InverseTransform maps the screen X to a data X on
                    // the hovered plot's bottom axis.
                    var horizontalAxis = plotModel.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom);
                    var verticalAxis = plotModel.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left);

                    if (horizontalAxis != null && verticalAxis != null)
                    {
                        var xAxisPositionInModelPlot = horizontalAxis.InverseTransform(mousePosition.X);
                        var yAxisPositionInModelPlot = verticalAxis.InverseTransform(mousePosition.Y);

                        // Update the Canvas overlay vertical lines
                        UpdateVerticalLineCanvas(xAxisPositionInModelPlot);
                        
                        // Real-time GPS updates during mouse movement for line plots
                        // Only process if it's one of the line plots (not raw sounding plots)
                        if (sender is OxyPlot.SkiaSharp.Wpf.PlotView plotView)
                        {
                            // Only the two profile plots feed the map; any other sender still
                            // moves the vertical lines but not the GPS marker.
                            if (plotView == LM_Plotview || plotView == HM_Plotview)
                            {
                                // Throttle updates to avoid overwhelming the system - update max 30X per second
                                var now = DateTime.Now;
                                // With a 33 ms minimum gap, at most about 30 map updates run per
                                // second, and skipped moves are dropped, not queued. lastUpdate is
                                // shared by both profiles; for example, moves at 0, 10, 20 and 40
                                // ms update the map at 0 and 40 ms only.
                                if ((now - lastUpdate).TotalMilliseconds >= 33)
                                {
                                    lastUpdate = now;
                                    UpdateLiveGPSOnMap(plotView, xAxisPositionInModelPlot);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void PlotView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isSelecting)
            {
                // Clearing the flag first means a repeated MouseUp for the same drag does nothing.
                isSelecting = false;
                PlotView plotView = (PlotView)sender;
                var plotModel = plotView.Model;

                // Clear the Canvas overlay selection rectangle
                HideCanvasSelectionRectangle(plotView);

                if (plotModel != null)
                {
                    var horizontalAxis = plotModel.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom);
                    var verticalAxis = plotModel.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left);

                    if (horizontalAxis != null && verticalAxis != null)
                    {
                        // SHIFT at both mouse-down and mouse-up marks a custom addition; the first selection
                        // starts fresh, further SHIFT drags are OR-combined in _selectedPointsByPlot
                        bool shiftPressed = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                        // Screen corners are mapped to data values and then sorted, so dragging in
                        // any direction, or on a reversed axis, gives the same bounds. For
                        // example, a drag from screen X 300 to 120 mapping to data 250 and 100
                        // gives minX 100 and maxX 250.
                        var dataMinX = horizontalAxis.InverseTransform(selectionStart.X);
                        var dataMaxX = horizontalAxis.InverseTransform(selectionEnd.X);
                        var dataMinY = verticalAxis.InverseTransform(selectionStart.Y);
                        var dataMaxY = verticalAxis.InverseTransform(selectionEnd.Y);
                        var minX = Math.Min(dataMinX, dataMaxX);
                        var maxX = Math.Max(dataMinX, dataMaxX);
                        var minY = Math.Min(dataMinY, dataMaxY);
                        var maxY = Math.Max(dataMinY, dataMaxY);

                        // ====== Reset per-plot selection if SHIFT is NOT pressed ======
                        if (!_selectedPointsByPlot.TryGetValue(plotView, out var currentPlotSelection))
                        {
                            // Each profile view keeps its own list in _selectedPointsByPlot,
                            // created on that view's first selection.
                            currentPlotSelection = new List<ScatterPoint>();
                            _selectedPointsByPlot[plotView] = currentPlotSelection;
                        }
                        
                        // SHIFT is read again at release. If it was held at mouse-down but
                        // released before mouse-up, this plot's earlier points are dropped while
                        // other plots' lists stay; if it was pressed only at mouse-up, MouseDown
                        // has already emptied everything.
                        if (!shiftPressed)
                        {
                            // Clear previous selection for this plot only
                            currentPlotSelection.Clear();
                        }

                        // ====== Determine channel filtering from the pane settings of this PlotView ======
                        PaneSettings? mainWindowPaneSettings = null;
                        var selectedChannelName = "Unknown";

                        // A pane setting with a non-blank Channel limits matching to scatter
                        // series whose Title contains that text, ignoring case; without one, every
                        // scatter series on the plot is scanned.
                        if (_paneSettings.TryGetValue(plotView, out var settings) &&
                            !string.IsNullOrWhiteSpace(settings.Channel))
                        {
                            mainWindowPaneSettings = settings;
                            selectedChannelName = settings.Channel;
                        }

                        // Points are keyed by their (X, Y) values, so a point already taken by an
                        // earlier SHIFT drag, or equal coordinates in two series, is added once.
                        var existingUiPointKeys = new HashSet<(double X, double Y)>(
                            currentPlotSelection.Select(p => (p.X, p.Y)));

                        int checkedSeriesCount = 0;
                        int coordinateMatchCount = 0;

                        foreach (var series in plotModel.Series.OfType<ScatterSeries>())
                        {
                            bool seriesAllowed = true;

                            if (mainWindowPaneSettings != null)
                            {
                                if (!string.IsNullOrWhiteSpace(mainWindowPaneSettings.Channel))
                                {
                                    // A null Title gives a null IndexOf result, and null >= 0 is
                                    // false, so such series are skipped whenever a channel filter
                                    // applies.
                                    seriesAllowed =
                                        series.Title?.IndexOf(mainWindowPaneSettings.Channel,
                                            StringComparison.OrdinalIgnoreCase) >= 0;
                                }
                            }

                            if (!seriesAllowed)
                            {
                                continue;
                            }

                            checkedSeriesCount++;

                            for (int i = 0; i < series.Points.Count; i++)
                            {
                                var point = series.Points[i];

                                // X is tested directly but Y by magnitude, so a point at Y -12
                                // falls inside bounds of 5 to 20.
                                if (point.X >= minX && point.X <= maxX &&
                                    Math.Abs(point.Y) >= Math.Min(minY, maxY) &&
                                    Math.Abs(point.Y) <= Math.Max(minY, maxY))
                                {
                                    coordinateMatchCount++;

                                    var key = (point.X, point.Y);
                                    if (existingUiPointKeys.Add(key))
                                    {
                                        currentPlotSelection.Add(point);
                                    }
                                }
                            }
                        }

                        // Rebuild a combined, de-duplicated list across all plot views
                        var combined = new List<ScatterPoint>();
                        // The combined list is rebuilt from every per-plot list on each MouseUp
                        // and de-duplicated by (X, Y); when two plots hold equal coordinates, the
                        // point met first in dictionary enumeration is kept.
                        var seenCombined = new HashSet<(double X, double Y)>();
                        foreach (var list in _selectedPointsByPlot.Values)
                        {
                            foreach (var p in list)
                            {
                                var key = (p.X, p.Y);
                                if (seenCombined.Add(key))
                                {
                                    combined.Add(p);
                                }
                            }
                        }
                        // A new list object is assigned, so any reference to the previous
                        // selectedDataPoints instance keeps the old contents.
                        selectedDataPoints = combined;

                        // Render overlays based on combined selection
                        PlotDecaysForSelectedPoints(selectedDataPoints);
                        UpdateSelectedDataPointMarkers(); // showing markers on LM_Plotview, HM_plotview, modelplot
                        AddSelectedDataPointsSeries(plotModel, currentPlotSelection); 
                        StoreLastSelection(plotView, minX, maxX, minY, maxY);
                    }

                    // Also runs when an axis is missing, in which case no points were selected.
                    plotView.InvalidatePlot(true);
                }
            }
        }

        private void SoundingDataPlotView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The remembered raw-sounding channel is reset on every left press, including
                // SHIFT drags and views without a Model; SoundingDataPlotView_MouseUp sets a
                // channel again only for a raw-only selection.
                _lastRawSoundingSelectedChannel = null;
                PlotView plotView = (PlotView)sender;
                if (plotView.Model == null)
                {
                    Console.WriteLine("MouseDown: PlotView.Model is null, cannot add rectangle");
                    return;
                }

                selectionStart = new OxyPlot.ScreenPoint(e.GetPosition(plotView).X, e.GetPosition(plotView).Y);
                selectionEnd = selectionStart;
                isSelecting = true;
                _currentSelectionPlot = plotView;
                // SHIFT+drag adds a second/third area to the existing raw-sounding selection; only the first
                // drag without SHIFT resets it (multiple drag areas are OR-combined)
                bool rawAppendSelection = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                // Without SHIFT, ClearSelectionSeries runs with just the sounding flag;
                // selectedDataPoints itself is emptied in SoundingDataPlotView_MouseUp, which
                // reads SHIFT again.
                if (!rawAppendSelection)
                {
                    // Clear visible selection series
                    ClearSelectionSeries(false, true);
                    ClearSelectedDataPointMarkers();
                }

                // Create and show selection rectangle in Canvas overlay
                CreateCanvasSelectionRectangle(plotView);
                plotView.InvalidatePlot(true);
            }
        }

        private void SoundingDataPlotView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isSelecting)
            {
                isSelecting = false;
                PlotView plotView = (PlotView)sender;
                var plotModel = plotView.Model;

                if (plotModel != null)
                {
                    var horizontalAxis = plotModel.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom);
                    var verticalAxis = plotModel.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left);

                    if (horizontalAxis != null && verticalAxis != null)
                    {
                        // Use the selection bounds stored for this plot view
                        if (_selectionCoordinates.ContainsKey(plotView))
                        {
                            // Bounds come from _selectionCoordinates, not from selectionStart and
                            // selectionEnd. When this view has no entry the block is skipped, no
                            // points are selected and only the overlay is cleared;
                            // PlotView_MouseDown empties this dictionary at each non-SHIFT profile
                            // drag.
                            var (minX, maxX, minY, maxY) = _selectionCoordinates[plotView];

                            bool shiftPressed = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                            if (!shiftPressed)
                            {
                                // This is the same list the profile MouseUp builds, so a non-SHIFT
                                // sounding selection replaces any profile selection held there,
                                // and with SHIFT new points are appended to it.
                                selectedDataPoints.Clear();
                            }

                            var existingPoints = new HashSet<(double X, double Y)>(
                                selectedDataPoints.Select(p => (p.X, p.Y)));

                            foreach (var series in plotModel.Series.OfType<ScatterSeries>())
                            {
                                for (int i = 0; i < series.Points.Count; i++)
                                {
                                    var point = series.Points[i];

                                    // As on the profiles, Y is compared by magnitude, here against
                                    // the stored bounds as they are, without re-sorting.
                                    if (point.X >= minX && point.X <= maxX && Math.Abs(point.Y) >= minY &&
                                        Math.Abs(point.Y) <= maxY)
                                    {
                                        var key = (point.X, point.Y);
                                        if (existingPoints.Add(key))
                                        {
                                            selectedDataPoints.Add(point);
                                        }
                                    }
                                }
                            }

                            // With nothing selected, no series is added and the channel stays null
                            // from MouseDown, but markers are still refreshed below.
                            if (selectedDataPoints.Count > 0)
                            {
                                AddSelectedDataPointsSeries(plotModel, selectedDataPoints);

                                // Remember which raw-sounding channel the user selected, since both
                                // channel series carry the same Y measurements.
                                try
                                {
                                    // Points without a NewDataPointProperties tag count as neither
                                    // raw nor derived, so raw points mixed with untagged ones
                                    // still count as raw-only.
                                    bool anyRaw = selectedDataPoints.Any(
                                        p => p.Tag is TEMImager.Services.NewDataPointProperties ndp && ndp.IsRawData);
                                    bool anyDerived = selectedDataPoints.Any(
                                        p => p.Tag is TEMImager.Services.NewDataPointProperties ndp && !ndp.IsRawData);

                                    if (anyRaw && !anyDerived)
                                    {
                                        // A series counts as LM or HM when its Title contains
                                        // those letters, ignoring case, and a title containing
                                        // both sets both flags. The inner loop stops at the first
                                        // selected point found in a series; the outer loop stops
                                        // once both channels are seen.
                                        bool inLm = false, inHm = false;
                                        foreach (var s in plotModel.Series.OfType<ScatterSeries>())
                                        {
                                            bool isLm = s.Title?.IndexOf("LM", StringComparison.OrdinalIgnoreCase) >= 0;
                                            bool isHm = s.Title?.IndexOf("HM", StringComparison.OrdinalIgnoreCase) >= 0;
                                            if (!isLm && !isHm) continue;
                                            foreach (var selectedPoint in selectedDataPoints)
                                            {
                                                if (s.Points.Contains(selectedPoint))
                                                {
                                                    if (isLm) inLm = true;
                                                    if (isHm) inHm = true;
                                                    break;
                                                }
                                            }
                                            if (inLm && inHm) break;
                                        }

                                        // Points found only in LM series give LM and only in HM
                                        // series give HM, while points found in both, or in
                                        // neither, give Both.
                                        if (inLm && !inHm) _lastRawSoundingSelectedChannel = TEMImage_Beta.Processing.ChannelToProcess.LM;
                                        else if (inHm && !inLm) _lastRawSoundingSelectedChannel = TEMImage_Beta.Processing.ChannelToProcess.HM;
                                        else _lastRawSoundingSelectedChannel = TEMImage_Beta.Processing.ChannelToProcess.Both;
                                    }
                                    else
                                    {
                                        // A derived or mixed selection leaves no channel
                                        // remembered.
                                        _lastRawSoundingSelectedChannel = null;
                                    }
                                }
                                catch { /* ignore tag lookup errors */ }
                            }

                            // Runs whenever bounds were found for this view, even when the
                            // selection came back empty.
                            UpdateSelectedDataPointMarkers(); //showing markers
                        }

                        // Clear the Canvas overlay selection rectangle
                        ClearCanvasSelection(plotView);
                        plotView.InvalidatePlot(true);
                    }
                }
            }
        }

        private void DataPlot_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // When the sender is not a PlotView or has no Model, the handler logs and returns
            // without clearing anything.
            PlotView plotView = sender as PlotView;
            if (plotView == null)
            {
                Console.WriteLine("Error: Sender is not a PlotView.");
                return;
            }

            var plotModel = plotView.Model;
            if (plotModel == null)
            {
                Console.WriteLine("Error: PlotView.Model is null.");
                return;
            }

            try
            {
                // Clear the data series

                if (plotModel.Series != null)
                {
                    // Every series and annotation on the sounding plot is removed, not just
                    // selection overlays. Clearing the shared selectedDataPoints below also drops
                    // any profile selection held there, while _selectedPointsByPlot keeps its
                    // per-plot lists.
                    plotModel.Series.Clear();
                }
                // When the raw sounding selection is cleared, forget which channel it was assigned to
                _lastRawSoundingSelectedChannel = null;
                // Clear the Annotations from the soundingdataview; selections and rectangles resets
                if (plotModel.Annotations != null)
                {
                    plotModel.Annotations.Clear();
                }

                // Clear the selection series on the profile plots
                ClearSelectionSeries(false, true);
                
                // Clear the selected data points
                selectedDataPoints?.Clear();

                // Refresh the plot
                plotView.InvalidatePlot(true);
            }
            catch (Exception ex)
            {
                // Failures are only logged, and steps completed before the failing one stay
                // applied.
                Console.WriteLine("An error occurred in DataPlot_MouseDoubleClick: " + ex.Message);
            }
        }

        // Double-click on profile plots (LM/HM) removes the selection rectangles, the selected points series
        // and the selected data point markers
        private void ProfilePlot_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var plotView = sender as PlotView;
                if (plotView?.Model == null)
                {
                    return;
                }

                // Clear any annotations and selection rectangles from the profile plot
                try 
                { 
                    // Every annotation on the double-clicked profile is removed, including any not
                    // created by StoreLastSelection; the rectangle the same drag drew on the other
                    // profile stays.
                    plotView.Model.Annotations?.Clear(); 
                }
                catch { }

                try
                {
                    if (lastSelectionRectangles.ContainsKey(plotView.Model))
                    {
                        // The model's rectangle list and the view's bounds are dropped so the
                        // tracking matches the now-empty annotation collection.
                        lastSelectionRectangles.Remove(plotView.Model);
                    }
                }
                catch { }

                try
                {
                    if (_selectionBoundsByView.ContainsKey(plotView))
                    {
                        _selectionBoundsByView.Remove(plotView);
                    }
                }
                catch { }
                
                // Also clear the Canvas overlay selection rectangle
                HideCanvasSelectionRectangle(plotView);

                // Remove the selected data points series from the profile plot
                try
                {
                    // Only the first series tagged "SelectedDataPointsSeries" is removed, and the
                    // tag is compared through ToString.
                    var selectedPointsSeries = plotView.Model.Series.FirstOrDefault(s => s.Tag?.ToString() == "SelectedDataPointsSeries");
                    if (selectedPointsSeries != null)
                    {
                        plotView.Model.Series.Remove(selectedPointsSeries);
                    }
                }
                catch { }
                
                // Clear the static selected data point markers from modelplot
                ClearSelectedDataPointMarkers();

                try 
                { 
                    plotView.InvalidatePlot(true); 
                }
                catch { }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred in ProfilePlot_MouseDoubleClick: " + ex.Message);
            }
        }
    }
}
