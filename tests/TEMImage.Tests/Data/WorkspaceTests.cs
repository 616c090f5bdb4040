/*
 * Tests that build the workspace feature by hand around a SQLite database and a scripted user,
 * then create, open and reopen workspace files. They check the recent list, the stored settings,
 * the current path, the schema version and the connection. CreateWorkspaceFeature joins the
 * history, database, open and migrate use cases and the actions use case. User answers each prompt
 * with a fixed value, or with a path taken from its queue.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Features.Projects.Service;
using TEMImage.Features.Workspace.Data;
using TEMImage.Features.Workspace.Data.Adapter;
using TEMImage.Features.Workspace.Data.Legacy;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Features.Workspace.Domain.UseCases.Implementations;
using TEMImage.Features.Workspace.Service;
using TEMImage.Features.Workspace.Settings;
using TEMImage.Shared.Database;
using TEMImage.Shared.Database.Detection;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Service;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Tests.Data;

public class WorkspaceTests
{
    /// <summary>The person at the keyboard: answers the prompts and picks the files the test names.</summary>
    private sealed class User : IWorkspacePrompts, IWorkspaceFileSelection, IWorkspaceImportDialog
    {
        /// <summary>
        /// Each SaveWorkspaceFileAsync call dequeues one path, so a test enqueues one path for each
        /// workspace it creates; Queue.Dequeue throws on an empty queue.
        /// </summary>
        public Queue<string> SavePaths { get; } = new();
        /// <summary>
        /// Cancel is the default answer; a test sets RemoveFromList to have a missing workspace
        /// dropped from the list.
        /// </summary>
        public MissingWorkspaceAction MissingAction { get; set; } = MissingWorkspaceAction.Cancel;
        /// <summary>
        /// Both failure prompts add their error message here, so a test can count failed creates
        /// and opens.
        /// </summary>
        public List<string> Failures { get; } = [];

        /// <summary>
        /// The file picker always answers null, as if the user cancelled.
        /// </summary>
        public Task<string?> PickWorkspaceFileAsync(string? defaultDirectory = null, CancellationToken ct = default) => Task.FromResult<string?>(null);
        public Task<string?> SaveWorkspaceFileAsync(CancellationToken ct = default) => Task.FromResult<string?>(SavePaths.Dequeue());
        public Task ShowAsync(bool autoPickFolder = false, CancellationToken ct = default) => Task.CompletedTask;
        public Task ShowCreateWorkspaceFailedAsync(string path, string errorMessage, CancellationToken ct = default) { Failures.Add(errorMessage); return Task.CompletedTask; }
        public Task ShowOpenWorkspaceFailedAsync(string path, string errorMessage, CancellationToken ct = default) { Failures.Add(errorMessage); return Task.CompletedTask; }
        /// <summary>
        /// Every confirmation answers yes, ShouldImportAfterCreateAsync answers no, and a migration
        /// continues in place.
        /// </summary>
        public Task<bool> ConfirmOverwriteAsync(string path, CancellationToken ct = default) => Task.FromResult(true);
        public Task<bool> ShouldImportAfterCreateAsync(CancellationToken ct = default) => Task.FromResult(false);
        public Task<MissingWorkspaceAction> ChooseMissingWorkspaceActionAsync(string missingPath, CancellationToken ct = default) => Task.FromResult(MissingAction);
        public Task<WorkspaceMigrationAction> ChooseMigrationActionAsync(CancellationToken ct = default) => Task.FromResult(WorkspaceMigrationAction.ContinueInPlace);
        public Task<bool> ConfirmLegacyMigrationAsync(CancellationToken ct = default) => Task.FromResult(true);
        public Task<bool> ConfirmDiscardRunningInversionsAsync(CancellationToken ct = default) => Task.FromResult(true);
        public Task CancelRunningInversionsAsync(CancellationToken ct = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Bundles the pieces a test drives or inspects after building the feature.
    /// </summary>
    private sealed record Workspace(WorkspaceActionsUseCase Actions, SQLiteDatabaseService<DatabaseStructure> Db, User User,
        MemorySetting<WorkspaceSettings> Settings, CurrentWorkspaceService Current);

    /// <summary>The workspace feature joined as its registration joins it; the user stands in for the dialogs.</summary>
    private static Workspace CreateWorkspaceFeature(ILegacyMigrationRunner? runner = null)
    {
        var settings = new MemorySetting<WorkspaceSettings>();
        // The history keeps the recent list in the in-memory settings and is handed to both the
        // test database and the actions use case.
        var history = new RecentWorkspacesManager(settings);
        var db = TestDatabase.Create(history);
        var user = new User();
        var current = new CurrentWorkspaceService();
        var open = new OpenWorkspaceUseCase(new WorkspaceRepository(db), NullLogger<OpenWorkspaceUseCase>.Instance);
        var migrate = new MigrateWorkspaceUseCase(new MigrationAdapter(db, new SqliteLegacyWorkspaceDetector()), open);
        // The one User object fills the prompt, file selection and import dialog roles.
        var actions = new WorkspaceActionsUseCase(history, user, user, user, open, migrate, runner!,
            new WorkspacePathPortAdapter(current), NullLogger<WorkspaceActionsUseCase>.Instance);
        return new Workspace(actions, db, user, settings, current);
    }

    [Fact]
    public async Task New_workspaces_get_the_schema_and_reopening_one_puts_it_first_in_the_recent_list()
    {
        using var folder = new TempFolder();
        var ws = CreateWorkspaceFeature();
        string first = folder.File("first.tiw"), second = folder.File("second.tiw");
        ws.User.SavePaths.Enqueue(first);
        ws.User.SavePaths.Enqueue(second);

        Assert.True(await ws.Actions.CreateNewWorkspaceAsync());
        Assert.True(await ws.Actions.CreateNewWorkspaceAsync());
        // The newest workspace comes first: second, then first.
        Assert.Equal([second, first], ws.Actions.GetRecentWorkspaces());

        // Reopening first moves it to the front of the list, records it as the last path, makes it
        // current and connects the database to it at the schema's version.
        Assert.True(await ws.Actions.OpenWorkspaceAsync(first));

        Assert.Equal([first, second], ws.Actions.GetRecentWorkspaces());
        Assert.Equal([first, second], ws.Settings.Value.RecentWorkspaces);
        Assert.Equal(first, ws.Settings.Value.LastWorkspacePath);
        Assert.Equal(first, ws.Current.CurrentPath);
        Assert.Equal(first, ws.Db.DatabasePath);
        Assert.Equal(DatabaseStructure.GetVersion(), ws.Db.Version);
        Assert.Empty(await ws.Db.Query<ProjectsTable>().ToListAsync());
        Assert.Empty(ws.User.Failures);
        ws.Db.Disconnect();
    }

    [Fact]
    public async Task A_recent_workspace_whose_file_is_gone_can_be_dropped_from_the_list()
    {
        using var folder = new TempFolder();
        var ws = CreateWorkspaceFeature();
        string gone = folder.File("gone.tiw");
        ws.User.SavePaths.Enqueue(gone);
        Assert.True(await ws.Actions.CreateNewWorkspaceAsync());
        ws.Db.Disconnect();
        File.Delete(gone);
        // With RemoveFromList chosen, opening the missing file returns false and removes it,
        // leaving the recent list empty.
        ws.User.MissingAction = MissingWorkspaceAction.RemoveFromList;

        Assert.False(await ws.Actions.OpenWorkspaceAsync(gone));

        Assert.Empty(ws.Actions.GetRecentWorkspaces());
    }

    [Fact]
    public async Task A_file_that_is_no_database_is_refused_with_the_database_error()
    {
        using var folder = new TempFolder();
        var ws = CreateWorkspaceFeature();
        string text = folder.File("notes.tiw");
        // The text is written under the workspace extension; opening it is expected to report one
        // failure, add nothing to the recent list and leave the database disconnected.
        await File.WriteAllTextAsync(text, "not a database, just some words long enough to fill a header");

        Assert.False(await ws.Actions.OpenWorkspaceAsync(text));

        Assert.Single(ws.User.Failures);
        Assert.Empty(ws.Actions.GetRecentWorkspaces());
        Assert.False(ws.Db.IsConnected);
    }
}
