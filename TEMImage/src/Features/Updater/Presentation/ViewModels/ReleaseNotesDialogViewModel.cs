/*
 * Shows release notes one release at a time, with previous/next navigation over the releases that
 * have notes. Both commands move the generated SelectedRelease property, whose change hook
 * refreshes the navigation flags and command states computed from its position in Releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Features.Updater.Domain.Entities;

namespace TEMImage.Features.Updater.Presentation.ViewModels;

public sealed partial class ReleaseNotesDialogViewModel : ObservableObject
{
    public ReleaseNotesDialogViewModel(IReadOnlyList<ReleaseNoteInfo> releases, string? selectedVersion = null)
    {
        Releases = releases.Where(release => release.HasReleaseNotes).ToArray();
        // Prefers an ordinal version match, then the first release; with none, a placeholder
        // outside Releases leaves the index at -1, disabling both commands.
        _selectedRelease = Releases.FirstOrDefault(release =>
                               string.Equals(release.Version, selectedVersion, StringComparison.Ordinal)) ??
                           Releases.FirstOrDefault() ??
                           new ReleaseNoteInfo(string.Empty, null, false, false, true);
        PreviousCommand = new RelayCommand(SelectPrevious, () => HasPreviousRelease);
        NextCommand = new RelayCommand(SelectNext, () => HasNextRelease);
    }

    public IReadOnlyList<ReleaseNoteInfo> Releases { get; }
    public bool HasPreviousRelease => SelectedIndex > 0;

    /// <summary>
    /// The index check stops a selection outside Releases from enabling Next.
    /// </summary>
    public bool HasNextRelease => SelectedIndex >= 0 && SelectedIndex < Releases.Count - 1;

    public bool HasSelectedReleaseNotes => SelectedRelease.HasReleaseNotes;

    public IRelayCommand PreviousCommand { get; }
    public IRelayCommand NextCommand { get; }

    [ObservableProperty]
    private ReleaseNoteInfo _selectedRelease;

    /// <summary>
    /// -1 when the selection is not in Releases.
    /// </summary>
    private int SelectedIndex => Releases.ToList().IndexOf(SelectedRelease);

    private void SelectPrevious()
    {
        if (HasPreviousRelease)
            SelectedRelease = Releases[SelectedIndex - 1];
    }

    private void SelectNext()
    {
        if (HasNextRelease)
            SelectedRelease = Releases[SelectedIndex + 1];
    }

    /// <summary>
    /// Called by the generated setter; the computed flags get no change notifications otherwise.
    /// </summary>
    partial void OnSelectedReleaseChanged(ReleaseNoteInfo value)
    {
        OnPropertyChanged(nameof(HasPreviousRelease));
        OnPropertyChanged(nameof(HasNextRelease));
        OnPropertyChanged(nameof(HasSelectedReleaseNotes));
        PreviousCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
    }
}
