namespace TEMImage.Features.ModelPlot.Domain.Interfaces;

/// <summary>
/// Per-process app-scoped active project for the Model plot. Single source of truth for which
/// project the Model plot is currently displaying. Both the Model plot and the toolbar's
/// Header-dialog trigger read from here; both write to here. Replaces the prior pull from
/// <c>MainWindowViewModel.SelectedProject</c> via the host's AOP wiring.
/// </summary>
public interface IModelPlotActiveProject
{
	/// <summary>The currently selected project id, or <c>0</c> when no project is selected.</summary>
	int CurrentProjectId { get; }

	/// <summary>
	/// Monotonic counter incremented on every selection clear and every selection of a project.
	/// Callers snapshot this at async-lookup start and re-check before applying results back to
	/// the UI, to gate strict-adoption decisions on the user's most recent selection state.
	/// </summary>
	long CurrentGeneration { get; }

	/// <summary>
	/// Sets the active project for this process. Pass <c>0</c> to clear (equivalent to
	/// <see cref="Clear"/>). Bumps <see cref="CurrentGeneration"/>.
	/// </summary>
	void Select(int projectId);

	/// <summary>
	/// Clears the active project (no project selected). Bumps <see cref="CurrentGeneration"/>.
	/// </summary>
	void Clear();
}
