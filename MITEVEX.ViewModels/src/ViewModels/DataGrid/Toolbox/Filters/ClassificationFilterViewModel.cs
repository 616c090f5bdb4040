/*
 * Lets the user pick coin classifications as a grid filter, keeping a set of selected values in
 * step with one checkable option per classification. Each option's IsChecked change feeds
 * OnOptionCheckedChanged, which updates the set, recounts and raises SelectionChanged. ClearCore
 * and LoadSettings work the other way: they rewrite the set and push it back onto the options
 * under the _isUpdating guard, so those writes are not read back as user clicks. SaveSettings and
 * LoadSettings store the set through FilterSettingsSerializer, and Dispose tears down the option
 * subscriptions and the SelectionChanged subject.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public partial class ClassificationFilterViewModel : FilterViewModelBase, IDisposable
{
    private readonly string _title;
    /// <summary>
    /// Raised after every change to the selected set, whether it comes from a click, a clear or a
    /// load.
    /// </summary>
    private readonly Subject<Unit> _selectionChanged = new();
    private readonly CompositeDisposable _subscriptions = new();
    /// <summary>
    /// Source of truth for the selection; the options' IsChecked flags only mirror it.
    /// </summary>
    private readonly HashSet<CoinClassification> _selectedClassifications = new();
    /// <summary>
    /// True while UpdateSelectionsFromSet writes IsChecked, so that OnOptionCheckedChanged ignores
    /// those programmatic writes.
    /// </summary>
    private bool _isUpdating;
    /// <summary>
    /// Fixes the order of Options, with one option built per entry.
    /// </summary>
    private static readonly CoinClassification[] OrderedClassifications =
    [
        CoinClassification.CRYPTO_INDEX,
        CoinClassification.CRYPTO_CURRENCY,
        CoinClassification.CRYPTO_PLATFORM,
        CoinClassification.CRYPTO_APPLICATION,
        CoinClassification.CRYPTO_ETF,
        CoinClassification.EQUITY_ETF
    ];

    public ClassificationFilterViewModel(string title = "Classification"): base("Classification")
    {
        _title = title;
        Options = new ObservableCollection<ClassificationOptionViewModel>(
            OrderedClassifications.Select(c => new ClassificationOptionViewModel(c, c.ToFriendlyName()))
        );

        HasOptions = Options.Count > 0;
        foreach (var option in Options)
        {
            // WhenAnyValue emits the current value on subscribe; Skip(1) drops that first value so
            // that only later changes count as selection edits.
            option.WhenAnyValue(x => x.IsChecked)
                .Skip(1)
                .Do(_ => OnOptionCheckedChanged(option))
                .Subscribe()
                .DisposeWith(_subscriptions);
        }
    }

    public ObservableCollection<ClassificationOptionViewModel> Options { get; }

    [ObservableProperty]
    public partial bool HasSelection { get; set; }

    [ObservableProperty]
    public partial int SelectedCount { get; set; }

    /// <summary>
    /// For example, the title "Classification" with two selected gives "Classification (2)", and
    /// with none selected the header is just the title.
    /// </summary>
    public override string HeaderText => !HasOptions
        ? $"{_title} (no data)"
        : SelectedCount > 0
            ? $"{_title} ({SelectedCount})"
            : _title;

    public override bool IsActive => SelectedCount > 0;
    public override bool IsResizable => true;
    public bool ShowClear => HasSelection;

    public IObservable<Unit> SelectionChanged => _selectionChanged.AsObservable();

    public bool IsSelected(CoinClassification classification) => _selectedClassifications.Contains(classification);

    protected override void ClearCore()
    {
        // The set is emptied first so that UpdateSelectionsFromSet then unchecks every option.
        _selectedClassifications.Clear();
        UpdateSelectionsFromSet();
        UpdateSelectionState();
        _selectionChanged.OnNext(Unit.Default);
        NotifyConfigurationChanged();
    }

    public override void SaveSettings(IDictionary<string, string> settings)
    {
        // With nothing selected, no entry is written to settings.
        if (_selectedClassifications.Count > 0)
        {
            FilterSettingsSerializer.Save(settings, _selectedClassifications.ToArray());
        }
    }

    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        // A missing or null saved value loads as an empty selection, and values outside the enum
        // are dropped by the Enum.IsDefined filter.
        var selected = FilterSettingsSerializer.Load<CoinClassification[]>(settings) ?? Array.Empty<CoinClassification>();
        _selectedClassifications.Clear();
        foreach (var classification in selected.Where(Enum.IsDefined))
        {
            _selectedClassifications.Add(classification);
        }

        UpdateSelectionsFromSet();
        UpdateSelectionState();
        // Unlike ClearCore and user clicks, loading does not call NotifyConfigurationChanged.
        _selectionChanged.OnNext(Unit.Default);
    }

    public void Dispose()
    {
        _subscriptions.Dispose();
        _selectionChanged.Dispose();
    }

    private void OnOptionCheckedChanged(ClassificationOptionViewModel option)
    {
        if (_isUpdating)
        {
            return;
        }

        if (option.IsChecked)
        {
            _selectedClassifications.Add(option.Classification);
        }
        else
        {
            _selectedClassifications.Remove(option.Classification);
        }

        UpdateSelectionState();
        _selectionChanged.OnNext(Unit.Default);
        NotifyConfigurationChanged();
    }

    private void UpdateSelectionsFromSet()
    {
        _isUpdating = true;
        try
        {
            foreach (var option in Options)
            {
                option.IsChecked = _selectedClassifications.Contains(option.Classification);
            }
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private void UpdateSelectionState()
    {
        // HasSelection and ShowClear follow from the count; ShowClear has no backing property, so
        // its change is raised by hand.
        SelectedCount = _selectedClassifications.Count;
        HasSelection = SelectedCount > 0;
        OnPropertyChanged(nameof(ShowClear));
        NotifyStateChanged();
    }
}

public partial class ClassificationOptionViewModel(CoinClassification classification, string name) : Core.ViewModels.ViewModels.ViewModelBase
{
    public CoinClassification Classification { get; } = classification;
    public string Name { get; } = name;

    [ObservableProperty]
    public partial bool IsChecked { get; set; }
}
