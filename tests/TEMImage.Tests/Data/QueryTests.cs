using System.Globalization;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Tests.Data;

public class QueryTests
{
    /// <summary>
    /// A filtered, ordered and limited query keeps its limit when one column is selected from it,
    /// and takes the smaller limit when it is limited again.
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
        Assert.Equal([6, 5, 4], (await lines.Take(5).ToListAsync()).Select(l => l.LineNumber));
        db.Disconnect();
    }

    /// <summary>
    /// A filter given after an ordering, by Where or by FirstOrDefault's predicate, filters the
    /// ordered rows, also where the query is filtered already.
    /// </summary>
    [Fact]
    public async Task A_filter_given_after_an_ordering_filters_the_ordered_rows()
    {
        using var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("w.tiw"));
        var projectId = await db.InsertAndReturnRowIdAsync(new ProjectsTable { Name = "Fjord", CreatedAt = DateTime.UtcNow, IsChecked = true });
        for (var number = 1; number <= 6; number++)
            await db.InsertAsync(new LineTable { ProjectId = projectId, LineNumber = number, LineStartTime = DateTime.UtcNow, LineEndTime = DateTime.UtcNow });

        var below5 = db.Query<LineTable>().OrderByDescending(l => l.LineNumber).Where(l => l.LineNumber < 5);
        var first = await db.Query<LineTable>().Where(l => l.LineNumber > 1).OrderBy(l => l.LineNumber).FirstOrDefaultAsync(l => l.LineNumber != 2);

        Assert.Equal([4, 3, 2, 1], (await below5.ToListAsync()).Select(l => l.LineNumber));
        Assert.Equal(3, first?.LineNumber);
        db.Disconnect();
    }

    /// <summary>
    /// A number or date written in a filter reads the same whatever the culture: a decimal comma
    /// is not taken into the SQL, and a date is compared as stored.
    /// </summary>
    [Fact]
    public async Task A_number_or_date_written_in_a_filter_reads_the_same_under_a_comma_decimal_culture()
    {
        using var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("w.tiw"));
        var projectId = await db.InsertAndReturnRowIdAsync(new ProjectsTable { Name = "Fjord", CreatedAt = DateTime.UtcNow, IsChecked = true });
        for (var number = 1; number <= 3; number++)
            await db.InsertAsync(new LineTable { ProjectId = projectId, LineNumber = number, LineStartTime = DateTime.UtcNow, LineEndTime = DateTime.UtcNow });

        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal([2, 3], (await db.Query<LineTable>().Where(l => l.LineNumber > 1.5).ToListAsync()).Select(l => l.LineNumber));
            Assert.Equal(3, await db.Query<LineTable>().CountAsync(l => l.LineEndTime != default));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        db.Disconnect();
    }

    /// <summary>A filter on the length of a text column filters by its number of characters.</summary>
    [Fact]
    public async Task A_filter_on_a_text_columns_length_filters_by_its_characters()
    {
        using var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("w.tiw"));
        await db.InsertAsync(new ProjectsTable { Name = "Fjord", CreatedAt = DateTime.UtcNow, IsChecked = true });
        await db.InsertAsync(new ProjectsTable { Name = "Bay", CreatedAt = DateTime.UtcNow, IsChecked = true });

        Assert.Equal(["Fjord"], (await db.Query<ProjectsTable>().Where(p => p.Name.Length > 3).ToListAsync()).Select(p => p.Name));
        db.Disconnect();
    }

    /// <summary>
    /// A filter on a text holding a semicolon keeps that text when the query is then ordered,
    /// counted or limited to its first row.
    /// </summary>
    [Fact]
    public async Task A_filter_on_a_text_with_a_semicolon_keeps_it_when_ordered_counted_or_limited()
    {
        using var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("w.tiw"));
        await db.InsertAsync(new ProjectsTable { Name = "Fjord; north", CreatedAt = DateTime.UtcNow, IsChecked = true });
        await db.InsertAsync(new ProjectsTable { Name = "Bay", CreatedAt = DateTime.UtcNow, IsChecked = true });
        var fjord = db.Query<ProjectsTable>().Where(p => p.Name == "Fjord; north");

        Assert.Equal(["Fjord; north"], (await fjord.OrderBy(p => p.ProjectId).ToListAsync()).Select(p => p.Name));
        Assert.Equal(1, await fjord.CountAsync(p => p.IsChecked));
        Assert.Equal("Fjord; north", fjord.First().Name);
        Assert.Equal("Fjord; north", (await fjord.FirstOrDefaultAsync())?.Name);
        db.Disconnect();
    }
}
