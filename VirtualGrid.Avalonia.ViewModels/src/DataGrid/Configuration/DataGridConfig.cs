/*
 * Holds a serialisable snapshot of a grid's layout and settings and moves it in both directions.
 * FromDataGrid reads the live grid into the snapshot, the JSON helpers convert it to and from
 * text, and Apply writes it back onto a grid. Columns and ColumnSettings are parallel arrays: the
 * entry at index i holds the saved settings of the column whose id is Columns[i].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

// -----------------------------------
// SNAPSHOT CLASS
// -----------------------------------

public class DataGridConfig
{
    // ------------ Serialisation options ------------

    internal static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    // ------------ factory from live grid ------------
    public static DataGridConfig FromDataGrid(DataGridViewModel dataGrid)
    {
        if (dataGrid is null) throw new ArgumentNullException(nameof(dataGrid));

        var visibleColumns = dataGrid.VisibleColumns.ToArray();

        var sortConfigs = dataGrid.SortState
            .Select(x => new SortConfig(x.Id, x.Direction))
            .ToArray();

        // Only visible columns are saved, in display order, each with its settings; hidden columns
        // keep no saved settings. Groups and sorts are stored by column id.
        return new DataGridConfig
        {
            Columns = visibleColumns.Select(x => x.Id).ToArray(),
            ColumnSettings = visibleColumns.Select(PopulateColumnSettings).ToArray(),
            Groups = dataGrid.Groups.Select(x => x.Id).ToArray(),
            Sorting = sortConfigs,
            ShowHorizontalLines = dataGrid.Settings.ShowHorizontalLines,
            ShowVerticalLines = dataGrid.Settings.ShowVerticalLines,
            ShowGroupCounts = dataGrid.Settings.ShowGroupCounts,
            HideGroupedColumns = dataGrid.Settings.HideGroupedColumns,
            BoldAggregatedRows = dataGrid.Settings.BoldAggregatedRows,
            ShowColumnSeparators = dataGrid.Settings.ShowColumnSeparators,
            ShowHeader = dataGrid.Settings.ShowHeader,
            ShowToolbox = dataGrid.Settings.ShowToolbox,
            ShowColumnHeaders = dataGrid.Settings.ShowColumnHeaders,
            AllowRowSelection = dataGrid.Settings.AllowRowSelection,
            HeaderSize = dataGrid.Settings.HeaderSize,
            RowSize = dataGrid.Settings.RowSize,
            ExpandLevel = dataGrid.GroupStates.Level,
            Filters = dataGrid.Filters.SaveSettings()
        };
    }

    /// <summary>
    /// Each column gets a fresh dictionary, so keys written by one column's SaveSettings cannot mix
    /// with another's.
    /// </summary>
    private static Dictionary<string, string> PopulateColumnSettings(ColumnHeaderViewModel x)
    {
        var settings = new Dictionary<string, string>();
        x.ColumnSettings.SaveSettings(settings);
        return settings;
    }

    // ------------ read-only snapshot properties ------------
    public string[] Columns { get; init; } = [];

    public Dictionary<string, string>[] ColumnSettings { get; init; } = [];

    public string[] Groups { get; init; } = [];

    public SortConfig[] Sorting { get; init; } = [];

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GridElementSize HeaderSize { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GridElementSize RowSize { get; set; }

    /// <summary>
    /// Defaults to true so JSON lacking this key still shows column headers; of the other bool
    /// flags only AllowRowSelection also defaults to true.
    /// </summary>
    public bool ShowColumnHeaders { get; set; } = true;

    public bool ShowGroupCounts { get; set; }

    public bool AllowRowSelection { get; set; } = true;

    public bool ShowHorizontalLines { get; set; }

    public bool ShowVerticalLines { get; set; }

    public bool HideGroupedColumns { get; set; }

    public bool BoldAggregatedRows { get; set; }

    public bool ShowColumnSeparators { get; set; }

    public bool ShowHeader { get; set; }

    public bool ShowToolbox { get; set; }

    public FilterConfig[] Filters { get; init; } = [];

    public int ExpandLevel { get; set; }

    /// <summary>
    /// Deserialises a <see cref="DataGridConfig"/> from a JSON string.
    /// Returns <c>null</c> if the string is null, empty, or whitespace.
    /// </summary>
    public static DataGridConfig? DeserializeFromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        // Malformed JSON makes the serializer throw rather than return null; the JSON literal null
        // deserialises to null.
        return JsonSerializer.Deserialize<DataGridConfig>(json, SerializerOptions);
    }

    public void Apply(DataGridViewModel dataGrid)
    {
        if (dataGrid is null) throw new ArgumentNullException(nameof(dataGrid));

        // Apply settings that do not depend on column state
        dataGrid.Settings.HeaderSize = HeaderSize;
        dataGrid.Settings.RowSize = RowSize;
        dataGrid.Settings.ShowHeader = ShowHeader;
        dataGrid.Settings.ShowToolbox = ShowToolbox;
        dataGrid.Settings.ShowGroupCounts = ShowGroupCounts;
        dataGrid.Settings.HideGroupedColumns = HideGroupedColumns;
        dataGrid.Settings.ShowVerticalLines = ShowVerticalLines;
        dataGrid.Settings.ShowHorizontalLines = ShowHorizontalLines;
        dataGrid.Settings.BoldAggregatedRows = BoldAggregatedRows;
        dataGrid.Settings.ShowColumnSeparators = ShowColumnSeparators;
        dataGrid.Settings.ShowColumnHeaders = ShowColumnHeaders;
        dataGrid.Settings.AllowRowSelection = AllowRowSelection;
        // Filters are restored before columns and regardless of whether the grid has any columns
        // yet.
        dataGrid.Filters.LoadSettings(Filters);

        // Apply columns, grouping & sorting only if any columns exist.
        if (dataGrid.AllColumns.Count > 0)
        {
            // When the two arrays differ in length, entries past the shorter one are skipped.
            // Example: 5 ids with 3 settings dictionaries loads settings for the first three
            // columns only; ids absent from AllColumns are ignored.
            var lenToApply = Math.Min(Columns.Length, ColumnSettings.Length);
            for (var i = 0; i < lenToApply; i++)
            {
                var id = Columns[i];
                if (dataGrid.AllColumns.TryGetValue(id, out var col))
                    col.ColumnSettings.LoadSettings(ColumnSettings[i]);
            }

            List<ColumnHeaderViewModel> columns = [];
            // Visible columns are rebuilt in the saved order; unknown ids are dropped, and if none
            // are known the grid is left with no visible columns.
            dataGrid.ClearVisibleColumns();
            foreach (var id in Columns)
                if (dataGrid.AllColumns.TryGetValue(id, out var col))
                    columns.Add(col);
            if (columns.Count > 0)
                dataGrid.AddVisibleColumns(columns);

            // Groups are rebuilt from scratch, keeping only known columns that allow grouping and
            // skipping repeated ids.
            dataGrid.Groups.Clear();
            foreach (var id in Groups)
                if (dataGrid.AllColumns.TryGetValue(id, out var col))
                    if (col.CanGroup && !dataGrid.Groups.Contains(col))
                        dataGrid.Groups.Add(col);
        }

        // An empty saved sort list leaves the grid's current sort untouched; sorting is applied
        // even when the grid has no columns.
        if (Sorting.Length > 0)
            dataGrid.ApplySortState(Sorting.Select(x => (x.Id, x.SortDirection)));

        // The expansion level is set last, after grouping is in place.
        dataGrid.GroupStates.SetLevel(ExpandLevel);
    }

    /// <summary>
    /// Uses the same options as deserialisation, so nulls are omitted and enums are written as
    /// names.
    /// </summary>
    public string SerializeToJson() => JsonSerializer.Serialize(this, SerializerOptions);
}
