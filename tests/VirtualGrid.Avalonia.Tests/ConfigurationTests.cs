/*
 * Round-trips a data grid layout through a configuration file. One manager stores a grid set up
 * with a group, a column width, horizontal lines and a group level. Disposing that manager writes
 * the file. A second manager reads the file, and a new grid loads the layout from it under the
 * same id. The file and its .old sibling are deleted whether or not the checks pass.
 */
using Avalonia.Headless.XUnit;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace VirtualGrid.Avalonia.Tests;

public class ConfigurationTests
{
    /// <summary>
    /// A grid's layout is stored, written to the file when the manager closes, read by a new
    /// manager and applied to a new grid before it connects.
    /// </summary>
    [AvaloniaFact]
    public async Task A_saved_layout_comes_back_in_a_new_grid()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var id = Guid.NewGuid();
        try
        {
            var saved = Trades.Create((vm, columns) => vm.WithGroups(columns[0]));
            // The Qty column is given a 120-pixel width, which is checked after loading.
            saved.AllColumns.Values.Single(h => h.Name == "Qty").ColumnSettings.ColumnWidth = new Common.GridLength(120, Common.GridUnitType.Pixel);
            saved.Settings.ShowHorizontalLines = true;
            saved.GroupStates.SetLevel(0);

            var writer = new DataGridConfigurationManager();
            await writer.InitialiseAsync(path);
            saved.SaveConfiguration(writer, id);
            // The reader is created only after this, so it reads what the disposal wrote.
            await writer.DisposeAsync();

            var reader = new DataGridConfigurationManager();
            await reader.InitialiseAsync(path);
            // Grouping is not set up here, so the Venue group can come only from the loaded
            // layout.
            var loaded = Trades.Create((vm, _) => vm.LoadConfiguration(reader, id));

            Assert.Equal(["Venue"], loaded.Groups.Select(h => h.Name));
            Assert.Equal(120, loaded.AllColumns.Values.Single(h => h.Name == "Qty").ColumnSettings.ColumnWidth?.Value);
            Assert.True(loaded.Settings.ShowHorizontalLines);
            Assert.Equal(0, loaded.GroupStates.Level);
            reader.Dispose();
        }
        finally
        {
            File.Delete(path);
            // File.Delete does not throw when the file is missing, so this runs even when no .old
            // file was written.
            File.Delete(path + ".old");
        }
    }
}
