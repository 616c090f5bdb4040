/*
 * Holds at most one pending update behind a lock. Scheduling again replaces the earlier update,
 * and Take hands it out once and clears it, so a second Take returns null.
 */
using TEMImage.Features.Updater.Domain.Entities;
using TEMImage.Features.Updater.Domain.Interfaces;

namespace TEMImage.Features.Updater.Service;

public sealed class UpdateSchedule : IUpdateSchedule
{
    private readonly object _gate = new();
    private UpdateAppInfo? _scheduledUpdate;

    public void Schedule(UpdateAppInfo updateInfo)
    {
        lock (_gate)
        {
            _scheduledUpdate = updateInfo;
        }
    }

    public UpdateAppInfo? Take()
    {
        lock (_gate)
        {
            UpdateAppInfo? updateInfo = _scheduledUpdate;
            _scheduledUpdate = null;
            return updateInfo;
        }
    }
}
