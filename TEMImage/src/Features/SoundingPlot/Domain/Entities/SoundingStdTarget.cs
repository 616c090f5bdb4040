using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Domain.Entities;

/// <summary>
/// Station-moment-gate key that the «Error» menu (right-click → Error on the dB/dt column
/// header) targets in <c>SoundingPlotViewModel</c>.
///
/// The context menu field expects a single value (<c>SelectedStation = StationStacks[0].StationId</c>),
/// but physically one station can deliver two moments — Low + High — and the ViewModel must
/// distinguish between them so it can open the editing dialog for the right moment.
/// <para>
/// <see cref="GateIndex"/> was added as a third field to the ErrorMenu spec: a right‑click on a
/// specific row in the σ column now tells the ViewModel which value on the dB/dt profile was
/// clicked. <c>-1</c> = legacy «Station total σ»; <c>0..N-1</c> = a point on the depth axis
/// (σ is edited for a specific value of db/dt).
/// </para>
/// </summary>
public sealed record SoundingStdTarget(
    long          StationId,
    MomentType    Moment,
    int           GateIndex);
