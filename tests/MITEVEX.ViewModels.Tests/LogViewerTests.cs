using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.LogViewer;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The log panel lists the program's log entries as they are written and
/// narrows them to the words typed in its search box.
/// </summary>
public class LogViewerTests
{
    private static IEnumerable<LogItemViewModel> Shown(LogsViewModel logs) =>
        logs.DataGrid.Rows.Select(row => (LogItemViewModel)((VirtualGrid.Common.IRowViewModel)row).Model);

    [Fact]
    public async Task EntriesAppearAsTheyAreWrittenAndTheSearchNarrowsThem()
    {
        await using var desk = await Desk.StartAsync();
        var logger = desk.Get<ILogger>();
        using var logs = new LogsViewModel();

        await logger.Info("Order 41 placed on Bybit");
        await logger.Warn("Order 42 rejected by Binance");
        await Desk.Until(() => Shown(logs).Any(x => x.Message.Contains("Order 42")));
        Assert.Contains(Shown(logs), x => x.Message.Contains("Order 41"));

        logs.SearchText = "order rejected";
        await Desk.Until(() => Shown(logs).All(x => x.Message.Contains("rejected")));
        var rejected = Assert.Single(Shown(logs));
        Assert.Equal("Order 42 rejected by Binance", rejected.Message);

        // A double-tapped entry opens on its own.
        logs.SelectedRow = rejected;
        await logs.LogItemDialogCommand.ExecuteAsync(null);
        Assert.Equal(rejected.Message, Assert.IsType<LogItemViewModel>(Assert.Single(desk.Dialogs.Shown).Content).Message);
    }
}
