/*
 * Handles the main window's context-menu actions on selected plot points (enable, disable, flip
 * sign), redraws the plot panes and the sounding decay plot, and reacts to shared plot-display
 * settings events. The point actions change flags through _temDataPlotService, redraw the plots,
 * clear the selection and set UnsavedDataFlag. Then either the selected line is only recorded in
 * ChangedLineNumbers, or it is reprocessed in the background with Processing.ReprocessLineAuto.
 * The results of that work return to the UI thread through Dispatcher.Invoke, which updates
 * ChangedLineNumbers and HasPendingRawDataChanges. State shared across these methods includes
 * selectedDataPoints, _currentSelectionPlot, _paneSettings and _lastSoundingPoints.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp.Wpf;
using ProjNET.CoordinateSystems;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml.Linq;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using LicenseSystem;
using LicenseSystem.Services;
using Microsoft.Win32;
using TEMImage_Beta.Processing;
using TEMImage_Beta.IearcoilCalibration;
using TEMImage_Beta.LineAdjustment;
using TEMImager.Helper;
using Ookii.Dialogs.Wpf;
using System.Net.Http;
using Newtonsoft.Json;
using static System.Net.Mime.MediaTypeNames;
using TEMImage_Beta.Utilities;
using TEMImage_Beta.Survey;
using TEMImager.Services;

namespace TEMImager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Settings for a single pane: which channel and whether to show Raw or Station data
        /// </summary>
        private class PaneSettings
        {
            /// <summary>
            /// DetermineChannelToProcessFromSelection compares this case-insensitively with "LM"
            /// and "HM". The empty default matches neither, so the channel choice falls through to
            /// the later checks.
            /// </summary>
            public string Channel { get; set; } = "";
            /// <summary>
            /// When a selection is mixed or empty, the enable and disable handlers use this to
            /// choose raw reprocessing (false) or change tracking only (true). RefreshCurrentPlots
            /// also passes it to the pane plotting call.
            /// </summary>
            public bool UseStationData { get; set; } = false;
            /// <summary>
            /// Passed unchanged to PlotVoltageDataForPane each time the pane is redrawn.
            /// </summary>
            public bool UseDateTimeXAxis { get; set; } = false;
        }

        /// <summary>
        /// Bindable flag with a private setter. PropertyChanged fires only when the value actually
        /// changes, so setting the same value twice raises no second notification.
        /// </summary>
        public bool IsUiEnabled
        {
            get { return _isUiEnabled; }
            private set
            {
                if (_isUiEnabled != value)
                {
                    _isUiEnabled = value;
                    RaisePropertyChanged("IsUiEnabled");
                }
            }
        }

        /// <summary>
        /// Bindable status text. As with IsUiEnabled, PropertyChanged is raised only when the new
        /// string differs from the stored one.
        /// </summary>
        public string BusyMessage
        {
            get { return _busyMessage; }
            private set
            {
                if (_busyMessage != value)
                {
                    _busyMessage = value;
                    RaisePropertyChanged("BusyMessage");
                }
            }
        }

        /// <summary>
        /// Raised by RaisePropertyChanged for IsUiEnabled and BusyMessage, which lets bindings pick
        /// up their changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a handler that unsubscribes between the
            // null check and the call cannot cause a null invocation.
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Clears the disabled flag on the selected points, redraws the plots, and then either
        /// records the selected line as changed or reprocesses it in the background, depending on
        /// whether the edited points are raw or station data.
        /// </summary>
        private void Enable_Data_Click(object sender, RoutedEventArgs e)
        {
            // With no selected points or no plot service, the click does nothing at all, and the
            // unsaved flag is left as it is.
            if (selectedDataPoints.Count > 0 && _temDataPlotService != null)
            {
                // Re-enable the data points
                List<NewDataPointProperties> pointsToDisable =  new List<NewDataPointProperties>();
                // Only points whose Tag holds NewDataPointProperties are passed to the service;
                // points with any other tag are skipped.
                for (int i = 0; i < selectedDataPoints.Count; i++)
                {
                    if (selectedDataPoints[i].Tag is NewDataPointProperties dataPointProps)
                    {
                        pointsToDisable.Add(dataPointProps);
                    }
                }

                // The flags change before any redraw, so RefreshCurrentPlots below draws the
                // points as already enabled.
                _temDataPlotService.EnableDataPointFlags(pointsToDisable);

                // Simple decision rule:
                // - If all selected points are raw data, the line is reprocessed from raw data.
                // - If all selected points are station data, the line is only marked as changed.
                // - If mixed raw/station OR no points selected (we can’t tell), fall back to the pane or app setting:
                //     Raw => reprocess, Station => mark as changed.
                bool displayAsRaw;
                // A point counts toward neither flag if it is not a ScatterPoint or its Tag is not
                // NewDataPointProperties. Example: two raw points and one station point make both
                // flags true, so the choice falls to the pane setting.
                bool anySelectedRaw = selectedDataPoints.Any(p => (p is ScatterPoint sp) && sp.Tag is NewDataPointProperties np && np.IsRawData);
                bool anySelectedStation = selectedDataPoints.Any(p => (p is ScatterPoint sp) && sp.Tag is NewDataPointProperties np && !np.IsRawData);

                if (anySelectedRaw && !anySelectedStation)
                {
                    displayAsRaw = true;
                }
                else if (anySelectedStation && !anySelectedRaw)
                {
                    displayAsRaw = false;
                }
                else
                {
                    // Fallback order: first the settings of the pane the selection came from, then
                    // the application-wide DataDisplayMode. Example: a pane with UseStationData =
                    // true gives displayAsRaw = false.
                    if (_currentSelectionPlot != null && _paneSettings.TryGetValue(_currentSelectionPlot, out var enablePaneSettings))
                        displayAsRaw = !enablePaneSettings.UseStationData;
                    else
                        displayAsRaw = UserSettings.Instance.DataDisplayMode == DataDisplayMode.Raw;
                }

                // Refresh plots to show changes (this handles showing enabled points)
                RefreshCurrentPlots();
                // The selection is cleared after the redraw. RefreshCurrentPlots was called
                // without points, so the sounding plot was redrawn from _lastSoundingPoints if it
                // has any.
                selectedDataPoints.Clear();
                ClearSelectedDataPointMarkers();

                // Mark project as unsaved
                UnsavedDataFlag = true;

                // Without a selected line the flag change and the unsaved mark still apply, but
                // nothing is recorded in ChangedLineNumbers and no reprocessing starts.
                if (selectedLine != null)
                {
                    // The station path records the line in ChangedLineNumbers and starts no
                    // processing.
                    if (!displayAsRaw)
                    {
                        // Station point edits: mark the line as changed and wait for an explicit reprocess
                        ChangedLineNumbers.Add(selectedLine.LineNumber);
                        // HasPendingRawDataChanges is recomputed from the collection's count
                        // rather than simply set to true, which keeps it consistent with the
                        // collection's contents.
                        HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                    }
                    else
                    {
                        // Regenerate station layers from the edited raw data in background
                        int currentLineNo = selectedLine.LineNumber;
                        // Determine which channel(s) to process based on selected plot(s)
                        var channelToProcess = DetermineChannelToProcessFromSelection();

                        // If any link in the chain is null the result is an empty string, and that
                        // matches none of the instrument names below.
                        string instrumentTypeLocal = _temProjectService?.GetRxTxSpecs()?.RxTxSpecs?.InstrumentType ?? string.Empty;
                        // The comparisons ignore case, so any casing of "stemp" or "stem" counts
                        // as this instrument type.
                        bool isStemInstrument = instrumentTypeLocal.Equals("sTEMp", StringComparison.OrdinalIgnoreCase) ||
                                                instrumentTypeLocal.Equals("STEM", StringComparison.OrdinalIgnoreCase) ||
                                                instrumentTypeLocal.Equals("sTEM", StringComparison.OrdinalIgnoreCase);

                        // Fire-and-forget work: the discarded Task is never awaited, and the
                        // captured currentLineNo keeps later changes to selectedLine from
                        // affecting which line is processed.
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                // Both branches call ReprocessLineAuto with the same line, service
                                // and channel, and handle the result the same way.
                                if (!isStemInstrument && channelToProcess != TEMImage_Beta.Processing.ChannelToProcess.Both)
                                {
                                    var (succ, _newCount, errMsg) = TEMImage_Beta.Processing.Processing.ReprocessLineAuto(currentLineNo, _temProjectService, channelToProcess);
                                    // The collection, the flag and the plots belong to the UI, so
                                    // the result is applied on the dispatcher. Invoke blocks the
                                    // worker until the UI has applied it.
                                    Dispatcher.Invoke(() =>
                                    {
                                    if (succ)
                                    {
                                        // On success the line is no longer pending. The plots are
                                        // redrawn so the regenerated station data shows.
                                        ChangedLineNumbers.Remove(currentLineNo);
                                        HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                                        RefreshCurrentPlots();
                                    }
                                    else
                                    {
                                        // On failure the line stays recorded as changed, so an
                                        // explicit reprocess can still pick it up later.
                                        ChangedLineNumbers.Add(currentLineNo);
                                        HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                                    }
                                });
                                }
                                else
                                {
                                    // For sTEMp, process all flagged points (processing decides based on instrument type)
                                    var (succ, _newCount, errMsg) = TEMImage_Beta.Processing.Processing.ReprocessLineAuto(currentLineNo, _temProjectService, channelToProcess);
                                    Dispatcher.Invoke(() =>
                                    {
                                    if (succ)
                                    {
                                        ChangedLineNumbers.Remove(currentLineNo);
                                        HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                                        RefreshCurrentPlots();
                                    }
                                    else
                                    {
                                        ChangedLineNumbers.Add(currentLineNo);
                                        HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                                    }
                                    });
                                }
                            }
                            catch (Exception)
                            {
                                // Any exception from reprocessing is swallowed here; the only
                                // visible effect is that the line stays recorded as pending.
                                Dispatcher.Invoke(() =>
                                {
                                    ChangedLineNumbers.Add(currentLineNo);
                                    HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                                });
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of Enable_Data_Click. It sets the disabled flag on the selected points and then
        /// follows the same redraw, change-tracking and background-reprocess steps.
        /// </summary>
        private void Disable_Data_Click(object sender, RoutedEventArgs e)
        {
            // With no selection or no plot service the click does nothing.
            if (selectedDataPoints.Count > 0 && _temDataPlotService != null)
            {
                // Disable the data points
                List<NewDataPointProperties> pointsToDisable = new List<NewDataPointProperties>();
                // Only points whose Tag is NewDataPointProperties are passed to the service.
                for (int i = 0; i < selectedDataPoints.Count; i++)
                {
                    if (selectedDataPoints[i].Tag is NewDataPointProperties dataPointProps)
                    {
                        pointsToDisable.Add(dataPointProps);
                    }
                }

                // The flags must be set before RefreshCurrentPlots so the redraw reflects the
                // disabled state.
                _temDataPlotService.DisableDataPointFlags(pointsToDisable);

                // Simple decision rule:
                // - If all selected points are raw data, the line is reprocessed from raw data.
                // - If all selected points are station data, the line is only marked as changed.
                // - If mixed raw/station OR no points selected (we can’t tell), fall back to the pane or app setting:
                //     Raw => reprocess, Station => mark as changed.
                bool displayAsRaw;
                // The same classification as in the enable handler applies: points without
                // NewDataPointProperties tags count toward neither flag.
                bool anySelectedRaw = selectedDataPoints.Any(p => (p is ScatterPoint sp) && sp.Tag is NewDataPointProperties np && np.IsRawData);
                bool anySelectedStation = selectedDataPoints.Any(p => (p is ScatterPoint sp) && sp.Tag is NewDataPointProperties np && !np.IsRawData);

                if (anySelectedRaw && !anySelectedStation)
                {
                    displayAsRaw = true;
                }
                else if (anySelectedStation && !anySelectedRaw)
                {
                    displayAsRaw = false;
                }
                else
                {
                    // Mixed selection or none: use the pane or app setting to determine raw vs station display.
                    if (_currentSelectionPlot != null && _paneSettings.TryGetValue(_currentSelectionPlot, out var paneSettings))
                        displayAsRaw = !paneSettings.UseStationData;
                    else
                        displayAsRaw = UserSettings.Instance.DataDisplayMode == DataDisplayMode.Raw;
                }

                // Refresh plots to show changes (this handles hiding raw data when disabled)
                RefreshCurrentPlots();
                // The selection is cleared after the redraw, which used no explicit points, so the
                // sounding plot fell back to _lastSoundingPoints.
                selectedDataPoints.Clear();
                ClearSelectedDataPointMarkers();

                // Mark project as unsaved
                UnsavedDataFlag = true;

                // Without a selected line no line is recorded as changed or reprocessed.
                if (selectedLine != null)
                {
                    // Station data is only recorded as changed here, and the line waits for an
                    // explicit reprocess.
                    if (!displayAsRaw)
                    {
                        // Station point edits: mark the line as changed and wait for an explicit reprocess
                        ChangedLineNumbers.Add(selectedLine.LineNumber);
                        HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                    }
                    else
                    {
                        // Regenerate station layers from the edited raw data in background
                        int currentLineNo = selectedLine.LineNumber;
                        // Determine which channel(s) to process based on selected plot(s)
                        var channelToProcess = DetermineChannelToProcessFromSelection();

                        // This gives an empty string when the project service or any spec along
                        // the chain is null.
                        string instrumentTypeLocal = _temProjectService?.GetRxTxSpecs()?.RxTxSpecs?.InstrumentType ?? string.Empty;
                        // The match ignores case, so "STEM" and "sTEM" are the same test.
                        bool isStemInstrument = instrumentTypeLocal.Equals("sTEMp", StringComparison.OrdinalIgnoreCase) ||
                                                instrumentTypeLocal.Equals("STEM", StringComparison.OrdinalIgnoreCase) ||
                                                instrumentTypeLocal.Equals("sTEM", StringComparison.OrdinalIgnoreCase);

                        // Background reprocess that is never awaited; the line number is captured
                        // before the task starts.
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                // Both branches call ReprocessLineAuto with the same arguments and
                                // apply the same result handling.
                                if (!isStemInstrument && channelToProcess != TEMImage_Beta.Processing.ChannelToProcess.Both)
                                {
                                    var (succ, _newCount, errMsg) = TEMImage_Beta.Processing.Processing.ReprocessLineAuto(currentLineNo, _temProjectService, channelToProcess);
                                    // Results are applied on the UI thread, and the worker waits
                                    // until that is done.
                                    Dispatcher.Invoke(() =>
                                    {
                                    if (succ)
                                    {
                                        // Success removes the line from the pending set and
                                        // redraws the plots.
                                        ChangedLineNumbers.Remove(currentLineNo);
                                        HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                                        RefreshCurrentPlots();
                                    }
                                    else
                                    {
                                        // Failure keeps the line recorded so it can be reprocessed
                                        // later.
                                        ChangedLineNumbers.Add(currentLineNo);
                                        HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                                    }
                                });
                                }
                                else
                                {
                                    // For sTEMp, process all flagged points (processing decides based on instrument type)
                                    var (succ, _newCount, errMsg) = TEMImage_Beta.Processing.Processing.ReprocessLineAuto(currentLineNo, _temProjectService, channelToProcess);
                                    Dispatcher.Invoke(() =>
                                    {
                                    if (succ)
                                    {
                                        ChangedLineNumbers.Remove(currentLineNo);
                                        HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                                        RefreshCurrentPlots();
                                    }
                                    else
                                    {
                                        ChangedLineNumbers.Add(currentLineNo);
                                        HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                                    }
                                    });
                                }
                            }
                            catch (Exception)
                            {
                                // Exceptions are swallowed here, and the line is left recorded as
                                // changed.
                                Dispatcher.Invoke(() =>
                                {
                                    ChangedLineNumbers.Add(currentLineNo);
                                    HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                                });
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Reverses the sign of the selected points' values through the plot service. Each line
        /// that owns at least one selected raw point is then reprocessed in the background on both
        /// channels.
        /// </summary>
        private void Flip_Sign_Click(object sender, RoutedEventArgs e)
        {
            // A null or empty selection returns silently. Missing services, by contrast, produce a
            // warning dialog below.
            if (selectedDataPoints == null || selectedDataPoints.Count == 0) return;
            if (_temDataPlotService == null || _temProjectService == null)
            {
                System.Windows.MessageBox.Show("Flip Sign not available (services not initialized).", "Flip Sign", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Collect selected point props
            var props = new List<NewDataPointProperties>();
            // A set, so many selected points on the same line still start only one reprocess for
            // that line.
            var affectedLines = new HashSet<int>();
            foreach (var sp in selectedDataPoints)
            {
                if (sp.Tag is NewDataPointProperties dp)
                {
                    props.Add(dp);
                    // Only raw points add their line; station points have their sign flipped but
                    // start no reprocessing.
                    if (dp.IsRawData) affectedLines.Add(dp.LineNumber);
                }
            }

            // If no selected point carries NewDataPointProperties, nothing is flipped and no
            // message is shown.
            if (props.Count == 0) return;

            _temDataPlotService.FlipSignForDataPoints(props, false);
            UnsavedDataFlag = true;

            // Reprocess affected lines so station data follows the new sign
            if (affectedLines.Count > 0)
            {
                foreach (var ln in affectedLines)
                {
                    // Each task captures its own copy of the line number.
                    int lno = ln;
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            // Both channels are always reprocessed here, unlike the enable and
                            // disable paths, which narrow the channel using the selection.
                            var (success, newCount, errorMessage) = TEMImage_Beta.Processing.Processing.ReprocessLineAuto(lno, _temProjectService, ChannelToProcess.Both);
                            Dispatcher.Invoke(() => {
                                if (success)
                                    ChangedLineNumbers.Remove(lno);
                                else
                                    ChangedLineNumbers.Add(lno);
                                // The copy is taken when this UI callback runs. If
                                // selectedDataPoints is empty by then, RefreshCurrentPlots falls
                                // back to _lastSoundingPoints for the sounding plot.
                                RefreshCurrentPlots(new List<ScatterPoint>(selectedDataPoints));
                            });
                        }
                        catch (Exception)
                        {
                            // An exception is swallowed and the line is recorded as pending.
                            Dispatcher.Invoke(() => {
                                ChangedLineNumbers.Add(lno);
                                HasPendingRawDataChanges = ChangedLineNumbers.Count > 0;
                            });
                        }
                    });
                }
            }
            else
            {
                // No reprocess needed for station-only; just refresh plots with current selection
                RefreshCurrentPlots(new List<ScatterPoint>(selectedDataPoints));
            }

            // Clear selection after flagging
            selectedDataPoints.Clear();
            // This clears the selection right after the background tasks are queued, before their
            // results arrive.
            ClearSelectedDataPointMarkers();
            // The confirmation appears as soon as the sign flip is applied in the service and does
            // not wait for any background reprocess to finish.
            System.Windows.MessageBox.Show("Sign change applied", "Flip Sign", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Determine which channel(s) to process based on currently selected plot(s).
        /// Returns LM or HM if selection is channel-specific, Both otherwise.
        /// </summary>
        private ChannelToProcess DetermineChannelToProcessFromSelection()
        {
            // Any exception during the checks is swallowed, and the method falls through to return
            // Both.
            try
            {
                // 1) If selected plot has channel-aware settings, prefer that (LM/HM panes)
                if (_currentSelectionPlot != null && _paneSettings.TryGetValue(_currentSelectionPlot, out var panePref))
                {
                    // The first priority is a pane configured for a single channel; its Channel
                    // setting decides directly.
                    if (string.Equals(panePref.Channel, "LM", StringComparison.OrdinalIgnoreCase))
                        return ChannelToProcess.LM;
                    if (string.Equals(panePref.Channel, "HM", StringComparison.OrdinalIgnoreCase))
                        return ChannelToProcess.HM;
                }
                // 2) If the last raw sounding selection was channel-specific (LM/HM), honor that
                if (_lastRawSoundingSelectedChannel.HasValue)
                {
                    // The second priority is a channel remembered from the last raw sounding
                    // selection; when it is set, the series checks below never run.
                    return _lastRawSoundingSelectedChannel.Value;
                }
                // 3) Check if selection is on DataPlot (Raw+Station mixed pane) - check which series contain selected points
                if (_currentSelectionPlot == DataPlot)
                {
                    // With no model or no selected points on the data plot, there is nothing to
                    // inspect, so both channels are processed.
                    if (DataPlot?.Model == null || selectedDataPoints.Count == 0)
                    {
                        return ChannelToProcess.Both;
                    }

                    // Check which channel series contain the selected points
                    bool hasLM = false;
                    bool hasHM = false;

                    // Only scatter series are checked, and the channel is inferred from each
                    // series title.
                    var scatterSeries = DataPlot.Model.Series.OfType<ScatterSeries>();
                    foreach (var serie in scatterSeries)
                    {
                        var title = serie.Title ?? "";
                        // This is a substring test, so a title containing both "LM" and "HM" marks
                        // a matching point as belonging to both channels.
                        bool isLM = title.IndexOf("LM", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool isHM = title.IndexOf("HM", StringComparison.OrdinalIgnoreCase) >= 0;

                        if (isLM || isHM)
                        {
                            // Check if any selected points belong to this series
                            foreach (var point in selectedDataPoints)
                            {
                                // Points are looked up in the series' Points list with Contains. A
                                // selected point counts for a series only if that list holds it.
                                if (serie.Points.Contains(point))
                                {
                                    if (isLM) hasLM = true;
                                    if (isHM) hasHM = true;
                                    // Once both channels are seen the answer must be Both, so
                                    // scanning stops early.
                                    if (hasLM && hasHM) break;
                                }
                            }
                            if (hasLM && hasHM) break;
                        }
                    }

                    // If only one channel has selected points, return that channel
                    if (hasLM && !hasHM) return ChannelToProcess.LM;
                    if (hasHM && !hasLM) return ChannelToProcess.HM;
                }
            }
            catch
            {
                // On error, default to Both
            }

            // Reached for mixed LM/HM selections, for selections on panes or plots that name no
            // channel, and after errors. Example: one point in an "LM" series and one in an "HM"
            // series gives Both.
            return ChannelToProcess.Both;
        }

        /// <summary>
        /// Redraws the LM and HM panes from the flags and settings now in force, then redraws the
        /// sounding decay plot. It uses the given points if any, and otherwise the last sounding
        /// points.
        /// </summary>
        private void RefreshCurrentPlots(List<ScatterPoint> selectedPointsForSounding = null)
        {
            try
            {
                // Without a selected line or a plot service, nothing is redrawn.
                if (selectedLine != null && _temDataPlotService != null)
                {
                    // Refresh LM plot
                    var lmPlotView = this.FindName("LM_Plotview") as OxyPlot.SkiaSharp.Wpf.PlotView;
                    // A pane is redrawn only if it exists and has an entry in _paneSettings. Its
                    // Channel, UseStationData and UseDateTimeXAxis drive the plot call.
                    if (lmPlotView != null && _paneSettings.TryGetValue(lmPlotView, out var lmSettings))
                    {
                        // Order matters: the pane is plotted first, and only then are manual
                        // Y-axis limits and the persistent selection applied on top of the new
                        // plot.
                        _temDataPlotService.PlotVoltageDataForPane(
                            selectedLine.LineNumber,
                            lmSettings.Channel,
                            lmPlotView,
                            lmSettings.UseStationData,
                            lmSettings.UseDateTimeXAxis);

                        // Apply manual Y-axis overrides if configured (after plot is displayed)
                        ApplyManualYAxisIfConfigured(lmPlotView);

                        // Restore persistent selector state if any
                        ReapplyPersistentSelectionIfAny(lmPlotView);
                    }

                    // Refresh HM plot
                    var hmPlotView = this.FindName("HM_Plotview") as OxyPlot.SkiaSharp.Wpf.PlotView;
                    // The HM pane follows the same rule: it is skipped unless it has pane
                    // settings.
                    if (hmPlotView != null && _paneSettings.TryGetValue(hmPlotView, out var hmSettings))
                    {
                        _temDataPlotService.PlotVoltageDataForPane(
                            selectedLine.LineNumber,
                            hmSettings.Channel,
                            hmPlotView,
                            hmSettings.UseStationData,
                            hmSettings.UseDateTimeXAxis);

                        // Apply manual Y-axis overrides if configured (after plot is displayed)
                        ApplyManualYAxisIfConfigured(hmPlotView);

                        // The selection is reapplied after the Y-axis override, as on the LM pane.
                        ReapplyPersistentSelectionIfAny(hmPlotView);
                    }

                    // Refresh sounding decay if points are selected
                    // Always use saved sounding channel selections when replotting
                    if (selectedPointsForSounding != null && selectedPointsForSounding.Count > 0)
                    {
                        // Use saved channel selections from UI
                        bool showLM = LM_CheckBox?.IsChecked ?? true;
                        // Missing checkboxes default to showing both channels and hiding Rho.
                        bool showHM = HM_CheckBox?.IsChecked ?? true;
                        bool showRho = Rho_CheckBox?.IsChecked ?? false;

                        // Determine if we should use station data based on selected points
                        bool? useStationData = null;
                        // The pane where the selection was made decides first whether station data
                        // is used.
                        if (_currentSelectionPlot != null && _paneSettings.TryGetValue(_currentSelectionPlot, out var paneSettings))
                        {
                            useStationData = paneSettings.UseStationData;
                        }
                        else
                        {
                            // Check if all selected points are raw data or station data
                            bool allRaw = selectedPointsForSounding.Any(p => (p.Tag as NewDataPointProperties)?.IsRawData == true);
                            // Despite their names, both flags use Any. Mixed raw and station
                            // points leave useStationData null, and the choice is then left to the
                            // plot service.
                            bool allStation = selectedPointsForSounding.Any(p => (p.Tag as NewDataPointProperties)?.IsRawData == false);

                            if (allRaw && !allStation)
                                useStationData = false;
                            else if (allStation && !allRaw)
                                useStationData = true;
                        }

                        // Always use the remembered sounding channel selections when refreshing
                        _temDataPlotService.PlotSelectedPointsDataAsDecay(
                            selectedLine.LineNumber,
                            selectedPointsForSounding,
                            DataPlot,
                            showLM,
                            showHM,
                            showRho,
                            useStationData);

                        // Diagnostic output only; it has no effect on the plots.
                        System.Console.WriteLine($"Sounding plot refreshed with {selectedPointsForSounding.Count} points after flag changes");
                    }
                    else if (_lastSoundingPoints != null && _lastSoundingPoints.Count > 0)
                    {
                        // Fallback: if caller didn't supply updated selectedPointsForSounding (e.g. batch operations
                        // that refresh plots without passing explicit selection), re-plot using the last-known selected points.
                        bool showLM = LM_CheckBox?.IsChecked ?? true;
                        // The fallback uses the same checkbox defaults as above.
                        bool showHM = HM_CheckBox?.IsChecked ?? true;
                        // Rho is hidden unless its checkbox exists and is checked.
                        bool showRho = Rho_CheckBox?.IsChecked ?? false;

                        // The fallback redraws with the stored _lastSoundingUseStationData rather
                        // than recomputing it from the points.
                        _temDataPlotService.PlotSelectedPointsDataAsDecay(
                            selectedLine.LineNumber,
                            _lastSoundingPoints,
                            DataPlot,
                            showLM,
                            showHM,
                            showRho,
                            _lastSoundingUseStationData);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors during redrawing are logged to the console and swallowed, so a failed
                // refresh leaves the previous plots in place.
                System.Console.WriteLine($"Error refreshing plots: {ex.Message}");
            }
        }

        /// <summary>
        /// Detaches this window from the shared PlotDisplaySettingsBus events, so they no longer
        /// call into the closed window. It then removes itself from Closed.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            PlotDisplaySettingsBus.SettingsChanged -= OnPlotDisplaySettingsChanged;
            PlotDisplaySettingsBus.PersistRequested -= OnPlotDisplayPersistRequested;
            // After this the handler cannot run a second time for the same window.
            Closed -= MainWindow_Closed;
        }

        /// <summary>
        /// Saves user settings when the bus asks for them to be persisted, on whichever thread
        /// raised the request.
        /// </summary>
        private void OnPlotDisplayPersistRequested()
        {
            // When called from another thread, the call is queued asynchronously onto the UI
            // thread and re-enters this method there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnPlotDisplayPersistRequested));
                return;
            }

            // Runs only on the UI thread because of the check above.
            SaveUserSettings();
        }

        // Centralized handler for shared colormap changes
        private void OnPlotDisplaySettingsChanged(object sender, PlotDisplaySettingsChangedEventArgs e)
        {
            // Off the UI thread, the same call with the same sender and arguments is re-posted
            // asynchronously to the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnPlotDisplaySettingsChanged(sender, e)));
                return;
            }

            // ChangeKind is a bit-flag set. Colormap or Range changes only require the color scale
            // to be reapplied.
            const PlotDisplaySettingsChangeKind immediateKinds = PlotDisplaySettingsChangeKind.Colormap |
                                                                 PlotDisplaySettingsChangeKind.Range;
            // Changes to DOI mask visibility or opacity affect the model plot's overlay and
            // context menu instead.
            const PlotDisplaySettingsChangeKind modelOverlayKinds = PlotDisplaySettingsChangeKind.DoiMaskVisibility |
                                                                    PlotDisplaySettingsChangeKind.DoiMaskOpacity;

            // The two tests are independent. Example: ChangeKind = Colormap | DoiMaskOpacity runs
            // ApplyColorScale and also refreshes the model plot.
            if ((e.ChangeKind & immediateKinds) != 0)
            {
                ApplyColorScale();
            }

            if ((e.ChangeKind & modelOverlayKinds) != 0)
            {
                // The context menu state is refreshed even in aux mode.
                RefreshModelPlotContextMenuState();

                // In aux mode the model plot is not redrawn here.
                if (!_isAuxMode)
                {
                    UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
                }
            }
        }

    }
}
