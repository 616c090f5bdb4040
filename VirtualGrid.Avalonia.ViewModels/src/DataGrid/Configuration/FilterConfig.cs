/*
 * Saved state of one filter: its id and its string key/value settings.
 */
using System.Collections.Generic;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

public sealed class FilterConfig
{
    public string Id { get; init; } = string.Empty;

    public Dictionary<string, string> Settings { get; init; } = [];
}
