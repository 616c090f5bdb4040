using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Tests.Data;

public class QueryTests
{
    /// <summary>
    /// A filtered, ordered and limited query keeps its limit when one column is selected from it,
    /// and takes the new limit when it is limited again.
    /// </summary>
    [Fact]
    public async Task A_filtered_ordered_limited_query_keeps_its_limit_through_a_select_and_a_second_take()
    {
        using var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("w.tiw"));
        var projectId = await db.InsertAndReturnRowIdAsync(new ProjectsTable { Name = "Fjord", CreatedAt = DateTime.UtcNow, IsChecked = true });
        for (var number = 1; number <= 6; number++)
            await db.InsertAsync(new LineTable { ProjectId = projectId, LineNumber = number, LineStartTime = DateTime.UtcNow, LineEndTime = DateTime.UtcNow });

        var lines = db.Query<LineTable>().Where(l => l.LineNumber > 1).OrderByDescending(l => l.LineNumber).Take(3);

        Assert.Equal([6, 5, 4], await lines.Select(l => l.LineNumber).ToListAsync());
        Assert.Equal([6, 5], (await lines.Take(2).ToListAsync()).Select(l => l.LineNumber));
        db.Disconnect();
    }
}
