/*
 * Refreshes the main window after a data operation by running one fixed sequence. It merges
 * duplicate survey lines, refreshes the line and inversion dropdowns, and chooses the current line
 * and inversion. It then redraws the profile panes and the model plot, replots the map markers
 * with the current line highlighted, and updates the inversion label. Each step reads what earlier
 * steps chose through shared window fields such as selectedLine and zoomlevelset. If any exception
 * escapes, it falls back to a reduced refresh of the dropdowns and a direct plot of the selected
 * line.
 */
using System;
using System.Net.Http;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.JavaScript;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using LicenseSystem.NetAPI.Application;
using LicenseSystem.NetAPI.Client;
using LicenseSystem.NetAPI.Controller;
using LicenseSystem.NetAPI.Features;
using LicenseSystem.NetAPI.Licensing;

using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Projections;
using ProjNet.Converters.WellKnownText;
using ProjNet.CoordinateSystems.Transformations;

using TEMImager;
using TEMImager.Models;
using TEMImager.Services;

using MaxRev.Gdal.Core;

using OxyPlot;
using OxyPlot.Series;
using OxyPlot.SkiaSharp.Wpf;


using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Point = System.Windows.Point;

using Mapsui;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.UI;
using Mapsui.UI.Wpf;
using Mapsui.Providers;
using Mapsui.Projections;

using System.ComponentModel.Design.Serialization;





namespace TEMImager
{
    public partial class MainWindow: Window, INotifyPropertyChanged
    {
        /// <summary>
        /// operationType is only logged and substring-checked for "Invert". isFirstTimeSetup forces
        /// the first dropdown line to be selected even when a line is already chosen.
        /// </summary>
        private async Task UpdateUI_AfterDataOperationAsync(string operationType, bool isFirstTimeSetup)
        {
            try
            {
                Console.WriteLine($"Starting UI harmonization after {operationType}");
                
                // Ensure no duplicate lines exist (safety): merge duplicates by LineNumber
                try
                {
                    // A missing service skips the merge. Any exception is swallowed, so a failed
                    // merge never stops the rest of the refresh.
                    _temProjectService?.EnsureUniqueSurveyLines();
                }
                catch { /* non-fatal */ }

                // 1. Update Line Dropdown
                UpdateLineDropdown();
                
                // 2. Find controls by name to ensure they exist and get fresh references

                var mainMap = this.FindName("Map_window") as MapControl;
                
                Caldatabound();
                // 3. Update other UI elements first (before selecting line)
                UpdateLineDropdown();
                UpdateInversionDropdown(false);
                
                // 4. Set defaults for first-time setup or preserve existing selections
                if (LineDropdown != null)
                {
                    // On later runs with a line already selected in the dropdown, this branch is
                    // skipped and the existing selectedLine field is kept as is.
                    if (isFirstTimeSetup || LineDropdown.SelectedItem == null)
                    {
                        // Select first available line
                        if (LineDropdown.Items.Count > 0)
                        {
                            LineDropdown.SelectedIndex = 0; // first line
                            // The dropdown text must parse as an integer. For example, item "12"
                            // resolves to the service line whose LineNumber is 12. Non-numeric
                            // text leaves selectedLine unchanged, possibly null, for the next
                            // block to handle.
                            if (int.TryParse(LineDropdown.SelectedItem.ToString(), out int firstLineNumber))
                            {
                                // resolve via service to ensure availability even if the dropdown text is stale
                                selectedLine = _temProjectService?.SurveyLines?.FirstOrDefault(l => l.LineNumber == firstLineNumber);
                            }
                        }
                    }
                    
                    // Ensure we have a line even if dropdown is empty but service has lines
                    if (selectedLine == null && _temProjectService?.SurveyLines?.Any() == true)
                    {
                        // This takes the first line in the service's own order, not the lowest
                        // number. It is reached, for example, when the dropdown is empty or its
                        // first item matches no service line.
                        var first = _temProjectService.SurveyLines.First();
                            selectedLine = first;
                            // attempt to mirror selection in dropdown (best-effort)
                            string target = first.LineNumber.ToString();
                            for (int i = 0; i < LineDropdown.Items.Count; i++)
                            {
                                // This is an exact ordinal match on the line number's default
                                // ToString text. If no item matches, the dropdown index stays
                                // where it was while selectedLine still changes.
                                if (string.Equals(LineDropdown.Items[i]?.ToString(), target, StringComparison.Ordinal))
                                {
                                    LineDropdown.SelectedIndex = i; break;
                                }
                            }
                    }
                }
                
                if (InversionDropdown != null && InversionDropdown.Items.Count > 0)
                {
                    // The match is a case-sensitive substring, so "Invert" or "InvertAll" selects
                    // the last item, but "invert" does not.
                    if (operationType.Contains("Invert"))
                    {
                        InversionDropdown.SelectedIndex = InversionDropdown.Items.Count - 1; // latest inversion
                    }
                    else if (isFirstTimeSetup && InversionDropdown.SelectedItem == null)
                    {
                        // Operations other than inversions keep the user's current inversion
                        // choice unless this is first-time setup with nothing selected.
                        InversionDropdown.SelectedIndex = 0; // first inversion option
                    }
                }
                
                // Ensure we have a valid line data
                if (selectedLine == null && _temProjectService != null)
                {
                    try
                    {
                        var fallback = _temProjectService.SurveyLines.OrderBy(l => l.LineNumber)
                            .FirstOrDefault(l => _temProjectService.GetStationStackData(l.LineNumber).Any());
                        if (fallback != null)
                        {
                            selectedLine = fallback;
                            // mirror in dropdown (best-effort)
                            var lineCombo = this.FindName("LineDropdown") as ComboBox;
                            if (lineCombo != null)
                            {
                                string target = fallback.LineNumber.ToString();
                                for (int i = 0; i < lineCombo.Items.Count; i++)
                                {
                                    if (string.Equals(lineCombo.Items[i]?.ToString(), target, StringComparison.Ordinal))
                                    { lineCombo.SelectedIndex = i; break; }
                                }
                            }
                        }
                    }
                    catch { }
                }

                // 6/7. Plot profiles (use refreshed selectedLine; fallback to service query if needed)
                if (selectedLine != null)
                {
                    Console.WriteLine($"Harmonization: Selected line is {selectedLine.LineNumber}");

                    if (_temDataPlotService != null)
                    {
                        var lmPlotView = this.FindName("LM_Plotview") as PlotView;
                        var hmPlotView = this.FindName("HM_Plotview") as PlotView;

                        // anyRefresh only controls the log message. A pane that cannot be found is
                        // skipped silently.
                        bool anyRefresh = false;
                        if (lmPlotView != null)
                        {
                            RefreshPane(lmPlotView);
                            anyRefresh = true;
                        }
                        if (hmPlotView != null)
                        {
                            RefreshPane(hmPlotView);
                            anyRefresh = true;
                        }
                        if (anyRefresh)
                            Console.WriteLine($"Profile plots updated for line {selectedLine.LineNumber}");
                    }

                    // 7. Update synthetic model
                    UpdateModelPlotWithCurrentSettings(isautoModelYaxis);
                }
                
                // 8. Plot ALL station markers first, then highlight current line on top
                if (mainMap != null)
                {
                    // Markers are replotted only when a map control named Map_window exists.
                    Console.WriteLine($"Plotting all station markers on map");
                    if (_temProjectService != null)
                        MapHelper.PlotAllMarkers(mainMap, ref zoomlevelset, _temProjectService);
                }

                // Then highlight current line on top
                if (selectedLine != null && mainMap != null && _temProjectService != null)
                {
                    Console.WriteLine($"Highlighting current line {selectedLine.LineNumber} after plotting all markers");
                    // The highlight is drawn after all markers so that it sits on top of them.
                    // zoomlevelset is passed by reference to both helpers, so either one can
                    // change the zoom state that later calls read.
                    MapHelper.HighlightCurrentLineMarkers(mainMap, selectedLine, ref zoomlevelset, _temProjectService, isAutoCentreEnabled);
                }

                // This runs on every successful pass, whether or not a line was selected.
                HideAllCanvasSelectionRectangles();
                // 9. Update inversion display after plotting
                var inversionLabel = this.FindName("InversionName") as Label;
                if (inversionLabel != null && InversionDropdown?.SelectedItem != null)
                {
                    // Extract inversion name from selected item
                    string inversionName;
                    // Items may be InversionOption objects or other values. Anything else falls
                    // back to its ToString text.
                    if (InversionDropdown.SelectedItem is InversionOption option)
                    {
                        inversionName = option.Name;
                    }
                    else
                    {
                        inversionName = InversionDropdown.SelectedItem?.ToString();
                    }
                    // A null name shows as an empty label rather than the placeholder text.
                    inversionLabel.Content = inversionName ?? string.Empty;
                }
                else if (inversionLabel != null)
                {
                    // The placeholder also appears when InversionDropdown itself is null.
                    inversionLabel.Content = "No inversion selected";
                }

                Console.WriteLine($"UI harmonization completed for {operationType}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during UI harmonization for {operationType}: {ex.Message}");
                // Try a more basic update if full harmonization fails
                try
                {
                    // The fallback reruns only the dropdown refresh and plots the line through
                    // plotline_data. It skips the map, the model plot and the label. Its own
                    // failure is only logged, so the method never throws.
                    UpdateLineDropdown();
                    UpdateInversionDropdown(false);
                    if (selectedLine != null)
                    {
                        plotline_data(selectedLine);
                    }
                }
                catch (Exception basicEx)
                {
                    Console.WriteLine($"Fallback UI harmonization also failed: {basicEx.Message}");
                }
            }
        }
    }
}
