using TEMImage.Shared.Types;

namespace TEMImage.Features.ModelPlot.Domain.Interfaces;

/// <summary>
/// Provides a lightweight list of all projects in the database for the navigator control.
/// </summary>
public interface IModelPlotProjectListService
{
	/// <summary>
	/// Returns all projects as lightweight <see cref="ProjectListItem"/> records,
	/// ordered by name. Line numbers are included for each project.
	/// </summary>
	Task<IReadOnlyList<ProjectListItem>> GetAllProjectsAsync();

	/// <summary>
	/// Subscribe to project list changes. The handler is called whenever the
	/// project_uid table changes (add/edit/delete).
	/// </summary>
	IDisposable SubscribeToProjectListChanges(Action<IReadOnlyList<ProjectListItem>> handler);
}
