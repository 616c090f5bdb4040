/*
 * Holds a pending update; Take may return null when none is held.
 */
using TEMImage.Features.Updater.Domain.Entities;

namespace TEMImage.Features.Updater.Domain.Interfaces;

public interface IUpdateSchedule
{
    public void Schedule(UpdateAppInfo updateInfo);

    public UpdateAppInfo? Take();
}
