/*
 * Checks that the project repository reuses a project whose name is taken: the second save returns
 * the first save's id, writes that id into the project passed in, and leaves a single project
 * carrying the second save's checked flag.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Features.Projects.Data.Repositories;
using TEMImage.Features.Projects.Domain.Entities;

namespace TEMImage.Tests.Data;

public class ProjectListTests
{
    [Fact]
    public async Task Saving_a_project_under_a_name_already_taken_reuses_that_project()
    {
        using var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("w.tiw"));
        var repository = new ProjectRepository(db, NullLogger<ProjectRepository>.Instance);
        var created = DateTime.UtcNow;

        var first = await repository.SaveAsync(new Project(null, "Fjord", created, isChecked: true));
        var again = new Project(null, "Fjord", created, isChecked: false);
        var second = await repository.SaveAsync(again);

        Assert.Equal(first, second);
        Assert.Equal(first, again.Id);
        var project = Assert.Single(await repository.GetAllAsync());
        // The second save's unchecked state has replaced the first save's checked state.
        Assert.False(project.IsChecked);
        db.Disconnect();
    }
}
