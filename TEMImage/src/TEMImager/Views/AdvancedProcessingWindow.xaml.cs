/*
 * Runs four batch edits on a loaded project through an AdvancedProcessing instance built from the
 * TEMProjectService: syncing HM zero flags to LM, deleting gates, re-enabling gates and flipping
 * signs on chosen survey lines. Each button handler follows the same pattern: disable its button,
 * read its inputs, await the async operation with a progress callback that updates the window
 * through the Dispatcher, show the result counts, and re-enable the button in finally. When no
 * data is loaded at construction, _advancedProcessing stays null, the buttons are disabled and
 * every handler returns at once. The flip line list is filled once by LoadFlipLines, and
 * UpdateFlipLineSelectionSummary keeps the summary text and the select-all checkbox in step with
 * the list box selection.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TEMImager.DataProcessing;
using TEMImager.EMdataObjects;
using TEMImager.Services;

// Resolve the SurveyLine ambiguity
using SurveyLine = TEMImager.Services.SurveyLine;

namespace TEMImager.Views
{
    public partial class AdvancedProcessingWindow : Window
    {
        /// <summary>
        /// One row of the flip line list box; BtnFlipSign_Click casts the list box's SelectedItems
        /// back to this type to get the line numbers.
        /// </summary>
        private sealed class LineSelectionItem
        {
            public int LineNumber { get; init; }
            public int StationCount { get; init; }
        }

        private readonly TEMProjectService? _projectService;
        /// <summary>
        /// Null when the service was null or had no data loaded, so every click handler checks it
        /// before doing anything.
        /// </summary>
        private readonly AdvancedProcessing? _advancedProcessing;
        /// <summary>
        /// Bound as the list box ItemsSource; its Count is the total that the select-all logic
        /// compares against.
        /// </summary>
        private readonly List<LineSelectionItem> _availableFlipLines = new List<LineSelectionItem>();

        public AdvancedProcessingWindow(TEMProjectService projectService)
        {
            InitializeComponent();
            _projectService = projectService;

            // Processing and the line list are set up only when data is already loaded; otherwise
            // the window stays open with its action buttons disabled.
            if (_projectService != null && _projectService.IsDataLoaded)
            {
                _advancedProcessing = new AdvancedProcessing(_projectService);
                LoadFlipLines();
            }
            else
            {
                BtnSync.IsEnabled = false;
                BtnDeleteGates.IsEnabled = false;
                BtnEnableGates.IsEnabled = false;
                BtnFlipSign.IsEnabled = false;
                SyncResult.Text = "Project service not available.";
                FlipResult.Text = "Project service not available.";
            }
        }

        /// <summary>
        /// The handler is async void, so the whole body sits inside try/catch and any failure is
        /// shown in SyncResult rather than escaping.
        /// </summary>
        private async void BtnSync_Click(object sender, RoutedEventArgs e)
        {
            if (_advancedProcessing == null) return;

            BtnSync.IsEnabled = false;
            SyncResult.Text = "Running synchronization...";
            try
            {
                // tb stays null unless the text parses as a positive invariant-culture number:
                // "2.5" gives 2.5, while "0", "-3" and "abc" all leave it null.
                double? tb = null;
                var txt = TxtTimeBuffer.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(txt) && double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0)
                    tb = v;

                // Dispatcher.Invoke runs each progress update on the window's UI thread, so the
                // callback works whichever thread calls it.
                var result = await _advancedProcessing.SyncHmZeroFlagsToLmAsync(
                    logHostLm: true, logHostHm: true,
                    progress: (p, msg) => Dispatcher.Invoke(() => { SyncProgress.Value = p; SyncResult.Text = msg; }),
                    timeBufferSeconds: tb,
                    excludeValue1InHmChecks: true);

                // The final summary replaces the last progress message.
                SyncResult.Text = $"{result.Message} (LM modified: {result.ModifiedLmStacks}, Stations updated: {result.StationsUpdated})";
                SyncProgress.Value = 1.0;
            }
            catch (Exception ex)
            {
                SyncResult.Text = "Error: " + ex.Message;
            }
            finally { BtnSync.IsEnabled = true; }
        }

        private async void BtnDeleteGates_Click(object sender, RoutedEventArgs e)
        {
            if (_advancedProcessing == null) return;

            BtnDeleteGates.IsEnabled = false;
            DeleteResult.Text = "Applying deletions...";
            DeleteProgress.Value = 0;

            // An unchecked box sends an empty array, so only the checked mode's gates are touched.
            int[] lmDel = ChkLM.IsChecked == true ? ParseGateList(TxtLMGates.Text) : Array.Empty<int>();
            int[] hmDel = ChkHM.IsChecked == true ? ParseGateList(TxtHMGates.Text) : Array.Empty<int>();

            try
            {
                // Summaries are always recalculated and host logging is off for this operation.
                var result = await _advancedProcessing.DeleteGatesAsync(
                    lmGatesToDelete: lmDel, hmGatesToDelete: hmDel,
                    alwaysRecalcSummaries: true, logHosts: false,
                    progress: (p, msg) => Dispatcher.Invoke(() => { DeleteProgress.Value = p; DeleteResult.Text = msg; })
                );
                DeleteResult.Text = $"{result.Message} (LM edits: {result.LmFlagEdits}, HM edits: {result.HmFlagEdits}, Stations updated: {result.StationsUpdated})";
                DeleteProgress.Value = 1.0;
            }
            catch (Exception ex) { DeleteResult.Text = "Error: " + ex.Message; }
            finally { BtnDeleteGates.IsEnabled = true; }
        }

        private async void BtnEnableGates_Click(object sender, RoutedEventArgs e)
        {
            if (_advancedProcessing == null) return;

            BtnEnableGates.IsEnabled = false;
            EnableResult.Text = "Applying enables...";
            EnableProgress.Value = 0;

            // Same parsing as the delete path: 1-based user gate numbers become sorted, distinct
            // 0-based indices.
            int[] lmEnable = ChkLMEnable.IsChecked == true ? ParseGateList(TxtLMGatesEnable.Text) : Array.Empty<int>();
            int[] hmEnable = ChkHMEnable.IsChecked == true ? ParseGateList(TxtHMGatesEnable.Text) : Array.Empty<int>();

            try
            {
                var result = await _advancedProcessing.EnableGatesAsync(
                    lmGatesToEnable: lmEnable, hmGatesToEnable: hmEnable,
                    alwaysRecalcSummaries: true, logHosts: false,
                    progress: (p, msg) => Dispatcher.Invoke(() => { EnableProgress.Value = p; EnableResult.Text = msg; })
                );
                EnableResult.Text = $"{result.Message} (LM edits: {result.LmFlagEdits}, HM edits: {result.HmFlagEdits}, Stations updated: {result.StationsUpdated})";
                EnableProgress.Value = 1.0;
            }
            catch (Exception ex) { EnableResult.Text = "Error: " + ex.Message; }
            finally { BtnEnableGates.IsEnabled = true; }
        }

        private async void BtnFlipSign_Click(object sender, RoutedEventArgs e)
        {
            if (_advancedProcessing == null)
                return;

            // Line numbers are deduplicated and sent in ascending order.
            var selectedLines = FlipLineNumbersListBox.SelectedItems
                .Cast<LineSelectionItem>()
                .Select(item => item.LineNumber)
                .Distinct()
                .OrderBy(line => line)
                .ToArray();
            bool flipLmSigns = ChkFlipLM.IsChecked == true;
            bool flipHmSigns = ChkFlipHM.IsChecked == true;

            BtnFlipSign.IsEnabled = false;
            FlipResult.Text = "Applying sign flip...";
            FlipProgress.Value = 0;

            try
            {
                var result = await _advancedProcessing.FlipSignAsync(
                    selectedLines,
                    flipLmSigns,
                    flipHmSigns,
                    true,
                    (p, msg) =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            FlipProgress.Value = p;
                            FlipResult.Text = msg;
                        });
                    });

                FlipResult.Text = $"{result.Message} (Raw stacks LM/HM: {result.RawLmStacks}/{result.RawHmStacks}, " +
                                  $"Station stacks LM/HM: {result.StationLmStacks}/{result.StationHmStacks}, " +
                                  $"Raw gates LM/HM: {result.RawLmGateFlips}/{result.RawHmGateFlips}, " +
                                  $"Station gates LM/HM: {result.StationLmGateFlips}/{result.StationHmGateFlips})";
                // The bar is filled only on success; a failed result resets it to zero.
                FlipProgress.Value = result.Success ? 1.0 : 0.0;
            }
            catch (Exception ex)
            {
                FlipResult.Text = "Error: " + ex.Message;
                FlipProgress.Value = 0.0;
            }
            finally
            {
                BtnFlipSign.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch: survey lines are grouped by LineNumber and the first of
        /// each group is kept, so each line number appears once, in ascending order.
        /// </summary>
        private void LoadFlipLines()
        {
            _availableFlipLines.Clear();
            if (_projectService == null)
            {
                FlipLineSelectionSummary.Text = "Project service not available";
                return;
            }

            var lines = _projectService.SurveyLines?
                .GroupBy(sl => sl.LineNumber)
                .Select(g => g.First())
                .OrderBy(sl => sl.LineNumber)
                .ToList();

            // lines is null when SurveyLines is null, which is treated the same as an empty list.
            if (lines == null || lines.Count == 0)
            {
                FlipLineNumbersListBox.ItemsSource = null;
                FlipLineSelectionSummary.Text = "No survey lines found";
                BtnFlipSign.IsEnabled = false;
                return;
            }

            foreach (var line in lines)
            {
                // A null station result counts as 0 stations.
                var stationCount = _projectService.GetStationStackData(line.LineNumber)?.Count() ?? 0;
                _availableFlipLines.Add(new LineSelectionItem
                {
                    LineNumber = line.LineNumber,
                    StationCount = stationCount
                });
            }

            // Clearing ItemsSource first makes the list box rebind, even when the same list
            // instance is assigned again.
            FlipLineNumbersListBox.ItemsSource = null;
            FlipLineNumbersListBox.ItemsSource = _availableFlipLines;
            UpdateFlipLineSelectionSummary();
        }

        private void SelectAllFlipLinesCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            FlipLineNumbersListBox.SelectAll();
            UpdateFlipLineSelectionSummary();
        }

        private void SelectAllFlipLinesCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clears the selection only when every line is selected. If the user deselects one of
            // 5 lines, the summary update unchecks the box while 4 of 5 are still selected, so
            // this check keeps those 4.
            if (FlipLineNumbersListBox.SelectedItems.Count == _availableFlipLines.Count)
                FlipLineNumbersListBox.UnselectAll();

            UpdateFlipLineSelectionSummary();
        }

        private void FlipLineNumbersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateFlipLineSelectionSummary();
        }

        private void UpdateFlipLineSelectionSummary()
        {
            // The null checks cover calls made before the named controls have been assigned.
            var selectedCount = FlipLineNumbersListBox?.SelectedItems.Count ?? 0;
            var totalCount = _availableFlipLines.Count;
            if (FlipLineSelectionSummary == null)
                return;

            FlipLineSelectionSummary.Text = selectedCount == 0
                ? "No lines selected"
                : $"{selectedCount} of {totalCount} line(s) selected";

            // The box is checked only when the list is non-empty and fully selected. Setting it
            // raises Checked or Unchecked, which call back here; that stops once IsChecked no
            // longer changes.
            if (SelectAllFlipLinesCheckBox != null)
                SelectAllFlipLinesCheckBox.IsChecked = totalCount > 0 && selectedCount == totalCount;
        }

        /// <summary>
        /// Splits on commas, spaces, semicolons and tabs, keeps integers of 1 or more and turns
        /// them into 0-based indices. Duplicates are removed and the result is sorted, so "3, 1;3 x
        /// 0" gives [0, 2].
        /// </summary>
        private static int[] ParseGateList(string txt)
        {
            if (string.IsNullOrWhiteSpace(txt)) return Array.Empty<int>();
            var parts = txt.Split(new[] { ',', ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<int>();
            foreach (var p in parts)
                if (int.TryParse(p.Trim(), out int v) && v >= 1) list.Add(v - 1);
            return list.Distinct().OrderBy(v => v).ToArray();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => this.Close();
    }
}
