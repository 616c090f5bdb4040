/*
 * Backs a dialog listing profiles with checkboxes and returns the IDs of those picked. Each row
 * item is subscribed to at construction, so any IsSelected change, whether from a row checkbox or
 * from the bulk commands, refreshes HasSelectedProfiles, the toggle label and whether
 * DeleteSelectedCommand can execute. DeleteSelected raises a result holding the selected IDs,
 * while Cancel raises null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Lang;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

public sealed partial class DeleteProfileItemViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public long ProfileId { get; }
    public string Name { get; }

    public DeleteProfileItemViewModel(long profileId, string name, bool isSelected)
    {
        ProfileId = profileId;
        Name = name;
        _isSelected = isSelected;
    }
}

public sealed class DeleteProfilesDialogViewModel : ObservableObject
{
    public ObservableCollection<DeleteProfileItemViewModel> Profiles { get; } = [];

    /// <summary>
    /// Computed on every read by scanning all items; an empty list gives false, so delete stays
    /// disabled.
    /// </summary>
    public bool HasSelectedProfiles => Profiles.Any(p => p.IsSelected);

    /// <summary>
    /// With even one item checked the label offers clearing, and ToggleSelection clears rather than
    /// selecting the rest.
    /// </summary>
    public string SelectionToggleText => HasSelectedProfiles
        ? Resources.Profile_ClearSelection
        : Resources.Profile_SelectAll;

    public event Action<DeleteProfilesDialogResult?>? CloseRequested;

    public IRelayCommand SelectAllCommand { get; }
    public IRelayCommand SelectNoneCommand { get; }
    public IRelayCommand ToggleSelectionCommand { get; }
    public IRelayCommand DeleteSelectedCommand { get; }
    public IRelayCommand CancelCommand { get; }

    public DeleteProfilesDialogViewModel(IReadOnlyList<ProfileInfo> profiles)
    {
        foreach (var profile in profiles)
        {
            var item = new DeleteProfileItemViewModel(profile.Id, profile.Name, false);
            // This subscription keeps the dialog's derived state in step with checkbox changes
            // made on individual rows.
            item.PropertyChanged += OnProfileItemPropertyChanged;
            Profiles.Add(item);
        }

        SelectAllCommand = new RelayCommand(SelectAll);
        SelectNoneCommand = new RelayCommand(SelectNone);
        ToggleSelectionCommand = new RelayCommand(ToggleSelection);
        DeleteSelectedCommand = new RelayCommand(DeleteSelected, () => HasSelectedProfiles);
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(null));
    }

    private void ToggleSelection()
    {
        if (HasSelectedProfiles)
            SelectNone();
        else
            SelectAll();
    }

    private void SelectAll()
    {
        foreach (var p in Profiles)
            p.IsSelected = true;
        // Each changed item already triggers a refresh through the item handler; this extra call
        // also covers an empty list or items already in the target state, where no change is
        // raised.
        RefreshSelectionState();
    }

    private void SelectNone()
    {
        foreach (var p in Profiles)
            p.IsSelected = false;
        RefreshSelectionState();
    }

    private void DeleteSelected()
    {
        var selectedIds = Profiles.Where(p => p.IsSelected).Select(p => p.ProfileId).ToList();
        // IDs are collected in list order at the moment the command runs.
        CloseRequested?.Invoke(new DeleteProfilesDialogResult(DeleteProfilesAction.Selected, selectedIds));
    }

    private void OnProfileItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DeleteProfileItemViewModel.IsSelected))
            RefreshSelectionState();
    }

    /// <summary>
    /// HasSelectedProfiles and SelectionToggleText are computed, so their bindings and the delete
    /// command's enabled state update only when these notifications are raised.
    /// </summary>
    private void RefreshSelectionState()
    {
        OnPropertyChanged(nameof(HasSelectedProfiles));
        OnPropertyChanged(nameof(SelectionToggleText));
        DeleteSelectedCommand.NotifyCanExecuteChanged();
    }
}
