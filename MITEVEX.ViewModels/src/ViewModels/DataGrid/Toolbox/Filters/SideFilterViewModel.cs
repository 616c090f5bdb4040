/*
 * Filters rows by position side, holding at most one selected side (Long or Short) or none, in
 * which case every row passes. The two toggle commands flip a side on or off, and both they and
 * Clear report a configuration change. Every change of the selection raises the derived flags, a
 * state notification and a SelectionChanged pulse. The selection is saved to and restored from a
 * settings dictionary, and a stored value that is not a valid side is read as no selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Models.EngineModels;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public partial class SideFilterViewModel : FilterViewModelBase, IDisposable
{
    private readonly string _title;

    /// <summary>
    /// The base id is always "Side"; the title argument only changes the header text.
    /// </summary>
    public SideFilterViewModel(string title = "Side") : base("Side")
    {
        _title = title;
        HasOptions = true;
        ToggleLongCommand = new RelayCommand(ToggleLong);
        ToggleShortCommand = new RelayCommand(ToggleShort);
    }

    [ObservableProperty]
    private PositionSide? selectedSide;

    public RelayCommand ToggleLongCommand { get; }
    public RelayCommand ToggleShortCommand { get; }

    public IObservable<Unit> SelectionChanged => _selectionChanged.AsObservable();
    private readonly Subject<Unit> _selectionChanged = new();

    public override string HeaderText => !HasOptions
        ? $"{_title} (no data)"
        : SelectedSide == PositionSide.Long
            ? $"{_title} (Long)"
            : SelectedSide == PositionSide.Short
                ? $"{_title} (Short)"
                : _title;

    public override bool IsActive => SelectedSide.HasValue;

    public bool ShowClear => IsActive;

    public bool IsLongSelected => SelectedSide == PositionSide.Long;

    public bool IsShortSelected => SelectedSide == PositionSide.Short;

    /// <summary>
    /// With a selection, rows whose side is null never match. For example, with Long selected, Long
    /// passes while Short and null fail.
    /// </summary>
    public bool Matches(PositionSide? side) => SelectedSide is null || (side is not null && side == SelectedSide);

    protected override void ClearCore()
    {
        SelectedSide = null;
        NotifyConfigurationChanged();
    }

    public override void SaveSettings(IDictionary<string, string> settings)
    {
        if (SelectedSide is not null)
        {
            FilterSettingsSerializer.Save(settings, SelectedSide.Value);
        }
    }

    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        var value = FilterSettingsSerializer.Load<PositionSide?>(settings);
        // A loaded value that is not a defined PositionSide member is discarded, so the filter
        // ends up inactive instead of holding a selection no row can match.
        if (value is null || !Enum.IsDefined(value.Value))
        {
            value = null;
        }

        SelectedSide = value;
    }

    public void Dispose() => _selectionChanged.Dispose();

    private void ToggleLong()
    {
        // Pressing the active side again clears it, while pressing the other side switches
        // straight to that side.
        SelectedSide = SelectedSide == PositionSide.Long ? null : PositionSide.Long;
        NotifyConfigurationChanged();
    }

    private void ToggleShort()
    {
        SelectedSide = SelectedSide == PositionSide.Short ? null : PositionSide.Short;
        NotifyConfigurationChanged();
    }

    partial void OnSelectedSideChanged(PositionSide? value)
    {
        OnPropertyChanged(nameof(IsLongSelected));
        OnPropertyChanged(nameof(IsShortSelected));
        OnPropertyChanged(nameof(ShowClear));
        NotifyStateChanged();
        _selectionChanged.OnNext(Unit.Default);
    }
}
