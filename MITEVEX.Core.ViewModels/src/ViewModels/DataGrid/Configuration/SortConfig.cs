namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Configuration;

using System.ComponentModel;
using System.Text.Json.Serialization;

/// <summary>
/// The configuration for sorting a column
/// </summary>
public class SortConfig
{
    /// <summary>
    /// Creates a new instance of the <see cref="SortConfig"/> class.
    /// </summary>
    /// <param name="id">The ID of the column</param>
    /// <param name="sortDirection">The direction to sort.</param>
    [JsonConstructor]
    public SortConfig(string id, ListSortDirection sortDirection)
    {
        // System.Text.Json matches these constructor parameters to the Id and SortDirection
        // properties by name, ignoring case.
        Id = id;
        // The converter on SortDirection stores the enum name, such as "Ascending", rather than
        // its number.
        SortDirection = sortDirection;
    }

    /// <summary>
    /// The ID of the column
    /// </summary>
    public string Id { get; init; }

    /// <summary>
    /// The sorting direction
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ListSortDirection SortDirection { get; init; }
}
