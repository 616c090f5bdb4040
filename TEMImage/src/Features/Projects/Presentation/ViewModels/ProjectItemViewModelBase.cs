/*
 * Base view model for a project list item, holding observable state for name, check state, GPS
 * display, import progress and busy status. The generated properties raise change notifications,
 * and their partial hooks forward check changes to IsCheckedChanged subscribers and refresh the
 * derived ShowPlainName.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Shared.Events.Events.Projects;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

public abstract partial class ProjectItemViewModelBase : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _showGpsOnMap;

    [ObservableProperty]
    private bool _isImporting;

    [ObservableProperty]
    private double _importProgress;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _busyStatus = string.Empty;

    public event Action<ProjectItemViewModelBase, bool>? IsCheckedChanged;

    public int Id { get; protected init; }

    public abstract bool IsLoadingPlaceholder { get; }
    public abstract IReadOnlyList<CustomizationOptionsChangedEvent.SymbolType> ShapeOptions { get; }
    public DateTime CreatedAt { get; protected init; }

    /// <summary>
    /// True only when the item is neither importing nor busy; it has no backing field, so the two
    /// hooks below raise its change notification.
    /// </summary>
    public bool ShowPlainName => !IsImporting && !IsBusy;

    partial void OnIsCheckedChanged(bool value)
    {
        IsCheckedChanged?.Invoke(this, value);
    }

    partial void OnIsImportingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPlainName));
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPlainName));
    }
}
