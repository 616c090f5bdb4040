/*
 * A filter holding one optional data type, Balance or Position; no value means every row matches.
 * Each toggle command and ClearCore sets the value, emits on SelectionChanged and calls
 * NotifyConfigurationChanged. Any real change to the value runs the generated hook, which
 * refreshes the derived flags and calls NotifyStateChanged. Settings store only a value that is
 * set, and loading rejects numbers that are not defined in the enum.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public partial class DataTypeFilterViewModel : FilterViewModelBase, IDisposable
{
    /// <summary>
    /// Emits once per toggle, clear or load, and is disposed in Dispose.
    /// </summary>
    private readonly Subject<Unit> _selectionChanged = new();

    public DataTypeFilterViewModel() : base("DataType")
    {
        HasOptions = true;
        ToggleBalanceCommand = new RelayCommand(ToggleBalance);
        TogglePositionCommand = new RelayCommand(TogglePosition);
    }

    public ICommand ToggleBalanceCommand { get; }
    public ICommand TogglePositionCommand { get; }

    public override string HeaderText
    {
        get
        {
            // With no options the header says there is no data, whatever value is selected.
            if (!HasOptions) return "Balance & Position (no data)";
            return SelectedDataType switch
            {
                SWDataType.Balance => "Balance & Position (Balance)",
                SWDataType.Position => "Balance & Position (Position)",
                _ => "Balance & Position"
            };
        }
    }

    public override bool IsActive => SelectedDataType.HasValue;
    public bool ShowClear => IsActive;
    public IObservable<Unit> SelectionChanged => _selectionChanged.AsObservable();

    [ObservableProperty]
    private SWDataType? _selectedDataType;

    public bool IsBalanceSelected => SelectedDataType == SWDataType.Balance;
    public bool IsPositionSelected => SelectedDataType == SWDataType.Position;

    /// <summary>
    /// Pressing the selected option again clears it, so toggling Balance twice goes Balance, then
    /// null, which matches every row.
    /// </summary>
    private void ToggleBalance()
    {
        if (SelectedDataType == SWDataType.Balance)
            SelectedDataType = null;
        else
            SelectedDataType = SWDataType.Balance;
        OnSelectionChanged();
        NotifyConfigurationChanged();
    }

    private void TogglePosition()
    {
        if (SelectedDataType == SWDataType.Position)
            SelectedDataType = null;
        else
            SelectedDataType = SWDataType.Position;
        OnSelectionChanged();
        NotifyConfigurationChanged();
    }

    /// <summary>
    /// With no selection every data type passes; otherwise only an exact match passes.
    /// </summary>
    public bool Matches(SWDataType dataType)
    {
        if (!SelectedDataType.HasValue) return true;
        return dataType == SelectedDataType.Value;
    }

    protected override void ClearCore()
    {
        SelectedDataType = null;
        OnSelectionChanged();
        NotifyConfigurationChanged();
    }

    /// <summary>
    /// With no selection nothing is written for this filter.
    /// </summary>
    public override void SaveSettings(IDictionary<string, string> settings)
    {
        if (SelectedDataType.HasValue)
            FilterSettingsSerializer.Save(settings, SelectedDataType.Value);
    }

    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        var value = FilterSettingsSerializer.Load<SWDataType?>(settings);
        // A value not defined in SWDataType falls back to null, so bad stored data turns the
        // filter off rather than matching nothing.
        SelectedDataType = value.HasValue && Enum.IsDefined(value.Value) ? value : null;
        // Loading emits SelectionChanged but does not call NotifyConfigurationChanged, unlike the
        // toggles and clear.
        OnSelectionChanged();
    }

    public void Dispose() => _selectionChanged.Dispose();

    private void OnSelectionChanged() => _selectionChanged.OnNext(Unit.Default);

    /// <summary>
    /// The generated setter calls this only when the value actually changes.
    /// </summary>
    partial void OnSelectedDataTypeChanged(SWDataType? value)
    {
        OnPropertyChanged(nameof(IsBalanceSelected));
        OnPropertyChanged(nameof(IsPositionSelected));
        OnPropertyChanged(nameof(ShowClear));
        NotifyStateChanged();
    }
}
