/*
 * Drives a settings window with several categories, in which each member pairs an original setting
 * with a detached copy that the editors change. A change to any detached copy recomputes
 * SettingsChanged by comparing every pair. Validation changes from each category's view model
 * refresh HasErrors, and ApplyCommand needs both changes and no errors. Apply copies detached
 * values into the originals, and Cancel may ask before discarding. The host supplies the dialogs
 * and the close action through the delegate properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;


namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

/// <summary>
/// AllowRestoreDefaults marks the members that RestoreDefaults may reset.
/// </summary>
public sealed record SettingCategoryMember(ISetting Original, ISetting Detached, bool AllowRestoreDefaults = false);

public partial class SettingsWindowViewModel : ObservableObject
{
    [ObservableProperty]
    private SettingsCategoryViewModel? _selectedCategory;
    [ObservableProperty]
    private bool _settingsChanged;

    private readonly ILogger<SettingsWindowViewModel> _logger;

    /// <summary>
    /// Set when the user confirms discarding in Cancel, and cleared after an Apply that succeeds.
    /// </summary>
    public bool DiscardConfirmed { get; set; }

    public bool HasErrors => Categories.Any(c => c.HasValidationErrors);

    public Action? CloseWindow { get; set; }
    public Func<Task>? OnApplied { get; set; }
    public Func<Task<bool>>? ConfirmDiscard { get; set; }
    public Func<string, Task>? ApplyFailed { get; set; }
    public Func<Task<bool>>? ConfirmRestoreDefaults { get; set; }
    [ObservableProperty]
    private ObservableCollection<SettingsCategoryViewModel> _categories = new();

    public SettingsWindowViewModel(IEnumerable<SettingsCategoryViewModel> categories, ILogger<SettingsWindowViewModel> logger)
    {
        _logger = logger;
        Categories = new ObservableCollection<SettingsCategoryViewModel>(categories);
        // The first category is selected so the window opens on content; an empty list leaves
        // nothing selected.
        if (Categories.Count > 0)
            SelectedCategory = Categories[0];
        foreach (var category in Categories)
        {
            foreach (var setting in category.Members)
                setting.Detached.PropertyChanged += OnSettingChanged;

            if (category.SettingsViewModel != null)
                category.SettingsViewModel.PropertyChanged += OnValidationChanged;
        }
        ApplyCommand = new AsyncRelayCommand(Apply, CanApply);
        RestoreDefaultsCommand = new AsyncRelayCommand(RestoreDefaults, CanRestoreDefaults);
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshSettingsChanged();
    }

    /// <summary>Re-evaluates dirty state against originals; returns true when there are net changes.</summary>
    public bool RefreshSettingsChanged()
    {
        SettingsChanged = HasAnyActualChanges();
        ApplyCommand.NotifyCanExecuteChanged();
        return SettingsChanged;
    }

    /// <summary>
    /// Stops at the first member whose detached copy differs from its original.
    /// </summary>
    private bool HasAnyActualChanges()
    {
        foreach (var category in Categories)
        {
            foreach (var member in category.Members)
            {
                if (member.Detached.HasChanges(member.Original))
                    return true;
            }
        }

        return false;
    }

    private void OnValidationChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ISettingViewModel.HasValidationErrors))
        {
            foreach (var category in Categories)
            {
                // Only the category whose view model raised the event updates its flag.
                if (category.SettingsViewModel == sender)
                {
                    category.OnValidationErrorsChanged();
                    break;
                }
            }
            // HasErrors reads the category flags, so it is re-evaluated only once they are current.
            OnPropertyChanged(nameof(HasErrors));
            ApplyCommand.NotifyCanExecuteChanged();
        }
    }

    public IAsyncRelayCommand ApplyCommand { get; private set; }
    public IAsyncRelayCommand? RestoreDefaultsCommand { get; }

    private bool CanApply()
    {
        return SettingsChanged && !HasErrors;
    }

    private bool CanRestoreDefaults() =>
        Categories.Any(c => c.Members.Any(m => m.AllowRestoreDefaults));

    private async Task RestoreDefaults()
    {
        // Without a confirmation callback, defaults are restored without asking.
        if (ConfirmRestoreDefaults != null && !await ConfirmRestoreDefaults())
            return;

        foreach (var category in Categories)
        foreach (var member in category.Members)
        {
            if (!member.AllowRestoreDefaults)
                continue;

            // Only the detached copy is reset, using the type's parameterless constructor;
            // originals change only on Apply. Activator returns null for a nullable value type,
            // and that case becomes an exception.
            member.Detached.Value = Activator.CreateInstance(member.Detached.GetSettingType())
                ?? throw new InvalidOperationException(
                    $"Could not create default settings for {member.Detached.GetSettingType().Name}.");
        }

        RefreshSettingsChanged();
    }

    private async Task Apply()
    {
        List<string> applied = new();
        List<string> failed = new();
        Exception? firstFailure = null;

        foreach (var category in Categories)
        {
            foreach (var member in category.Members)
            {
                // Measured before the assignment, which is meant to remove the difference. Every
                // member is written, but only changed ones are logged as applied.
                bool changed = member.Detached.HasChanges(member.Original);
                try
                {
                    member.Original.Value = member.Detached.Value;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An IO or access failure skips this member, and the others are still written.
                    // The first exception is kept for the log and the message.
                    failed.Add(member.Original.GetSettingName());
                    firstFailure ??= ex;
                    continue;
                }

                if (changed)
                    applied.Add(member.Original.GetSettingName());
            }
        }

        if (applied.Count > 0)
            _logger.LogInformation("Applied preferences for {SettingNames}", string.Join(", ", applied));

        if (failed.Count > 0)
        {
            _logger.LogError(firstFailure, "Failed to save preferences for {SettingNames}", string.Join(", ", failed));
            // After any failure, the window stays dirty so Apply remains available, and OnApplied
            // is not called.
            SettingsChanged = true;
            ApplyCommand.NotifyCanExecuteChanged();
            if (ApplyFailed != null)
                await ApplyFailed(firstFailure!.Message);
            return;
        }

        SettingsChanged = false;
        DiscardConfirmed = false;
        ApplyCommand.NotifyCanExecuteChanged();
        if (OnApplied != null)
            await OnApplied();
    }

    [RelayCommand]
    private async Task Cancel()
    {
        // The dirty state is recomputed from the pairs, so edits undone back to the original don't
        // trigger the prompt.
        if (RefreshSettingsChanged() && ConfirmDiscard != null)
        {
            if (!await ConfirmDiscard())
                return;
            DiscardConfirmed = true;
        }

        // Cleared before closing, whether or not anything was applied.
        SettingsChanged = false;
        CloseWindow?.Invoke();
    }
}
