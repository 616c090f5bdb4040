/*
 * One saved sort entry: a column id and its direction, written as an enum name in JSON.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

[method: JsonConstructor]
public class SortConfig(string id, ListSortDirection sortDirection)
{
    public string Id { get; init; } = id;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ListSortDirection SortDirection { get; init; } = sortDirection;
}
