namespace TEMImage.Shared.Contracts.DataStacking;

/// <summary>
/// Writes the project's target low/high moment currents. Hosted in
/// Plugins.DataStacking and consumed by Dialogs.RunInversion via the API
/// project (plugin template: never interact with another plugin's
/// ViewModels directly). Backed by DataStackingService.UpdateTargetCurrentsAsync
/// which persists low first then high.
/// </summary>
public interface IProjectTargetCurrentUpdateContract
{
    /// <summary>
    /// Low and high targets are passed together; the backing store writes the low value first, then
    /// the high one.
    /// </summary>
    Task UpdateTargetCurrentsAsync(int projectUid, double lowMomentTarget, double highMomentTarget, CancellationToken ct = default);
}
