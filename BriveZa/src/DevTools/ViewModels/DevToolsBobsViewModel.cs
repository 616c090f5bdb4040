/*
 * Shows internal tables of a Bob, fetched through ISubWay, in a flat tree data grid for a
 * developer-tool window. Changing SelectedBob or SelectedViewOption reruns UpdateTable, which
 * fetches the bob and builds a grid source whose columns come from reflection over the row type's
 * properties. The same rows are handed as strings to a TreeDataGridSelectionCoordinator. That
 * coordinator holds the table text, the context cell and the selection state used by the select
 * and copy commands. GridSource and LoadedBobs are assigned through the ReactiveUI main-thread
 * scheduler.
 */
#pragma warning disable CA1849

using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using BriveZa.DevTools.Selection;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.DevTools;
using System.Collections;
using System.Reactive.Concurrency;
using System.Reflection;
using TreeDataGridCore;
using TreeDataGridCore.Models;
using CellIndex = Avalonia.Controls.CellIndex;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("Bobs")]
public partial class DevToolsBobsViewModel : DevToolViewModelBase, ISelectableTreeDataGridHost
{
    private readonly ISubWay _subWay;
    /// <summary>
    /// Holds the string copy of the current table plus the selection and context-cell state;
    /// RowCount and HasContextCell read from it, so they are refreshed by hand after each change.
    /// </summary>
    private readonly TreeDataGridSelectionCoordinator _selectionCoordinator = new();

    [ObservableProperty]
    public partial ITreeDataGridSource GridSource { get; set; }

    [ObservableProperty]
    public partial List<Tuple<string, BobDTO>> LoadedBobs { get; set; } = [];

    [ObservableProperty]
    public partial List<DevToolsBobViews> ViewOptions { get; set; } = [.. Enum.GetValues<DevToolsBobViews>()];

    [ObservableProperty]
    public partial List<DevToolsGridSelectionMode> SelectionModes { get; set; } = [.. Enum.GetValues<DevToolsGridSelectionMode>()];

    [ObservableProperty]
    public partial Tuple<string, BobDTO>? SelectedBob { get; set; }

    [ObservableProperty]
    public partial DevToolsBobViews? SelectedViewOption { get; set; }

    [ObservableProperty]
    public partial DevToolsGridSelectionMode SelectedSelectionMode { get; set; }

    [ObservableProperty]
    public partial bool HasContextCell { get; set; }

    public override bool ShowAsDialog => false;
    public override bool CanMaximize => true;
    /// <summary>
    /// Not raised by the coordinator itself, so OnPropertyChanged(nameof(RowCount)) follows every
    /// Reset or SetTable.
    /// </summary>
    public int RowCount => _selectionCoordinator.RowCount;

    public DevToolsBobsViewModel(ISubWay subWay)
        : base(new(1024, 768))
    {
        _subWay = subWay;
    }

    private async Task UpdateTable()
    {
        // A missing bob or view option, or None, clears both the grid and the coordinator so stale
        // text cannot be copied.
        if (SelectedBob is null || SelectedViewOption is null || SelectedViewOption == DevToolsBobViews.None)
        {
            GridSource = null;
            _selectionCoordinator.Reset();
            HasContextCell = _selectionCoordinator.HasContextCell;
            OnPropertyChanged(nameof(RowCount));
            return;
        }

        var bob = await _subWay.GetBob(SelectedBob.Item2.ExchangeName, SelectedBob.Item2.ExchangeSite, initAndCache: true);

        // Each branch goes through CreateGridSource, which replaces the coordinator's table at
        // once, before GridSource itself is swapped below; unlisted enum values throw.
        ITreeDataGridSource grid = SelectedViewOption switch
        {
            DevToolsBobViews.Currencies => CreateGridSource(bob.GetSWCurrencies()),
            DevToolsBobViews.Instruments => CreateGridSource(bob.GetSWInstruments()),
            DevToolsBobViews.CC_Prices => CreateGridSource(await bob.TryGetAllCurrencyConverterPricesForVolumeMapping()),
            DevToolsBobViews.CC_ExchRates => CreateGridSource(GetCurrencyConverterExchangeRates(bob)),
            DevToolsBobViews.CC_Mappsings => CreateGridSource(GetCurrencyConverterMappings(bob)),
            DevToolsBobViews.CC_NotFound => CreateGridSource(GetCurrencyConverterNotFound(bob)),
            DevToolsBobViews.Subscriptions => CreateGridSource(bob.GetSWSubscriptions()),
            _ => throw new ArgumentOutOfRangeException(),
        };

        // Sets the bound grid on the main-thread scheduler whichever thread the awaits resumed on.
        ReactiveUI.RxApp.MainThreadScheduler.Schedule(() => GridSource = grid);
    }

    /// <summary>
    /// The currency-converter views reach ExchangeCurrencyConverter only through the concrete Bob
    /// type, so any other IBob implementation throws here and in the two helpers below.
    /// </summary>
    private List<ExchangeRateNode> GetCurrencyConverterExchangeRates(IBob bob) =>
        bob is not Bob realBob
            ? throw new Exception("Viewing Currency Conversions requires Bob")
            : realBob.ExchangeCurrencyConverter.GetCurrencyConverterExchangeRateNodesFromInternalDictionaryForDebuggingOnly();

    private List<DisplayExchangeRateNode> GetCurrencyConverterMappings(IBob bob) =>
        bob is not Bob realBob
            ? throw new Exception("Viewing Currency Conversions requires Bob")
            : realBob.ExchangeCurrencyConverter.GetCurrencyConverterDisplayExchangeRateNodesForDebuggingOnly();

    private List<string> GetCurrencyConverterNotFound(IBob bob) =>
        bob is not Bob realBob
            ? throw new Exception("Viewing Currency Conversions requires Bob")
            : realBob.ExchangeCurrencyConverter.GetCurrencyConverterAlreadyReportedExchangeRatesAsNotFoundForDebuggingOnly();

    [RelayCommand]
    private void UpdateLoadedAccounts()
    {
        var bobs = _subWay.GetBobDTOs();
        // Keeps initialised bobs only and labels each as "ExchangeName | ExchangeSite"; Distinct
        // uses Tuple equality, which compares both the label and the BobDTO through its Equals.
        var bobKeys = bobs.Where(x => x.Initialised).Select(a => new Tuple<string, BobDTO>($"{a.ExchangeName} | {a.ExchangeSite}", a)).Distinct().ToList();
        ReactiveUI.RxApp.MainThreadScheduler.Schedule(() => LoadedBobs = bobKeys);
    }

    [RelayCommand]
    private void SetSelectionMode(DevToolsGridSelectionMode selectionMode)
    {
        SelectedSelectionMode = selectionMode;
    }

    [RelayCommand]
    public void SelectAll()
    {
        _selectionCoordinator.SelectAll(GridSource, SelectedSelectionMode);
    }

    [RelayCommand]
    public Task CopySelectionToClipboard()
    {
        return _selectionCoordinator.CopySelectionToClipboard(
            GridSource,
            SelectedSelectionMode,
            GetService<IClipboard>());
    }

    [RelayCommand]
    public Task CopyCellValue()
    {
        return _selectionCoordinator.CopyCellValue(GetService<IClipboard>());
    }

    /// <summary>
    /// Passing null clears the context cell; HasContextCell is copied back for binding.
    /// </summary>
    private void SetContextCell(CellIndex? cellIndex)
    {
        _selectionCoordinator.SetContextCell(cellIndex);
        HasContextCell = _selectionCoordinator.HasContextCell;
    }

    /// <summary>
    /// Coordinates are grid column and row indexes, resolved by the coordinator against the current
    /// GridSource.
    /// </summary>
    public void SetContextCell(int columnIndex, int rowIndex)
    {
        _selectionCoordinator.SetContextCell(GridSource, columnIndex, rowIndex);
        HasContextCell = _selectionCoordinator.HasContextCell;
    }

    public void ClearContextCell()
    {
        SetContextCell(null);
    }

    public void SelectColumn(int columnIndex)
    {
        _selectionCoordinator.SelectColumn(GridSource, columnIndex);
    }

    public void SelectCell(int columnIndex, int rowIndex)
    {
        _selectionCoordinator.SelectCell(GridSource, columnIndex, rowIndex);
    }

    private FlatTreeDataGridSource<T> CreateGridSource<T>(
        List<T> collection)
        where T : class
    {
        // The grid wraps the same list instance; it is not copied here.
        var source = new FlatTreeDataGridSource<T>(collection);
        var columns = GetColumns<T>();

        foreach (var column in columns)
        {
            // Each cell text is computed by the column's accessor when the grid asks for it.
            source.Columns.Add(new TextColumn<T, string>(
                column.Header,
                item => column.GetValue(item)));
        }

        // Takes an eager string snapshot of every cell in column order, so later changes to the
        // row objects show in the grid but not in this copied text.
        _selectionCoordinator.SetTable(
            [.. columns.Select(x => x.Header)],
            [.. collection.Select(item => (IReadOnlyList<string>)[.. columns.Select(column => column.GetValue(item))])]);
        HasContextCell = _selectionCoordinator.HasContextCell;
        OnPropertyChanged(nameof(RowCount));
        // Reapplies the current selection mode so it carries over to each newly built source.
        _selectionCoordinator.ApplySelectionModeToGridSource(source, SelectedSelectionMode);

        return source;
    }

    private static IReadOnlyList<GridColumnAccessor<T>> GetColumns<T>()
        where T : class
    {
        // Reflection on string would find only Length once the Chars indexer is filtered out, so
        // string rows get a single "Value" column instead.
        if (typeof(T) == typeof(string))
        {
            return new[]
            {
                new GridColumnAccessor<T>("Value", item => item?.ToString() ?? "NULL"),
            };
        }

        // Uses every public property without index parameters, in reflection order; each value is
        // formatted through GetValue below.
        return [.. typeof(T).GetProperties()
            .Where(prop => prop.GetIndexParameters().Length == 0)
            .Select(prop => new GridColumnAccessor<T>(prop.Name, item => GetValue(prop.GetValue(item))))];
    }

    private static string GetValue(object? value)
    {
        // Strings are matched before IEnumerable because string is itself enumerable over its
        // chars.
        if (value is string text)
        {
            return text;
        }

        if (value is Enum enumValue)
        {
            return enumValue.ToString();
        }

        // Short sequences are joined, longer ones summarised: [1, 2] gives "1|2", five decimals
        // give "5 Decimal", and a five-entry ArrayList gives "5 " because no element type is
        // found.
        if (value is IEnumerable enumerable)
        {
            var items = enumerable.Cast<object?>().ToList();
            var itemCount = items.Count;

            return itemCount > 3
                ? $"{itemCount} {GetEnumerableElementType(enumerable)?.Name ?? ""}"
                : string.Join('|', items);
        }

        // Null values, including null properties, show as "NULL".
        return value?.ToString() ?? "NULL";
    }

    private static Type? GetEnumerableElementType(IEnumerable enumerable)
    {
        // Returns the argument of the first IEnumerable<> interface that GetInterfaces reports; a
        // Dictionary<string,int> yields KeyValuePair`2.
        return enumerable
            .GetType()
            .GetInterfaces()
            .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            .Select(t => t.GetGenericArguments()[0])
            .FirstOrDefault();
    }

    private sealed record GridColumnAccessor<T>(string Header, Func<T, string> GetValue);
    /// <summary>
    /// The Task from UpdateTable is not awaited by either hook.
    /// </summary>
    partial void OnSelectedBobChanged(Tuple<string, BobDTO>? value) => UpdateTable();
    partial void OnSelectedViewOptionChanged(DevToolsBobViews? value) => UpdateTable();
    partial void OnSelectedSelectionModeChanged(DevToolsGridSelectionMode value)
    {
        // Reapplies the mode to the current GridSource, which is null while no table is shown.
        _selectionCoordinator.ApplySelectionModeToGridSource(GridSource, SelectedSelectionMode);
    }
}
