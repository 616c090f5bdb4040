/*
 * Signals profile creation, with an optional inversion run id, and profile deletion.
 */
namespace TEMImage.Features.ProfilePlot.Domain.Interfaces;

public interface IProfileChangeNotifier
{
    void NotifyCreated(long profileId, string profileName, long? inversionRunId);
    void NotifyDeleted(long profileId, string profileName);
}
