/*
 * Backs a dialog that collects a new profile's name, an inversion run and a radius, and reports
 * them through CloseRequested. The constructor pre-fills a unique name, the first run and the
 * radius. Every name change re-runs ValidateName, which sets the error text and IsCreateEnabled,
 * and that flag drives whether CreateCommand can execute. Create validates again, parses the
 * radius and raises the result, while Cancel raises null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Lang;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

/// <summary>Lightweight view-model for an inversion run entry shown in the Create Profile dialog.</summary>
public sealed record InversionRunOption(long InversionRunId, string InversionRunName);

public sealed partial class CreateProfileDialogViewModel : ObservableObject
{
    private const double DefaultRadiusMeters = 15.0;

    private readonly HashSet<string> _existingProfileNames;
    private readonly bool _hasInversionRuns;

    [ObservableProperty]
    private string _profileName = string.Empty;

    [ObservableProperty]
    private InversionRunOption? _selectedInversionRun;

    [ObservableProperty]
    private string _radiusText = string.Empty;

    [ObservableProperty]
    private string _nameErrorText = string.Empty;

    [ObservableProperty]
    private bool _isNameErrorVisible;

    [ObservableProperty]
    private bool _isNoInversionWarningVisible;

    [ObservableProperty]
    private bool _isCreateEnabled;

    public IReadOnlyList<InversionRunOption> InversionRuns { get; }

    /// <summary>Raised when the user makes a decision. Null result means cancelled.</summary>
    public event Action<CreateProfileDialogResult?>? CloseRequested;

    public IRelayCommand CreateCommand { get; }

    public IRelayCommand CancelCommand { get; }

    public CreateProfileDialogViewModel(
        IReadOnlyList<InversionRunOption> inversionRuns,
        IReadOnlyList<ProfileInfo> existingProfiles,
        double? defaultRadiusMeters = null)
    {
        InversionRuns = inversionRuns;
        // With no inversion runs the warning is shown, and ValidateName never enables Create, even
        // for a valid name.
        _hasInversionRuns = inversionRuns.Count > 0;
        IsNoInversionWarningVisible = !_hasInversionRuns;

        // Names compare case-insensitively, so "profile_a" clashes with an existing "Profile_A",
        // both for generated and typed names.
        _existingProfileNames = new HashSet<string>(
            existingProfiles.Select(p => p.Name),
            StringComparer.OrdinalIgnoreCase);

        // Pre-select the first inversion run and pre-fill radius & name
        SelectedInversionRun = inversionRuns.FirstOrDefault();
        // Invariant culture keeps the decimal separator a dot, matching the invariant parse in
        // Create.
        RadiusText = (defaultRadiusMeters ?? DefaultRadiusMeters).ToString(CultureInfo.InvariantCulture);
        ProfileName = GenerateUniqueName();

        CreateCommand = new RelayCommand(Create, () => IsCreateEnabled);
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(null));

        // Setting ProfileName above already validated, but before CreateCommand was assigned; this
        // call runs with the command in place.
        ValidateName();
    }

    private string GenerateUniqueName()
    {
        var prefix = $"Profile_{DateTime.Now:yyyyMMdd}";
        var candidate = prefix;
        var counter = 1;
        // Tries the bare prefix first, then appends a two-digit counter starting at 01: if prefix
        // and prefix_01 are taken, the result is prefix_02.
        while (_existingProfileNames.Contains(candidate))
        {
            candidate = $"{prefix}_{counter:D2}";
            counter++;
        }
        return candidate;
    }

    partial void OnProfileNameChanged(string value) => ValidateName();

    /// <summary>
    /// The cast with a null check skips notification during construction, when name validation runs
    /// before CreateCommand is assigned.
    /// </summary>
    partial void OnIsCreateEnabledChanged(bool value) =>
        (CreateCommand as RelayCommand)?.NotifyCanExecuteChanged();

    private bool ValidateName()
    {
        var trimmed = ProfileName?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            NameErrorText = Resources.Profile_NameIsRequired;
            IsNameErrorVisible = true;
            IsCreateEnabled = false;
            return false;
        }

        if (_existingProfileNames.Contains(trimmed))
        {
            NameErrorText = Resources.Profile_NameAlreadyExists;
            IsNameErrorVisible = true;
            IsCreateEnabled = false;
            return false;
        }

        IsNameErrorVisible = false;
        NameErrorText = string.Empty;
        // A non-blank, unused trimmed name clears the error, yet Create is enabled only when at
        // least one inversion run exists.
        IsCreateEnabled = _hasInversionRuns;
        return true;
    }

    private void Create()
    {
        // On a bad name or a missing run it returns without raising CloseRequested, so the dialog
        // stays open.
        if (!ValidateName()) return;

        var selectedRun = SelectedInversionRun;
        if (selectedRun is null) return;

        // Blank, unparsable or non-positive text falls back to the 15 m constant, not to the
        // constructor's defaultRadiusMeters: "abc" or "-3" give 15, "20.5" gives 20.5.
        if (!double.TryParse(RadiusText?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var radius) ||
            radius <= 0)
            radius = DefaultRadiusMeters;

        // The name is sent trimmed, the same form ValidateName checked against existing names.
        CloseRequested?.Invoke(new CreateProfileDialogResult(
            ProfileName.Trim(),
            selectedRun.InversionRunId,
            radius));
    }
}
