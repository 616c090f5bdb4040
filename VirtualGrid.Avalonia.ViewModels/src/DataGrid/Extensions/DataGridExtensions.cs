using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using VirtualGrid.Common;
using DynamicData;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

/// <summary>
/// Fluent setup helpers for DataGridViewModel. Most of them work before and after the grid exists:
/// when IsInitialized is false they queue the change in the view model's pending state, and
/// otherwise they apply it at once. Every helper returns the same instance so calls can be chained.
/// </summary>
public static class DataGridExtensions
{
    /// <summary>
    /// Normalizes a decimal value by mapping zero results to <see langword="null"/>.
    /// </summary>
    /// <param name="value">The value to normalize.</param>
    /// <returns>
    /// A <see cref="Nullable{T}"/> containing the original value when it is not zero,
    /// or <see langword="null"/> when the value is zero.
    /// </returns>
    /// <remarks>
    /// Use this helper when UI or summary formatting should treat numeric zero values
    /// as empty instead of showing <c>0</c> explicitly.
    /// </remarks>
    public static decimal? NotNullOrZero(this decimal value) => value == 0 ? null : value;

    /// <summary>
    /// Normalizes a nullable decimal value by mapping null/zero results to <see langword="null"/>.
    /// </summary>
    /// <param name="value">The value to normalize.</param>
    /// <returns>
    /// <see langword="null"/> when the value is <see langword="null"/> or zero,
    /// otherwise the original value.
    /// </returns>
    /// <remarks>
    /// Use this helper when UI or summary formatting should treat numeric zero values
    /// as empty instead of showing <c>0</c> explicitly.
    /// </remarks>
    public static decimal? NotNullOrZero(this decimal? value) => NotNullOrZero(value ?? 0);

    /// <summary>
    /// Applies grid settings to the specified grid.
    /// </summary>
    /// <param name="grid">The grid to configure.</param>
    /// <param name="settingsAction">An action that configures grid settings.</param>
    /// <returns>The configured data grid view model.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> Configure<TModel, TKey, TRowViewModel>(this DataGridViewModel<TModel, TKey, TRowViewModel> grid, Action<SettingsViewModel> settingsAction)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        settingsAction(grid.Settings);
        return grid;
    }

    /// <summary>
    /// Configures rows created by the row factory.
    /// </summary>
    /// <param name="viewModel">The data grid view model.</param>
    /// <param name="configurator">The configurator executed for each row.</param>
    /// <returns>The configured data grid view model.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> ConfigureRow<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        Action<TRowViewModel> configurator)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (configurator is null)
        {
            throw new ArgumentNullException(nameof(configurator));
        }

        viewModel.SetRowConfigurator(configurator);
        return viewModel;
    }

    public static DataGridViewModel<TModel, TKey, TRowViewModel> ConfigureGrid<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        Action<VirtualGrid<TModel, TKey, TRowViewModel>> configurator)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (configurator is null)
        {
            throw new ArgumentNullException(nameof(configurator));
        }

        // Defer configuration until InitializeGrid when grid doesn't exist yet
        if (viewModel.IsInitialized)
        {
            configurator(viewModel.Grid);
        }
        else
        {
            // Queued configurators run in the order they were added, so later calls can override
            // earlier ones.
            viewModel.PendingGridConfigurations.Add(configurator);
        }

        return viewModel;
    }

    /// <summary>
    /// Enables CSV export using a caller-provided target path.
    /// </summary>
    /// <param name="viewModel">The data grid view model.</param>
    /// <param name="pathProvider">Delegate that returns the output path.</param>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithCsvExportDialog<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        Func<Task<string?>> pathProvider)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (pathProvider is null)
        {
            throw new ArgumentNullException(nameof(pathProvider));
        }

        // This replaces any previously assigned export handler. It runs on each export request,
        // not at setup time.
        viewModel.Toolbox.ExportRequested = async () =>
        {
            var filePath = await pathProvider();
            // A null or blank path means the user cancelled. Nothing is written and no file is
            // created.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            var exportableColumns = viewModel.Grid.GetExportColumns()
                .Where(column => column.Exportable)
                .ToList();

            // The check runs before the file is opened, so an export with no exportable columns
            // leaves any existing file at that path untouched.
            if (exportableColumns.Count == 0)
            {
                return;
            }

            // CreateText truncates an existing file. await using disposes the writer only after
            // ExportAsync completes, which flushes the buffered lines to disk.
            await using var stream = File.CreateText(filePath);
            var writer = new CsvExportWriter<TModel, TKey>(stream);
            await viewModel.Grid.ExportAsync(writer, exportableColumns);
        };

        return viewModel;
    }

    /// <summary>
    /// Sets the columns that are exportable, independent of the displayed columns.
    /// </summary>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithExportableColumns<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        IEnumerable<DisplayColumn<TModel, TKey>> exportableColumns)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (exportableColumns is null)
        {
            throw new ArgumentNullException(nameof(exportableColumns));
        }

        // Null entries are dropped and duplicates are removed, keeping the first occurrence. The
        // list keeps the caller's order, and that order becomes the export column order.
        var exportableList = exportableColumns
            .Where(column => column is not null)
            .Distinct()
            .ToList();
        // The set is used only for membership checks when flagging headers. Lookups rely on the
        // column type's equality, the same as Distinct above.
        var exportableSet = new HashSet<DisplayColumn<TModel, TKey>>(exportableList);

        viewModel.ConfigureGrid(grid => grid.SetExportColumns(exportableList));

        void ApplyExportableMetadata()
        {
            foreach (var header in viewModel.AllColumnHeaders.OfType<VirtualGridColumnHeaderViewModel<TModel, TKey>>())
            {
                var isExportable = exportableSet.Contains(header.Column);
                header.IsExportable = isExportable;
                // The flag is written to both the header and its column. The export handler
                // filters GetExportColumns by column.Exportable, so a column left out of this list
                // is skipped in the CSV even if it is displayed.
                header.Column.Exportable = isExportable;
            }

            // This notifies configuration listeners only when the view model implements the
            // interface, so changed export flags can reach anything that saves the layout.
            if (viewModel is IRaiseConfigurationChanged raiseConfigurationChanged)
            {
                raiseConfigurationChanged.RaiseConfigurationChanged();
            }
        }

        if (viewModel.IsInitialized)
        {
            ApplyExportableMetadata();
        }
        else
        {
            // The grid argument is ignored because the flags are read from AllColumnHeaders. The
            // action only runs once the queued configurations are replayed during initialization.
            viewModel.PendingGridConfigurations.Add(grid => ApplyExportableMetadata());
        }

        return viewModel;
    }

    private sealed class CsvExportWriter<TModel, TKey> : IVirtualGridExportWriter<TModel, TKey>
        where TModel : class
    {
        private readonly StreamWriter _writer;

        public CsvExportWriter(StreamWriter writer) => _writer = writer ?? throw new ArgumentNullException(nameof(writer));

        public Task WriteHeaderAsync(IReadOnlyList<DisplayColumn<TModel, TKey>> columns, CancellationToken cancellationToken = default)
        {
            var headerLine = string.Join(",", columns.Select(c => EscapeCsv(c.ColumnHeader)));
            return _writer.WriteLineAsync(headerLine);
        }

        public Task WriteRowAsync(RowPresentation<TModel, TKey> row, IReadOnlyList<DisplayColumn<TModel, TKey>> columns, IReadOnlyList<object?> values, CancellationToken cancellationToken = default)
        {
            // Values are written positionally, so they must arrive in the same order as the
            // columns passed to WriteHeaderAsync.
            var line = string.Join(",", values.Select(EscapeCsv));
            return _writer.WriteLineAsync(line);
        }
    }

    private static string EscapeCsv(object? value)
    {
        // ToString uses the current culture for numbers and dates, so a decimal such as 1,5 in a
        // comma-decimal culture gets quoted rather than split into two fields.
        var text = value?.ToString() ?? string.Empty;
        // A field is quoted only when it contains a quote, comma, CR or LF, and embedded quotes
        // are doubled. For example, a,b becomes "a,b" and say "hi" becomes "say ""hi""". Plain
        // text passes through unchanged, and a null value becomes an empty field.
        if (!text.Contains('"') && !text.Contains(',') && !text.Contains('\n') && !text.Contains('\r'))
        {
            return text;
        }

        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Registers a filter predicate for the grid without wiring configuration events directly.
    /// </summary>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithFilter<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        Func<TModel, bool> predicate,
        IObservable<Unit>? reapplySignals = null)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (predicate is null)
        {
            throw new ArgumentNullException(nameof(predicate));
        }

        // The reapply signals are passed through unchanged. When null, the filter is evaluated
        // only by the grid's own triggers.
        return viewModel.ConfigureGrid(grid => grid.WithFilter(predicate, reapplySignals));
    }

    /// <summary>
    /// Registers multiple filter predicates for the grid.
    /// </summary>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithFilters<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        params Func<TModel, bool>[] predicates)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        return viewModel.ConfigureGrid(grid => grid.WithFilters(predicates));
    }

    /// <summary>
    /// Removes all registered filters from the grid.
    /// </summary>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithoutFilters<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        return viewModel.ConfigureGrid(grid => grid.WithoutFilters());
    }

    /// <summary>
    /// Registers a hard prefilter that always applies, independent of filter settings.
    /// </summary>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithPrefilters<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        params Func<TModel, bool>[] predicates)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        return viewModel.ConfigureGrid(grid => grid.WithPrefilters(predicates));
    }

    /// <summary>
    /// Adds a single prefilter predicate that is always applied to the data source.
    /// </summary>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithPrefilter<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        Func<TModel, bool> predicate)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (predicate is null)
        {
            throw new ArgumentNullException(nameof(predicate));
        }

        return viewModel.ConfigureGrid(grid => grid.WithPrefilter(predicate));
    }

    /// <summary>
    /// Removes all prefilters from the grid.
    /// </summary>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithoutPrefilters<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        return viewModel.ConfigureGrid(grid => grid.WithoutPrefilters());
    }

    /// <summary>
    /// Stores the current configuration of the grid.
    /// </summary>
    /// <param name="grid">The grid to save configuration for.</param>
    /// <param name="manager">The configuration manager to store the config.</param>
    /// <param name="guid">The unique identifier for the grid configuration.</param>
    /// <returns>The grid with saved configuration.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> SaveConfiguration<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        DataGridConfigurationManager manager,
        Guid guid)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (grid is null)
        {
            throw new ArgumentNullException(nameof(grid));
        }

        if (manager is null)
        {
            throw new ArgumentNullException(nameof(manager));
        }

        manager.Store(guid, DataGridConfig.FromDataGrid(grid));
        return grid;
    }

    /// <summary>
    /// Automatically saves the configuration when change raised.
    /// Returns a disposable that can be used to stop automatic saving.
    /// </summary>
    /// <param name="grid">The grid to automatically save configuration for.</param>
    /// <param name="manager">The configuration manager to store the config.</param>
    /// <param name="guid">The unique identifier for the grid configuration.</param>
    /// <returns>A disposable that stops automatic saving when disposed.</returns>
    public static IDisposable AutoSaveConfiguration<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        DataGridConfigurationManager manager,
        Guid guid)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (grid is null)
        {
            throw new ArgumentNullException(nameof(grid));
        }

        if (manager is null)
        {
            throw new ArgumentNullException(nameof(manager));
        }

        // Subscribe to ConfigurationChanged event and automatically store the updated configuration
        return Observable.FromEventPattern(grid, nameof(grid.ConfigurationChanged))
            .Select(_ => DataGridConfig.FromDataGrid(grid))
            .Do(config => manager.Store(guid, config))
            .Subscribe();
    }

    /// <summary>
    /// Loads and applies a saved configuration to the grid. If no configuration is found, applies custom defaults.
    /// </summary>
    /// <param name="grid">The grid to load configuration for.</param>
    /// <param name="manager">The configuration manager to load the config from.</param>
    /// <param name="guid">The unique identifier for the grid configuration.</param>
    /// <param name="applyDefaults">Action to apply when no saved configuration is found.</param>
    /// <returns>The grid with loaded configuration or defaults.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> LoadConfigurationOrDefault<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        DataGridConfigurationManager manager,
        Guid guid,
        Action<DataGridViewModel<TModel, TKey, TRowViewModel>> applyDefaults)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (grid is null)
        {
            throw new ArgumentNullException(nameof(grid));
        }

        if (manager is null)
        {
            throw new ArgumentNullException(nameof(manager));
        }

        if (applyDefaults is null)
        {
            throw new ArgumentNullException(nameof(applyDefaults));
        }

        // When a saved config exists, applyDefaults is never called. If the grid is not yet
        // initialized, the config is parked in PendingConfiguration and replaces any config parked
        // earlier.
        var config = manager.Load(guid);
        if (config is not null)
        {
            if (grid.IsInitialized)
            {
                config.Apply(grid);
            }
            else
            {
                grid.PendingConfiguration = config;
            }
        }
        else
        {
            // The defaults run immediately whether or not the grid is initialized. They are
            // therefore expected to use the deferring helpers in this class.
            applyDefaults(grid);
        }

        return grid;
    }

    /// <summary>
    /// Loads and applies a saved configuration to the grid settings.
    /// </summary>
    /// <param name="grid">The grid to load configuration for.</param>
    /// <param name="manager">The configuration manager to load the config from.</param>
    /// <param name="guid">The unique identifier for the grid configuration.</param>
    /// <returns>The grid with loaded configuration or unchanged if no config exists.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> LoadConfiguration<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        DataGridConfigurationManager manager,
        Guid guid)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (grid is null)
        {
            throw new ArgumentNullException(nameof(grid));
        }

        if (manager is null)
        {
            throw new ArgumentNullException(nameof(manager));
        }

        var config = manager.Load(guid);
        // When nothing is stored under the guid, the grid is returned untouched.
        if (config is not null)
        {
            if (grid.IsInitialized)
            {
                config.Apply(grid);
            }
            else
            {
                grid.PendingConfiguration = config;
            }
        }

        return grid;
    }

    /// <summary>
    /// Connects a source cache to the data grid and initializes it with configured columns.
    /// </summary>
    /// <param name="viewModel">The data grid view model.</param>
    /// <param name="sourceCache">The source cache backing the grid.</param>
    /// <returns>The connected data grid view model.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> Connect<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        ISourceCache<TModel, TKey> sourceCache)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (sourceCache is null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        // Without a factory the grid cannot be built. This check throws before any state changes.
        if (viewModel.GridFactory is null)
        {
            throw new InvalidOperationException("No grid factory configured for this DataGridViewModel. Use a generated CreateDataGrid() helper or assign GridFactory before connecting.");
        }

        // WithColumns must be called before Connect. When no visible set is given, every column
        // starts visible.
        var allColumns = viewModel.DefaultAllColumns ?? throw new InvalidOperationException("No default columns configured; please provide columns explicitly using WithColumns.");
        var visibleColumns = viewModel.DefaultVisibleColumns ?? allColumns;

        var grid = viewModel.GridFactory(
            sourceCache,
            viewModel.InternalToggleGroupCommand,
            null,
            null,
            null,
            null);

        // Connect builds and initializes the grid on every call, so it is meant to be called once
        // per view model.
        viewModel.InitializeGrid(grid, allColumns, visibleColumns);
        return viewModel;
    }

    /// <summary>
    /// Sets the initial column definitions used before the grid is initialized.
    /// </summary>
    /// <param name="viewModel">The data grid view model.</param>
    /// <param name="allColumns">The full set of available columns.</param>
    /// <param name="visibleColumns">The columns that should be visible by default.</param>
    /// <returns>The configured data grid view model.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithColumns<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        IEnumerable<DisplayColumn<TModel, TKey>> allColumns,
        IEnumerable<DisplayColumn<TModel, TKey>> visibleColumns)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (allColumns is null)
        {
            throw new ArgumentNullException(nameof(allColumns));
        }

        if (visibleColumns is null)
        {
            throw new ArgumentNullException(nameof(visibleColumns));
        }

        viewModel.DefaultAllColumns = allColumns;
        viewModel.DefaultVisibleColumns = visibleColumns;
        return viewModel;
    }

    /// <summary>
    /// The same, with the visible columns listed one by one.
    /// </summary>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithColumns<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        IEnumerable<DisplayColumn<TModel, TKey>> columns,
        params DisplayColumn<TModel, TKey>[] visibleIds)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
        => viewModel.WithColumns(columns, (IEnumerable<DisplayColumn<TModel, TKey>>)visibleIds);

    /// <summary>
    /// Registers a delegate that lets users choose which columns are visible.
    /// </summary>
    /// <param name="viewModel">The data grid view model.</param>
    /// <param name="chooser">Delegate invoked with available and selected columns.</param>
    /// <returns>The configured data grid view model.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithColumnChooser<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        Func<IReadOnlyList<ColumnHeaderViewModel>, IReadOnlyList<ColumnHeaderViewModel>, Task<IEnumerable<ColumnHeaderViewModel>>> chooser)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (chooser is null)
        {
            throw new ArgumentNullException(nameof(chooser));
        }

        viewModel.ChooseColumnsHandler = chooser;
        return viewModel;
    }

    /// <summary>
    /// Groups the grid by the specified columns once the grid is initialized.
    /// </summary>
    /// <param name="viewModel">The data grid view model.</param>
    /// <param name="columns">The columns that should be used for grouping.</param>
    /// <returns>The configured data grid view model.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithGroups<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        params DisplayColumn<TModel, TKey>[] columns)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        // Each call replaces earlier groups rather than adding to them, and calling with no
        // columns clears them. The pending list is kept even after initialization.
        viewModel.PendingGroups.Clear();
        viewModel.PendingGroups.AddRange(columns);

        if (viewModel.IsInitialized)
        {
            viewModel.SetInitialGroupedColumns(columns);
        }

        return viewModel;
    }

    /// <summary>
    /// Sorts the grid by the specified columns once the grid is initialized.
    /// </summary>
    /// <param name="viewModel">The data grid view model.</param>
    /// <param name="sortDescriptors">Columns and directions used for sorting.</param>
    /// <returns>The configured data grid view model.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithSort<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        params (DisplayColumn<TModel, TKey> Column, ListSortDirection Direction)[] sortDescriptors)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        // Each call replaces earlier sorts, and an empty call clears them. Descriptor order is the
        // sort priority.
        viewModel.PendingSorts.Clear();
        viewModel.PendingSorts.AddRange(sortDescriptors);

        if (viewModel.IsInitialized)
        {
            viewModel.SetInitialSort(sortDescriptors);
        }

        return viewModel;
    }

    /// <summary>
    /// Applies header configuration to all available columns.
    /// </summary>
    /// <param name="viewModel">The data grid view model.</param>
    /// <param name="configurator">The configurator executed for each column header.</param>
    /// <returns>The configured data grid view model.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> ConfigureAllColumns<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        Action<VirtualGridColumnHeaderViewModel<TModel, TKey>> configurator)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (configurator is null)
        {
            throw new ArgumentNullException(nameof(configurator));
        }

        IEnumerable<DisplayColumn<TModel, TKey>> columnsToConfigure;

        // DefaultAllColumns wins even after initialization. Only when it is null does the code
        // fall back to the visible headers, and then hidden columns are not configured.
        if (viewModel.DefaultAllColumns is not null)
        {
            columnsToConfigure = viewModel.DefaultAllColumns;
        }
        else if (viewModel.IsInitialized)
        {
            columnsToConfigure = viewModel.VisibleColumns
                .OfType<VirtualGridColumnHeaderViewModel<TModel, TKey>>()
                .Select(header => header.Column);
        }
        else
        {
            throw new InvalidOperationException("No default display columns configured; please provide columns explicitly using WithColumns.");
        }

        // The column sequence is materialized once before the loop, so a lazy query is enumerated
        // a single time.
        foreach (var column in columnsToConfigure.ToList())
        {
            viewModel.ConfigureColumn(column, configurator);
        }

        return viewModel;
    }

    /// <summary>
    /// Applies header configuration to an explicit <see cref="DisplayColumn{TModel, TKey}"/>.
    /// </summary>
    /// <param name="viewModel">The data grid view model.</param>
    /// <param name="column">The column definition to configure.</param>
    /// <param name="configurator">The configurator executed for the column header.</param>
    /// <returns>The configured data grid view model.</returns>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> ConfigureColumn<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        DisplayColumn<TModel, TKey> column,
        Action<VirtualGridColumnHeaderViewModel<TModel, TKey>> configurator)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (column is null)
        {
            throw new ArgumentNullException(nameof(column));
        }

        if (configurator is null)
        {
            throw new ArgumentNullException(nameof(configurator));
        }

        // Repeated calls for the same column accumulate instead of replacing each other. The
        // combined delegate runs every configurator in the order they were registered.
        if (viewModel.PendingHeaderConfigurations.TryGetValue(column, out var existing))
        {
            viewModel.PendingHeaderConfigurations[column] = existing + configurator;
        }
        else
        {
            viewModel.PendingHeaderConfigurations[column] = configurator;
        }

        // The configurator is stored even when the grid already exists. In that case it is also
        // applied straight away to the current header.
        if (viewModel.IsInitialized)
        {
            var header = viewModel.GetHeader(column);
            configurator(header);
        }

        return viewModel;
    }

    /// <summary>
    /// Sets the column type (used by generated editors) for a specific column.
    /// </summary>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithColumnType<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        DisplayColumn<TModel, TKey> column,
        ColumnPresentationKey headerType)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (column is null)
        {
            throw new ArgumentNullException(nameof(column));
        }

        if (headerType is null)
        {
            throw new ArgumentNullException(nameof(headerType));
        }

        // Only the runtime type of the key object is stored on the header, not the key instance
        // itself.
        return viewModel.ConfigureColumn(column, header => header.ColumnType = headerType.GetType());
    }

    /// <summary>
    /// Updates whether a column can be shown or hidden in the UI.
    /// </summary>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithColumnVisibility<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        DisplayColumn<TModel, TKey> column,
        bool? canBeShown = null,
        bool? canBeHidden = null)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        if (column is null)
        {
            throw new ArgumentNullException(nameof(column));
        }

        // The column definition is updated immediately. The header is updated through
        // ConfigureColumn, either now or when it is created. A null argument leaves that setting
        // unchanged on both.
        if (canBeShown is not null)
        {
            column.CanBeShown = canBeShown.Value;
        }

        if (canBeHidden is not null)
        {
            column.CanBeHidden = canBeHidden.Value;
        }

        return viewModel.ConfigureColumn(column, header =>
        {
            if (canBeShown is not null)
            {
                header.CanBeShown = canBeShown.Value;
            }

            if (canBeHidden is not null)
            {
                header.CanBeHidden = canBeHidden.Value;
            }
        });
    }

    /// <summary>
    /// Sets the selection mode for the grid (single vs multiple).
    /// </summary>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithSelectionMode<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
        GridSelectionMode selectionMode)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        // Like the other grid-level helpers, this is deferred until initialization when the grid
        // does not exist yet.
        return viewModel.ConfigureGrid(grid => grid.SelectionMode = selectionMode);
    }
}
