/*
 * Rebuilds the main window's inversion and survey-line dropdowns from the project service's data,
 * then restores or picks a selection. UpdateInversionDropdown finds the active line from
 * selectedLine or the line dropdown's string item. It lists every distinct inversion name across
 * all models, flags the names that belong to that line, and chooses a selection through a chain of
 * fallbacks. Its finally block clears the suppression flag and calls
 * InversionDropdown_SelectionChanged directly, so the handler runs once after the rebuild.
 * UpdateLineDropdown fills the line dropdown that feeds this filter, and SetProjectNameDisplay
 * sets the project label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TEMImager.Services;

namespace TEMImager;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Rebuilds _inversionOptions and selects an entry. autoSelectLatest makes the newest model of
    /// the active line win over the previous name when that name is not available for the line.
    /// </summary>
    private void UpdateInversionDropdown(bool autoSelectLatest = false)
    {
        try
        {
            // The return here runs the finally block, but with a null dropdown its
            // null-conditional check skips the handler call.
            if (InversionDropdown == null)
            {
                return;
            }

            // Always force binding to the current options collection.
            if (!ReferenceEquals(InversionDropdown.ItemsSource, _inversionOptions))
            {
                InversionDropdown.ItemsSource = _inversionOptions;
                Console.WriteLine("UpdateInversionDropdown: rebound ItemsSource to _inversionOptions.");
            }

            // The previous name is read before the Clear below, because clearing the bound
            // collection drops the current selection.
            var previousInversionName = GetSelectedInversionName();
            var normalizedPrevious = string.IsNullOrWhiteSpace(previousInversionName) ? null : previousInversionName.Trim();

            // selectedLine takes priority; otherwise a line dropdown item such as "12" parses to
            // 12. If no line number is found, every option counts as available.
            int? activeLineNumber = selectedLine?.LineNumber;
            if (activeLineNumber == null && LineDropdown?.SelectedItem is string lineSelection && int.TryParse(lineSelection, out var parsedLine))
            {
                activeLineNumber = parsedLine;
            }

            var inversions = _temProjectService?.InversionModels;

            // Set before Clear so the selection handler ignores the changes made while
            // repopulating; the finally block resets it on every exit, including the early return
            // below.
            _suppressInversionSelectionChanged = true;
            _inversionOptions.Clear();

            // Options are already cleared here, so the finally block finds no selected item and
            // does not trigger the handler.
            if (inversions == null || !inversions.Any())
            {
                InversionDropdown.SelectedIndex = -1;
                InversionName.Text = "No inversions available";
                Console.WriteLine("UpdateInversionDropdown: no inversion models loaded.");
                return;
            }

            var modelsForLine = new List<InversionModel>();
            // Names are trimmed and compared case-insensitively, matching how the option names are
            // built below.
            HashSet<string> availableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (activeLineNumber.HasValue)
            {
                modelsForLine = inversions.Where(m => m.LineNumber == activeLineNumber.Value).ToList();
                availableNames = modelsForLine
                    .Select(m => (m.InversionName ?? string.Empty).Trim())
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                Console.WriteLine($"UpdateInversionDropdown: line {activeLineNumber.Value} has {modelsForLine.Count} inversion models.");
            }
            else
            {
                Console.WriteLine("UpdateInversionDropdown: no active line selected, showing all inversions.");
            }

            var uniqueNames = inversions
                .Select(m => (m.InversionName ?? string.Empty).Trim())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var name in uniqueNames)
            {
                bool isAvailable = !activeLineNumber.HasValue || availableNames.Contains(name);
                _inversionOptions.Add(new InversionOption(name, isAvailable));
                Console.WriteLine($"UpdateInversionDropdown: added '{name}' (available={isAvailable})");
            }

            Console.WriteLine($"UpdateInversionDropdown: options collection count = {_inversionOptions.Count}");

            InversionOption? selectedOption = null;
            if (!string.IsNullOrWhiteSpace(normalizedPrevious))
            {
                // First choice: the previous name, but only when it is available for the active
                // line, or unconditionally when there is no line.
                selectedOption = _inversionOptions.FirstOrDefault(option =>
                    option.Name.Equals(normalizedPrevious, StringComparison.OrdinalIgnoreCase) &&
                    (!activeLineNumber.HasValue || option.IsAvailable));
            }

            // With autoSelectLatest, the line's model with the newest UpdatedAt wins. Ties fall to
            // CreatedAt and then the highest InversionID.
            if (selectedOption == null && activeLineNumber.HasValue && autoSelectLatest)
            {
                // Prefer the most recently updated model, then most recently created.
                var latestModel = modelsForLine
                    .OrderByDescending(m => m.UpdatedAt)
                    .ThenByDescending(m => m.CreatedAt)
                    .ThenByDescending(m => m.InversionID)
                    .FirstOrDefault();
                if (latestModel != null)
                {
                    selectedOption = _inversionOptions.FirstOrDefault(option =>
                        option.Name.Equals(latestModel.InversionName, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Without autoSelectLatest, the previous name is kept even if it is flagged
            // unavailable for the current line.
            if (selectedOption == null && !string.IsNullOrWhiteSpace(normalizedPrevious) && !autoSelectLatest)
            {
                // If a previous name exists but isn't associated with the current line,
                // still attempt to select the same name if present.
                selectedOption = _inversionOptions.FirstOrDefault(option =>
                    option.Name.Equals(normalizedPrevious, StringComparison.OrdinalIgnoreCase));
            }

            // Otherwise the alphabetically first option available for the line is used.
            if (selectedOption == null && activeLineNumber.HasValue)
            {
                selectedOption = _inversionOptions.FirstOrDefault(option => option.IsAvailable);
            }

            // With no active line, every option is available, so the alphabetically first one is
            // taken.
            if (selectedOption == null && !activeLineNumber.HasValue)
            {
                selectedOption = _inversionOptions.FirstOrDefault();
            }

            if (selectedOption != null)
            {
                InversionDropdown.SelectedItem = selectedOption;
                Console.WriteLine($"UpdateInversionDropdown: selected '{selectedOption.Name}' (autoSelectLatest={autoSelectLatest}).");
                Console.WriteLine($"UpdateInversionDropdown: items={InversionDropdown.Items.Count}, selectedIndex={InversionDropdown.SelectedIndex}, options={_inversionOptions.Count}");
            }
            else
            {
                InversionDropdown.SelectedIndex = -1;
                // Reached with no selection. When the line does have models, an available option
                // is tried again before the plot is cleared.
                if (activeLineNumber.HasValue && modelsForLine.Any())
                {
                    // Still show something and load models even if
                    // names don't overlap (previous selection can lag behind).
                    var fallbackName = _inversionOptions.FirstOrDefault(option => option.IsAvailable);
                    if (fallbackName != null)
                    {
                        selectedOption = fallbackName;
                        InversionDropdown.SelectedItem = fallbackName;
                        Console.WriteLine($"UpdateInversionDropdown: fallback selected inversion '{fallbackName.Name}' for line {activeLineNumber.Value}.");
                        Console.WriteLine($"UpdateInversionDropdown: items={InversionDropdown.Items.Count}, selectedIndex={InversionDropdown.SelectedIndex}, options={_inversionOptions.Count}");
                    }
                    else
                    {
                        // The line's models produced no option flagged available, so the label
                        // shows "No Models" and the model plot is cleared.
                        InversionName.Text = "No Models";
                        ClearModelPlotSeries();
                        Console.WriteLine($"UpdateInversionDropdown: models exist for line {activeLineNumber.Value} but no selectable inversion entries.");
                    }
                }
                else
                {
                    // Either the line has no models or there is no line and no options; either way
                    // the model plot is emptied.
                    InversionName.Text = activeLineNumber.HasValue ? "No Models" : "No inversions available";
                    ClearModelPlotSeries();

                    if (activeLineNumber.HasValue)
                    {
                        Console.WriteLine($"UpdateInversionDropdown: no inversion models found for line {activeLineNumber.Value}.");
                    }
                }
            }
            return;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error updating inversion dropdown: " + ex.Message);
        }
        finally
        {
            // Cleared before the direct handler call so the handler does its normal work instead
            // of being suppressed.
            _suppressInversionSelectionChanged = false;
            if (InversionDropdown?.SelectedItem is InversionOption selectedOption)
            {
                try
                {
                    // Synthetic event arguments: nothing removed, and the chosen option as the
                    // single added item, as if the user had picked it.
                    var selectionArgs = new SelectionChangedEventArgs(
                        Selector.SelectionChangedEvent,
                        Array.Empty<object>(),
                        new object[] { selectedOption });
                    InversionDropdown_SelectionChanged(InversionDropdown, selectionArgs);
                    Console.WriteLine($"UpdateInversionDropdown: triggered selection changed for '{selectedOption.Name}'.");
                    Console.WriteLine($"UpdateInversionDropdown: post-select items={InversionDropdown.Items.Count}, selectedIndex={InversionDropdown.SelectedIndex}, options={_inversionOptions.Count}");
                }
                catch (Exception triggerEx)
                {
                    Console.WriteLine("Error triggering inversion refresh: " + triggerEx.Message);
                }
            }
        }
    }

    /// <summary>
    /// Updates the line dropdown with unique line numbers from SurveyLines.
    /// Ensures no duplicates appear in the dropdown even if SurveyLines contains duplicate entries.
    /// </summary>
    private void UpdateLineDropdown()
    {
        try
        {
            // Without the service or the control nothing can be built, so the method only logs and
            // leaves the dropdown unchanged.
            if (_temProjectService == null || LineDropdown == null)
            {
                Console.WriteLine("TEMProjectService or LineDropdown is not initialized.");
                return;
            }

            // Preserve the currently selected item before refreshing.
            var previousSelection = LineDropdown.SelectedItem?.ToString();

            // Check for duplicate SurveyLines entries (for debugging)
            var allLines = _temProjectService.SurveyLines.ToList();
            // Duplicate line numbers are only logged; the Distinct below removes them from the
            // dropdown.
            var duplicateLines = allLines.GroupBy(l => l.LineNumber)
                .Where(g => g.Count() > 1)
                .ToList();
            if (duplicateLines.Any())
            {
                Console.WriteLine($"WARNING: Found {duplicateLines.Count} duplicate line(s) in SurveyLines collection:");
                foreach (var dup in duplicateLines)
                {
                    Console.WriteLine($"  Line {dup.Key}: {dup.Count()} entries");
                }
            }

            // Get unique line numbers and sort them.
            var uniqueLineNumbers = _temProjectService.SurveyLines
                .Select(line => line.LineNumber.ToString())
                .Distinct()
                .OrderBy(ln => int.TryParse(ln, out var n) ? n : int.MaxValue)
                .ToList();

            Console.WriteLine($"UPDATE LINE DROPDOWN: Total SurveyLines: {allLines.Count}, Unique line numbers: {uniqueLineNumbers.Count}");

            // Set ItemsSource without resetting SelectedIndex.
            LineDropdown.ItemsSource = uniqueLineNumbers;

            // Restore previous selection if it exists in the new list.
            if (!string.IsNullOrEmpty(previousSelection) && uniqueLineNumbers.Contains(previousSelection))
            {
                // Restored by string value, since the ItemsSource is a new list each time.
                LineDropdown.SelectedItem = previousSelection;
            }
            else if (uniqueLineNumbers.Any())
            {
                // Falls back to the first line; with an empty list nothing is selected.
                LineDropdown.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error updating line dropdown: " + ex.Message);
        }
    }
    /// <summary>
    /// A null or blank name shows the "No Project Loaded" placeholder and removes the tooltip.
    /// Otherwise the full name serves as both text and tooltip, so a truncated label can still be
    /// read on hover.
    /// </summary>
    private void SetProjectNameDisplay(string? projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName))
        {
            _Loadedproject.Text = "No Project Loaded";
            _Loadedproject.ToolTip = null;
            return;
        }

        // Show the project name normally
        _Loadedproject.Text = projectName;
        _Loadedproject.ToolTip = projectName;
        
        // Optionally warn if name is very long for performance/display reasons
        if (projectName.Length > MaxOnlineDemQueryPoints)
        {
            Console.WriteLine($"Warning: Project name is quite long ({projectName.Length} characters). " +
                              "Consider using a shorter name for better UI display.");
        }
    }
}
