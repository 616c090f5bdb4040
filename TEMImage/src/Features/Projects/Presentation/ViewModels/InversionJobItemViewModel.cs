using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Features.Projects.Domain.ValueObjects;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

/// <summary>
/// Represents one inversion job entry in the jobs popup.
/// </summary>
public sealed partial class InversionJobItemViewModel : ObservableObject
{
    /// <summary>
    /// Each item stays bound to the job handle it was built with, and the constructor sets it
    /// before calling Apply so the identity check there passes for the first snapshot.
    /// </summary>
    public InversionJobItemViewModel(InversionJobSnapshot snapshot)
    {
        JobHandle = snapshot.JobHandle;
        Apply(snapshot);
    }

    /// <summary>
    /// Gets the identity object used to correlate runtime updates.
    /// </summary>
    public object JobHandle { get; }

    /// <summary>
    /// Gets or sets the project name.
    /// </summary>
    [ObservableProperty]
    public partial string ProjectName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the inversion name.
    /// </summary>
    [ObservableProperty]
    public partial string InversionName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the job status text.
    /// </summary>
    [ObservableProperty]
    public partial string StatusText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the iteration status text.
    /// </summary>
    [ObservableProperty]
    public partial string IterationText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the current progress value.
    /// </summary>
    [ObservableProperty]
    public partial double ProgressValue { get; set; }

    /// <summary>
    /// Gets or sets the maximum progress value.
    /// </summary>
    [ObservableProperty]
    public partial double ProgressMaximum { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether progress is indeterminate.
    /// </summary>
    [ObservableProperty]
    public partial bool IsIndeterminate { get; set; }

    /// <summary>
    /// Applies a runtime snapshot to the current item.
    /// </summary>
    /// <param name="snapshot">Runtime state snapshot.</param>
    public void Apply(InversionJobSnapshot snapshot)
    {
        // A snapshot for another job is ignored, so a broadcast update cannot overwrite this row;
        // handles are compared with object.Equals, which falls back to reference identity unless
        // the handle type overrides it.
        if (!Equals(JobHandle, snapshot.JobHandle))
        {
            return;
        }

        ProjectName = snapshot.ProjectName;
        InversionName = snapshot.InversionName;
        StatusText = snapshot.StatusText;
        IterationText = snapshot.IterationText;
        // Value and maximum are copied as given with no clamping, so a snapshot reporting 7 of 20
        // shows 35 percent.
        ProgressValue = snapshot.ProgressValue;
        ProgressMaximum = snapshot.ProgressMaximum;
        IsIndeterminate = snapshot.IsIndeterminate;
    }
}
